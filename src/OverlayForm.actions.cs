/*
 * Registers the overlay's global hotkeys and turns hotkeys, panel buttons and mouse clicks into
 * actions on screen zones, their settings and calibration. OnHandleCreated records each hotkey's
 * chord in hk. WndProc passes each WM_HOTKEY id to ExecutarAcao, which cycles a per-zone setting
 * or a global default when no zone exists, saves it and redraws. Zone helpers find zones by id,
 * point or cursor, and CreateZone replaces nested zones and clears their per-zone dictionaries.
 * Mouse handlers serve the anchor, align, zone-drag and two-click calibration modes; finishing a
 * drag tries OCR calibration first and falls back to manual calibration.
 */
using System.Diagnostics;
using System.Drawing.Imaging;

namespace GammaOverlayNative;

public partial class OverlayForm : Form
{
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Registration happens here because RegisterHotKey needs Handle, which exists only after
        // base.OnHandleCreated. Ids 1 to 21 match the case numbers in ExecutarAcao.
        bool fInterativo = RegHot(1, (int)Keys.G, "G");
        bool fSair = RegHot(2, (int)Keys.Q, "Q");
        bool fAtivo = RegHot(3, (int)Keys.I, "I");
        bool fRecarregar = RegHot(4, (int)Keys.R, "R");
        bool fMoverHud = RegHot(5, (int)Keys.M, "M");
        bool fCalib = RegHot(6, (int)Keys.K, "K");
        bool fAlinhar = RegHot(7, (int)Keys.A, "A");
        bool fCoord = RegHot(8, (int)Keys.C, "C");
        bool fAncoras = RegHot(9, (int)Keys.B, "B");
        bool fFiltro = RegHot(10, (int)Keys.F, "F");
        bool fNovaZona = RegHot(11, (int)Keys.N, "N");
        bool fTrocarZona = RegHot(12, (int)Keys.Z, "Z");
        bool fOcr = RegHot(13, (int)Keys.O, "O");
        bool fDiag = RegHot(14, (int)Keys.D, "D");
        bool fRemover = RegHot(15, (int)Keys.X, "X");
        bool fReset = RegHot(16, (int)Keys.E, "E");
        // Id 17 (ClearAllZones) is registered only with Shift added. It has no plain Ctrl+Alt
        // form, so clearing every zone needs the extra modifier.
        bool fLimpar = RegHotShift(17, (int)Keys.W, "W");
        bool fExpiracao = RegHot(18, (int)Keys.T, "T");
        bool fFonte = RegHot(19, (int)Keys.S, "S");
        bool fZg = RegHot(20, (int)Keys.Y, "Y");
        bool fPainel = RegHot(21, (int)Keys.P, "P");
        // Each entry pairs the chord text with whether registration succeeded, so a failed key
        // shows as "SEM ATALHO(False)".
        Program.Log($"hotkeys: 1={hk[1]}({fInterativo})  2={hk[2]}({fSair})  3={hk[3]}({fAtivo})  4={hk[4]}({fRecarregar})  5={hk[5]}({fMoverHud})  6={hk[6]}({fCalib})  7={hk[7]}({fAlinhar})  8={hk[8]}({fCoord})  9={hk[9]}({fAncoras})  10={hk[10]}({fFiltro})  11={hk[11]}({fNovaZona})  12={hk[12]}({fTrocarZona})  13={hk[13]}({fOcr})  14={hk[14]}({fDiag})  15={hk[15]}({fRemover})  16={hk[16]}({fReset})  17={hk[17]}({fLimpar})  18={hk[18]}({fExpiracao})  19={hk[19]}({fFonte})  20={hk[20]}({fZg})  21={hk[21]}({fPainel})");
    }

    bool RegHot(int id, int vk, string name)
    {
        // Ctrl+Alt first, then with MOD_SHIFT added. If another program already holds
        // Ctrl+Alt+key, the Shift variant is tried instead. The string stored in hk is what menus
        // and log lines show.
        if (RegisterHotKey(Handle, id, MOD_ALT | MOD_CONTROL, vk))
        {
            hk[id] = $"Ctrl+Alt+{name}";
            return true;
        }
        if (RegisterHotKey(Handle, id, MOD_ALT | MOD_CONTROL | MOD_SHIFT, vk))
        {
            hk[id] = $"Ctrl+Alt+Shift+{name}";
            return true;
        }
        // When both attempts fail, hk still gets a label, so menus and logs never show a null for
        // this id.
        hk[id] = "SEM ATALHO";
        return false;
    }

    /// <summary>
    /// Unlike RegHot, this tries only the Shift chord and has no Ctrl+Alt attempt to fall back
    /// from.
    /// </summary>
    bool RegHotShift(int id, int vk, string name)
    {
        if (RegisterHotKey(Handle, id, MOD_ALT | MOD_CONTROL | MOD_SHIFT, vk))
        {
            hk[id] = $"Ctrl+Alt+Shift+{name}";
            return true;
        }
        hk[id] = "SEM ATALHO";
        return false;
    }

    /// <summary>
    /// Returns "?" when the slot was never set. An id at or beyond hk.Length throws, which is why
    /// ExecutarAcao checks the bound first.
    /// </summary>
    string Hk(int id) => hk[id] ?? "?";

    protected override void WndProc(ref Message m)
    {
        // Ctrl+Alt+tecla: o id registrado em OnHandleCreated e o id da acao
        if (m.Msg == WM_HOTKEY)
        {
            // For WM_HOTKEY, WParam carries the id passed to RegisterHotKey, so the hotkey id and
            // the action id are the same number.
            ExecutarAcao(m.WParam.ToInt32());
            return;
        }
        base.WndProc(ref m);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Runs before base.OnFormClosed while Handle is still valid. It releases ids 1 through
        // hk.Length-1, and slot 0 is never registered.
        for (int id = 1; id < hk.Length; id++) UnregisterHotKey(Handle, id);
        base.OnFormClosed(e);
    }

    // o despachante unico: atalhos, botoes do painel e a aba Acoes chegam aqui
    void ExecutarAcao(int id)
    {
        // Ids at or above hk.Length, such as 22 from the panel, are logged without a chord.
        Program.Log("acao " + id + (id < hk.Length ? " (" + Hk(id) + ")" : ""));   // 22 (assinar) nao tem atalho
        // ActiveZone may promote the first zone to active as a side effect. It returns null only
        // when there are no zones, which is why most cases have a global branch.
        Zone z = ActiveZone();
        switch (id)
        {
            case 1:     // clique atravessa o overlay <-> overlay recebe o mouse
                interactive = !interactive;
                long st = GetStyle(Handle).ToInt64();
                // With WS_EX_TRANSPARENT set, mouse input passes through to the windows beneath.
                // Clearing it lets the overlay receive clicks.
                SetStyle(Handle, (IntPtr)(interactive ? st & ~WS_EX_TRANSPARENT : st | WS_EX_TRANSPARENT));
                Program.Log("interativo: " + (interactive ? "LIGADO (overlay recebe cliques)" : "desligado (cliques atravessam)"));
                break;
            // Returns instead of breaking, so no Redraw follows the exit.
            case 2: SairDoPrograma(true); return;
            case 3:     // ativo da zona ativa (sem zona: o ativo padrao)
                if (z != null)
                {
                    // Steps to the next instrument and wraps around. With three instruments, index
                    // 2 goes to 0. An instrument not found in the array gives IndexOf of -1, which
                    // lands on index 0.
                    z.Instrument = Instruments[(Array.IndexOf(Instruments, z.Instrument) + 1) % Instruments.Length];
                    z.AtivoIncerto = false;
                    SaveCalib();
                    Program.Log("zona " + z.Id + ": ativo -> " + z.Instrument);
                }
                else
                {
                    instrumentIdx = (instrumentIdx + 1) % Instruments.Length;
                    ReloadData();
                }
                AtualizarListasDeZonas();
                break;
            // Clears the remembered load time before ReloadData runs.
            case 4: mtimeCarregado = DateTime.MinValue; ReloadData(); break;
            // Steps through 0 up to monitors.Count, wrapping to 0; the value equal to
            // monitors.Count means all monitors. With 2 monitors: -1→0→1→2→0. Math.Max lifts any
            // value below -1, and -1 (the primary default) is never produced again by this cycle.
            case 5: hudSel = (Math.Max(-1, hudSel) + 1) % (monitors.Count + 1); Program.Log("HUD: " + HudSelLabel()); break;
            case 6: ToggleCalibration(); break;
            case 7: ToggleAlign(); break;
            case 8:     // coordenada da zona ativa: futuros -> spot -> manual
                if (z == null)
                {
                    // Order is futures → spot → manual → futures. Any other stored value restarts
                    // at futures.
                    coordinateMode = coordinateMode == "futures" ? "spot" : coordinateMode == "spot" ? "manual" : "futures";
                    // o campo do painel segue (o Salvar le dele)
                    if (cfgCoordPadrao != null && !cfgCoordPadrao.IsDisposed) cfgCoordPadrao.SelectedIndex = coordinateMode == "spot" ? 1 : coordinateMode == "manual" ? 2 : 0;
                    break;
                }
                // Reads the zone's effective coordinate, writes the next one as an explicit value
                // and marks it fixed. It then resets the zone's Vigia, since earlier readings used
                // the old coordinate.
                string c = CoordinateFor(z.Id);
                z.Coordinate = c == "futures" ? "spot" : c == "spot" ? "manual" : "futures";
                z.CoordFixo = true;
                V(z.Id).Reiniciar();
                SaveCalib();
                Program.Log("zona " + z.Id + ": coordenada -> " + z.Coordinate);
                AtualizarListasDeZonas();
                break;
            case 9: ToggleAnchor(); break;
            case 10:    // filtro (MinCycle); depois do ultimo filtro, a proxima escala
            {
                // Picks the first MinCycle entry above the current filter. When none is larger,
                // the filter wraps to MinCycle[0] and the bar scale advances mod 4. For MinCycle
                // {1,2,5} with current 5: i = -1, so the filter becomes 1 and scale 3 becomes 0.
                double atual = GexMinFor(z != null ? z.Id : -1);
                int i = Array.FindIndex(MinCycle, v => v > atual);
                double filtro = i < 0 ? MinCycle[0] : MinCycle[i];
                int escala = BarScaleModoFor(z != null ? z.Id : -1);
                if (i < 0) escala = (escala + 1) % 4;
                // Zone values are saved with the calibration, while global defaults go to the
                // preferences.
                if (z != null) { z.GexMin = filtro; z.BarScale = escala; SaveCalib(); }
                else { gexMinB = filtro; barScaleModo = escala; SalvarPrefs(); }
                Program.Log("filtro " + filtro.ToString(Inv) + "B escala " + NomeEscala(escala) + (z != null ? " na zona " + z.Id : ""));
                AtualizarListasDeZonas();
                break;
            }
            case 11: IniciarNovaZona(); break;
            case 12:    // proxima zona vira a ativa
                if (zones.Count > 0)
                {
                    // The list is non-empty here, so z is the active zone. Its successor becomes
                    // active, and the last zone wraps to the first.
                    activeZone = zones[(zones.IndexOf(z) + 1) % zones.Count].Id;
                    Program.Log("zona ativa = " + activeZone);
                    PreencherGradeZonas();
                }
                break;
            case 13: AutoCalibrateByOcr(false); break;
            case 14: WriteDiagnostics(); break;
            case 15: RemoveActiveZone(); break;
            case 16: ResetModes(); break;
            case 17: ClearAllZones(); break;
            case 18:    // expiracao da zona ativa
                // Each of these three settings has three options and wraps. The log line reads the
                // effective value back through the *For lookup.
                if (z != null) z.Expiracao = Opcoes.ExpNome((ExpFor(z.Id) + 1) % 3);
                else expiracaoModo = (expiracaoModo + 1) % 3;
                Program.Log("expiracao: " + ExpNomes[ExpFor(z != null ? z.Id : -1)]);
                if (z != null) SaveCalib(); else SalvarPrefs();
                AtualizarListasDeZonas();
                break;
            case 19:    // fonte do GEX da zona ativa
                if (z != null) z.Fonte = Opcoes.FonteNome((FonteFor(z.Id) + 1) % 3);
                else fonteGex = (fonteGex + 1) % 3;
                Program.Log("fonte GEX: " + FonteNomes[FonteFor(z != null ? z.Id : -1)]);
                if (z != null) SaveCalib(); else SalvarPrefs();
                AtualizarListasDeZonas();
                break;
            case 20:    // ZG da zona ativa
                if (z != null) z.ZgModo = Opcoes.FonteNome((ZgFor(z.Id) + 1) % 3);
                else zgModo = (zgModo + 1) % 3;
                Program.Log("ZG: " + FonteNomes[ZgFor(z != null ? z.Id : -1)]);
                if (z != null) SaveCalib(); else SalvarPrefs();
                AtualizarListasDeZonas();
                break;
            case 21: AbrirConfig(); break;
            case 22: AbrirCheckout(); break;
            default: Program.Log("acao " + id + " desconhecida"); return;
        }
        // Every handled case redraws except exit (2), which returns first. Unknown ids also return
        // without redrawing.
        Redraw();
    }

    // monitor do HUD no texto de ajuda
    string HudSelLabel()
    {
        // hudSel at or above monitors.Count means all monitors. A negative value means the primary
        // monitor, and numbering shown to the user is 1-based.
        if (hudSel >= monitors.Count) return I18n.T("hud.todos_monitores");
        int i = hudSel < 0 ? primaryIdx : hudSel;
        return I18n.T("hud.monitor") + (i + 1) + (i == primaryIdx ? I18n.T("hud.primario") : "");
    }

    void ToggleCalibration()
    {
        // Each toggle resets the step and the first click, so a half-finished calibration is
        // dropped rather than resumed.
        calibMode = !calibMode;
        calibStep = 0;
        calibClick1 = null;
        long st = GetStyle(Handle).ToInt64();
        if (calibMode)
        {
            // Calibration needs clicks, so it clears click-through and sets interactive. Leaving
            // the mode restores click-through.
            st &= ~WS_EX_TRANSPARENT;
            interactive = true;
            Program.Log($"calibracao: ATIVA (1o clique) - {Hk(6)} cancela");
        }
        else
        {
            st |= WS_EX_TRANSPARENT;
            interactive = false;
            Program.Log("calibracao: encerrada");
        }
        SetStyle(Handle, (IntPtr)st);
        Redraw();
    }

    // ---- zona helpers ----
    Zone ZoneById(int id)
    {
        // Linear search by id; returns null if the id is unknown.
        for (int i = 0; i < zones.Count; i++) if (zones[i].Id == id) return zones[i];
        return null;
    }
    Zone ActiveZone()
    {
        var a = ZoneById(activeZone);
        // Repairs an activeZone that points at a removed zone by promoting the first zone.
        if (a == null && zones.Count > 0) { a = zones[0]; activeZone = a.Id; }
        return a;
    }

    // screen-space rect for a zone id (falls back to primary)
    Rectangle ZoneRect(int id)
    {
        var z = ZoneById(id);
        // Falls back to the primary rectangle when the id matches no zone.
        return z != null ? z.Rect : primary;
    }

    Vigia V(int zoneId)
    {
        Vigia v;
        // Creates a Vigia for a zone on first use. Later calls get the same instance until
        // CreateZone removes the entry.
        if (!vigias.TryGetValue(zoneId, out v))
        {
            v = new Vigia();
            vigias[zoneId] = v;
        }
        return v;
    }
    Inst ZoneData(int id)
    {
        var z = ZoneById(id);
        Inst d;
        // Falls back to the shared data when the zone is unknown or its instrument has no loaded
        // entry.
        if (z != null && instruments.TryGetValue(z.Instrument, out d)) return d;
        return data;
    }
    Zone ZoneAt(Point p)
    {
        // Returns the first match in list order, while ZoneUnderCursor prefers the smallest
        // containing zone.
        for (int i = 0; i < zones.Count; i++)
            if (zones[i].Rect.Contains(p)) return zones[i];
        return null;
    }

    Zone CreateZone(Rectangle r)
    {
        // Below 220x160 the rectangle is logged and null is returned. OnMouseUp depends on that
        // null to skip OCR.
        if (r.Width < 220 || r.Height < 160)
        {
            Program.Log(string.Format(Inv, "zona NAO criada: retangulo {0}x{1} pequeno demais (minimo 220x160)", r.Width, r.Height));
            return null;
        }

        // nextZoneId only increases, so ids stay unique. The instrument defaults to the globally
        // selected one.
        var z = new Zone { Id = nextZoneId++, Rect = r, Instrument = Instruments[instrumentIdx] };

        // Uma zona == um quadro de instrumento: toda zona existente que contem
        // o novo retangulo, ou esta contida nele, e removida.
        var removidas = new List<Zone>();
        foreach (var o in zones)
        {
            if (o.Id == z.Id) continue;
            // Contains is also true for equal rectangles, so redrawing the same area replaces the
            // old zone, while partial overlaps are kept. Matches are collected first because
            // removing from zones inside this foreach would throw.
            if (r.Contains(o.Rect) || o.Rect.Contains(r)) removidas.Add(o);
        }
        foreach (var o in removidas)
        {
            // Every per-zone dictionary keyed by id is cleared along with the zone, so no stale
            // calibration or offset survives.
            zones.Remove(o);
            calibs.Remove(o.Id);
            vigias.Remove(o.Id);
            offsetPx.Remove(o.Id);
            anchorPx.Remove(o.Id);
            panoAnchorPx.Remove(o.Id);
            Program.Log($"zona {o.Id} removida por sobreposicao com a nova zona {z.Id}");
        }

        zones.Add(z);
        // The new zone becomes active and is saved before the redraw.
        activeZone = z.Id;
        SaveCalib();
        Program.Log(string.Format(Inv, "zona {0} criada: {1} | ativo {2} | total de zonas {3}", z.Id, r, z.Instrument, zones.Count));
        Redraw();
        return z;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Only these modes track the pointer and redraw on every move.
        if (calibMode || alignMode || anchorMode || zoneDragMode || zoneDragging)
        {
            calibMouse = e.Location;
            Redraw();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Precedence is anchor, then align, then zone drag, then calibration. Each of the first
        // three returns early, so one click serves one mode.
        if (anchorMode && e.Button == MouseButtons.Left)
        {
            HandleAnchorClick(e.Location);
            Redraw();
            base.OnMouseDown(e);
            return;
        }
        if (alignMode && e.Button == MouseButtons.Left)
        {
            HandleAlignClick(e.Location);
            Redraw();
            base.OnMouseDown(e);
            return;
        }
        if (zoneDragMode && e.Button == MouseButtons.Left)
        {
            zoneDragging = true;
            zoneDragStart = e.Location;
            calibMouse = e.Location;
            Redraw();
            base.OnMouseDown(e);
            return;
        }
        if (calibMode && e.Button == MouseButtons.Left)
        {
            int zid = ZoneIdAtClick(e.Location);
            // A negative id means the click hit no zone. Calibration then explains how to create
            // one and switches itself off.
            if (zid < 0)
            {
                MessageBox.Show(I18n.T("m.crie_zona").Replace("{hk}", Hk(11)), I18n.T("t.calibracao"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                ToggleCalibration();
                return;
            }
            if (calibStep == 0)
            {
                Inst d = ZoneData(zid);
                // Offers the current spot price as the default answer, or 0 when none is known.
                double sugestao = d.Spot > 0 ? d.Spot : 0;
                double p1 = AskPrice("PONTO 1 de 2 — digite o preco desta linha de grade", sugestao);
                // A price of 0 or less counts as cancel, and the step stays 0.
                if (p1 > 0)
                {
                    calibClick1 = e.Location;
                    calibPrice1 = p1;
                    calibStep = 1;
                    Program.Log(string.Format(Inv, "calib: ponto1 preco={0} y={1} zona={2}", p1, e.Location.Y, zid));
                }
            }
            else if (calibClick1.HasValue)
            {
                double p2 = AskPrice("PONTO 2 de 2 — digite o preco DESTA outra linha", calibPrice1);
                if (p2 > 0)
                {
                    double y1 = calibClick1.Value.Y;
                    double y2 = e.Location.Y;
                    // The two points must be at least 40 px apart vertically and have different
                    // prices to define a price-per-pixel line.
                    if (Math.Abs(y2 - y1) < 40)
                    {
                        MessageBox.Show(I18n.T("m.mesma_altura"), I18n.T("t.calibracao"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else if (Math.Abs(p2 - calibPrice1) < 1e-9)
                    {
                        MessageBox.Show(I18n.T("m.precos_iguais"), I18n.T("t.calibracao"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        // Stored as {y1, p1, y2, p2}, for example {100, 5000, 300, 4900}. The
                        // zone's Vigia is reset because it must use the new scale.
                        calibs[zid] = new[] { y1, calibPrice1, y2, p2 };
                        SaveCalib();
                        V(zid).Reiniciar();
                        Program.Log(string.Format(Inv, "calib OK zona={0}: y1={1} p1={2} y2={3} p2={4}", zid, y1, calibPrice1, y2, p2));
                        calibStep = 0;
                        calibClick1 = null;
                        ToggleCalibration();
                        return;
                    }
                }
                // Any cancel or rejected second point returns to point 1, while calibration mode
                // stays on.
                calibStep = 0;
                calibClick1 = null;
            }
            Redraw();
        }
        // Reached by every left click not consumed above, including calibration clicks. A
        // non-negative id is logged as the zone now selected.
        if (e.Button == MouseButtons.Left)
        {
            int sel = ZoneIdAtClick(e.Location, true);
            if (sel >= 0)
            {
                Program.Log($"clique: zona {sel} selecionada como ativa");
                Redraw();
            }
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (zoneDragMode && zoneDragging && e.Button == MouseButtons.Left)
        {
            zoneDragging = false;
            Rectangle r = NormalizeRect(zoneDragStart, e.Location);
            // Zone drawing is one-shot: the mode ends and click-through returns before the zone is
            // created.
            zoneDragMode = false;
            long st = GetStyle(Handle).ToInt64();
            SetStyle(Handle, (IntPtr)(st | WS_EX_TRANSPARENT));
            interactive = false;
            Zone z = CreateZone(r);
            if (z != null)
            {
                AtualizarListasDeZonas();
                Program.Log(string.Format(Inv, "zona {0}: retangulo {1} | calibrando por OCR...", z.Id, z.Rect));
                // Tries silent OCR calibration on the new zone. If that fails, it switches to
                // manual two-click calibration.
                if (!AutoCalibrateByOcrZone(z, true))
                {
                    Program.Log($"zona {z.Id}: OCR nao conseguiu - entrando na calibracao manual");
                    ToggleCalibration();
                }
            }
            else
            {
                Program.Log(string.Format(Inv, "arraste de {0}x{1} ignorado (minimo 220x160) - nenhuma zona foi criada", r.Width, r.Height));
            }
            Redraw();
        }
        base.OnMouseUp(e);
    }

    static Rectangle NormalizeRect(Point a, Point b)
    {
        // Makes the rectangle independent of drag direction: (300,200) to (100,50) gives x=100,
        // y=50, 200x150.
        int x = Math.Min(a.X, b.X);
        int y = Math.Min(a.Y, b.Y);
        int w = Math.Abs(a.X - b.X);
        int h = Math.Abs(a.Y - b.Y);
        return new Rectangle(x, y, w, h);
    }

    Bitmap CaptureStrip(Rectangle strip) => CaptureRect(strip, "ocr-debug.png");

    // Captura a tela sob o retangulo com o overlay escondido; grava uma copia PNG para depuracao.
    Bitmap CaptureRect(Rectangle strip, string debugPngName)
    {
        Bitmap bmp = null;
        try
        {
            bmp = new Bitmap(strip.Width, strip.Height, PixelFormat.Format32bppArgb);
            // Hides the overlay and waits 70 ms so the screen grab shows what lies beneath it. The
            // inner finally restores it even if CopyFromScreen throws.
            hideForCapture = true;
            Redraw();
            Thread.Sleep(70);
            try
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    // strip is in form coordinates, so vsBounds' origin is added to get screen
                    // coordinates.
                    g.CopyFromScreen(vsBounds.Left + strip.Left, vsBounds.Top + strip.Top, 0, 0, strip.Size);
                }
            }
            finally
            {
                hideForCapture = false;
                Redraw();
            }
            try
            {
                // Failure to write the debug PNG is ignored, and the capture is still returned.
                bmp.Save(Path.Combine(Program.BaseDir, debugPngName), ImageFormat.Png);
            }
            catch
            {
            }
            // The caller owns the returned bitmap. Null means the capture failed and has been
            // logged.
            return bmp;
        }
        catch (Exception ex)
        {
            hideForCapture = false;
            bmp?.Dispose();
            Program.Log($"CaptureRect({debugPngName}) falhou: {ex.Message}");
            return null;
        }
    }

    // Zona sob o cursor (a menor, se houver varias); null se nenhuma
    Zone ZoneUnderCursor()
    {
        // Cursor.Position vem em coordenadas de tela; as zonas estao nas do form (origem vsBounds)
        var cur = Cursor.Position;
        // After this offset, cur is in the same coordinates as z.Rect.
        cur.Offset(-vsBounds.Left, -vsBounds.Top);
        Zone melhor = null;
        foreach (var z in zones)
        {
            if (!z.Rect.Contains(cur)) continue;
            if (melhor == null) melhor = z;
            else
            {
                // Areas are computed in long to avoid int overflow. The strict < keeps the earlier
                // zone when areas are equal.
                long azA = (long)z.Rect.Width * z.Rect.Height, azM = (long)melhor.Rect.Width * melhor.Rect.Height;
                if (azA < azM) melhor = z; // mais específica (sub-retângulo dentro do monitor)
            }
        }
        return melhor;
    }

    Zone ZoneAlvo()
    {
        var z = ZoneUnderCursor();
        if (z == null) return ActiveZone();
        // Side effect: the zone under the cursor becomes the active zone.
        if (z.Id != activeZone) { activeZone = z.Id; Program.Log($"atalho: zona alvo = {z.Id} (sob o cursor)"); }
        return z;
    }

    // Intervalo adaptativo por zona: alvo (cursor/ativa) 30s, fundo 60s com a
    // grade lida; 5s/20s enquanto a grade nao acha.
    double IntervaloSonda(int id)
    {
        var v = V(id);
        bool alvo = id == activeZone;
        // The active zone is probed every 30 s once its grid was read, and others every 60 s.
        // Until then it is 5 s and 20 s.
        if (v.UltimoGridOk) return alvo ? 30 : 60;
        return alvo ? 5 : 20;
    }

    // Solta a sonda na zona mais "atrasada" (calibrada, fresca, vencida) —
    // uma por ciclo, sem rajada de OCR.
    int EscolherZonaParaSonda()
    {
        int melhor = -1;
        double atrasoMax = 0;
        foreach (KeyValuePair<int, double[]> kv in calibs)
        {
            int id = kv.Key;
            var v = V(id);
            // Only zones with a calibration entry are considered, skipping stale ones and ones
            // whose Vigia has given up.
            if (v.Stale || v.Desistiu) continue;
            // Overdue seconds equal elapsed time minus the interval. A background zone with a
            // grid, probed 75 s ago, scores 15. Since the maximum starts at 0, only overdue zones
            // qualify, and -1 means none.
            double atraso = (DateTime.Now - v.LastProbe).TotalSeconds - IntervaloSonda(id);
            if (atraso > atrasoMax) { atrasoMax = atraso; melhor = id; }
        }
        return melhor;
    }

    bool AutoCalibrateByOcr(bool silent)
    {
        var z = ZoneAlvo();
        if (z == null)
        {
            if (!silent)
                MessageBox.Show(I18n.T("m.crie_zona").Replace("{hk}", Hk(11)), I18n.T("t.calibrar_ocr"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        return AutoCalibrateByOcrZone(z, silent);
    }

    // Janela de topo (de outro processo) que mais cobre a zona, amostrando uma grade 3x3 de pontos.
    Rectangle JanelaSobZona(Rectangle zr)
    {
        // Zones under 20 px on a side return Rectangle.Empty.
        if (zr.Width < 20 || zr.Height < 20) return Rectangle.Empty;

        var vistas = new Dictionary<IntPtr, Rectangle>();
        for (int cx = 0; cx < 3; cx++)
        {
            for (int cy = 0; cy < 3; cy++)
            {
                // Samples the centres of a 3x3 grid at 1/6, 3/6 and 5/6 of each side. A 600 px
                // width gives x offsets 100, 300 and 500.
                int x = zr.Left + zr.Width * (cx * 2 + 1) / 6;
                int y = zr.Top + zr.Height * (cy * 2 + 1) / 6;
                IntPtr h = WindowFromPoint(new POINT(x, y));
                if (h == IntPtr.Zero) continue;

                uint meuPid = (uint)Process.GetCurrentProcess().Id;
                // pula janelas do proprio processo (GW_HWNDNEXT)
                for (int n = 0; h != IntPtr.Zero && n < 32; h = GetWindow(h, 2u), n++)
                {
                    GetWindowThreadProcessId(h, out uint pid);
                    if (pid != meuPid) break;
                }
                if (h == IntPtr.Zero || h == GetDesktopWindow()) continue;

                IntPtr raiz = GetAncestor(h, 2u); // GA_ROOT
                if (raiz == IntPtr.Zero) raiz = h;
                // Skips the overlay itself. Roots smaller than 50x50 are ignored, and the
                // dictionary keeps each root window once however many points hit it.
                if (IsHandleCreated && raiz == Handle) continue;
                if (raiz != GetDesktopWindow() && GetWindowRect(raiz, out RECT wr))
                {
                    var rr = Rectangle.FromLTRB(wr.Left, wr.Top, wr.Right, wr.Bottom);
                    if (rr.Width >= 50 && rr.Height >= 50) vistas[raiz] = rr;
                }
            }
        }

        Rectangle melhor = Rectangle.Empty;
        int areaMax = 0;
        foreach (KeyValuePair<IntPtr, Rectangle> kv in vistas)
        {
            // Picks the window with the largest overlap with the zone. Ties keep the first seen,
            // and Empty is returned if nothing overlaps.
            var inter = Rectangle.Intersect(zr, kv.Value);
            if (inter.Width <= 0 || inter.Height <= 0) continue;
            int area = inter.Width * inter.Height;
            if (area > areaMax) { areaMax = area; melhor = kv.Value; }
        }
        return melhor;
    }

    bool AutoCalibrateByOcrZone(Zone z, bool silent)
    {
        if (z == null) return false;
        var zr = z.Rect;
        // OCR needs at least 140x150, a smaller limit than the 220x160 that CreateZone requires.
        if (zr.Width < 140 || zr.Height < 150)
        {
            if (!silent)
                MessageBox.Show(I18n.T("m.zona_pequena"), I18n.T("t.calibrar_ocr"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // ocrWorking is set and redrawn around the OCR call. The finally clears it even if
        // AutoCalibrateByOcrCore throws.
        ocrWorking = true;
        Redraw();
        try
        {
            return AutoCalibrateByOcrCore(z, silent);
        }
        finally
        {
            ocrWorking = false;
            Redraw();
        }
    }
}
