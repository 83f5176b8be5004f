/*
 * Renders the overlay's whole virtual screen into one 32-bit ARGB bitmap per frame and pushes it
 * to the layered window with UpdateLayeredWindow, so each pixel's alpha decides what shows and
 * what stays see-through. Redraw walks the zones that have a calibration and sets the shared
 * viewData to that zone's data while the panorama, GEX-bar, level and bias drawers run. It then
 * paints the global banners, HUD and click-mode marks on top. Prices become pixels through each
 * zone's calibration array, read here as two pixel/price pairs. DrawLevels clears the zone's
 * recorded label prices before HLine re-registers every label it draws.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace GammaOverlayNative;

public partial class OverlayForm
{
    // um quadro da tela virtual inteira num bitmap ARGB, entregue a janela em camadas
    // (UpdateLayeredWindow: a opacidade vem do canal alpha de cada pixel)
    void Redraw()
    {
        // Handle is passed to UpdateLayeredWindow below, so nothing is drawn without a live
        // handle.
        if (!IsHandleCreated || IsDisposed) return;
        // The bitmap spans the full virtual-screen rectangle; drawing uses coordinates relative to
        // its top-left corner, which is placed at vsBounds.Left/Top when the frame is pushed.
        int w = vsBounds.Width, h = vsBounds.Height;
        using var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            // Every pixel left untouched keeps alpha 0 and is fully transparent in the layered
            // window, so the near-invisible veil below is what makes the whole surface
            // hit-testable.
            g.Clear(Color.Transparent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // escondido para uma captura (OCR, Ocultar): quadro vazio, o grafico aparece limpo
            if (!hideForCapture)
            {
                // interativo: um veu quase transparente para a janela receber os cliques
                if (interactive)
                    using (var veu = new SolidBrush(Color.FromArgb(2, 0, 0, 0))) g.FillRectangle(veu, 0, 0, w, h);
                // Zones with no calibration entry draw nothing at all, not even the calibration
                // marker.
                foreach (Zone z in zones)
                {
                    if (!calibs.ContainsKey(z.Id)) continue;
                    viewData = ZoneData(z.Id);      // cada zona desenha o ativo dela
                    // A throwing drawer is logged and the loop moves on, so one broken zone does
                    // not blank the others; the finally clears viewData even on failure.
                    try
                    {
                        if (ShowPanoFor(z.Id)) DrawPanoramaBars(g, z.Id);
                        if (ShowBarsFor(z.Id)) DrawGexBars(g, z.Id);
                        DrawLevels(g, z.Id);
                        DrawBiasBox(g, z.Id);
                    }
                    catch (Exception ex) { Program.Log("desenho zona " + z.Id + " falhou: " + ex.Message); }
                    finally { viewData = null; }
                }
                // Everything from here on is drawn after all zones, so it paints over zone
                // content; later calls cover earlier ones where they overlap.
                DrawStaleBanner(g);
                if (ocrWorking) DrawWorkingBanner(g);
                DrawGuiaInicial(g);
                DrawAnuncioBanner(g);
                DrawAvisoLicenca(g);
                DrawAvisoVersao(g);
                // The HUD is placed by hudSel: a negative value picks primaryIdx, an in-range
                // value picks that monitor, and Count or more picks all. With 3 monitors, hudSel
                // -1 draws only on the primary and hudSel 3 draws on all three.
                if (!hudNaJanela)
                {
                    using var fontMono = new Font("Consolas", 9f);
                    using var fontTitle = new Font("Consolas", 11f, FontStyle.Bold);
                    // hudSel = monitors.Count: HUD em todos os monitores
                    for (int i = 0; i < monitors.Count; i++)
                        if (hudSel >= monitors.Count || i == (hudSel < 0 ? primaryIdx : hudSel)) DrawHud(g, fontMono, fontTitle, monitors[i]);
                }
                // Drawn last so the crosshair and drag rectangle stay above every other element.
                DrawMarcasDeClique(g);
            }
        }
        // Four GDI resources are taken here: the screen DC, a memory DC, an HBITMAP copy of the
        // frame and the previously selected object; the finally returns them in reverse order.
        IntPtr telaDc = GetDC(IntPtr.Zero);
        IntPtr memDc = CreateCompatibleDC(telaDc);
        IntPtr hBmp = bmp.GetHbitmap(Color.FromArgb(0));
        IntPtr antigo = SelectObject(memDc, hBmp);
        try
        {
            var tamanho = new SIZE(w, h);
            var origem = new POINT(0, 0);
            var destino = new POINT(vsBounds.Left, vsBounds.Top);
            // SourceConstantAlpha 255 leaves the per-pixel alpha unscaled, and AC_SRC_ALPHA with
            // ULW_ALPHA makes the bitmap's own alpha channel drive the blend.
            var mistura = new BLENDFUNCTION { BlendOp = 0, BlendFlags = 0, SourceConstantAlpha = 255, AlphaFormat = AC_SRC_ALPHA };
            bool ok = UpdateLayeredWindow(Handle, telaDc, ref destino, ref tamanho, memDc, ref origem, 0, ref mistura, ULW_ALPHA);
            string estado = ok ? "ok" : "FALHOU (erro " + System.Runtime.InteropServices.Marshal.GetLastWin32Error() + ")";
            // Only a change of result is logged, so a steady success or a steady failure produces
            // one line rather than one per frame.
            if (estado != lastPushState) { lastPushState = estado; Program.Log("UpdateLayeredWindow: " + estado); }
        }
        finally
        {
            // The old object is selected back before DeleteObject because a bitmap still selected
            // into a DC should not be deleted.
            SelectObject(memDc, antigo);
            DeleteObject(hBmp);
            DeleteDC(memDc);
            ReleaseDC(IntPtr.Zero, telaDc);
        }
    }

    // marcas dos modos de clique: mira no mouse, 1o ponto da calibracao e o retangulo da nova zona
    void DrawMarcasDeClique(Graphics g)
    {
        // The crosshair and marks exist only while one of the four click modes is active.
        if (!(calibMode || alignMode || anchorMode || zoneDragMode)) return;
        using var mira = new Pen(Color.FromArgb(220, Program.AccentInteractive), 1f);
        // calibMouse is in bitmap coordinates, so these two lines cross the whole virtual screen
        // at the pointer.
        g.DrawLine(mira, 0, calibMouse.Y, vsBounds.Width, calibMouse.Y);
        g.DrawLine(mira, calibMouse.X, 0, calibMouse.X, vsBounds.Height);
        // After the first calibration click, that point gets a 120px horizontal tick, a 10px
        // circle and, 64px to its right, the price entered for it.
        if (calibMode && calibClick1.HasValue)
        {
            var p1 = calibClick1.Value;
            using var marca = new Pen(Color.FromArgb(255, Program.Accent), 2f);
            g.DrawLine(marca, p1.X - 60, p1.Y, p1.X + 60, p1.Y);
            g.DrawEllipse(marca, p1.X - 5, p1.Y - 5, 10, 10);
            using var fonte = new Font("Consolas", 10f, FontStyle.Bold);
            using var pincel = new SolidBrush(Program.Accent);
            g.DrawString(calibPrice1.ToString("0.00", Inv), fonte, pincel, p1.X + 64, p1.Y - 8);
        }
        if (zoneDragMode && zoneDragging)
        {
            // The preview rectangle runs from the drag start to the current pointer, with a
            // translucent fill and a dashed border.
            Rectangle r = NormalizeRect(zoneDragStart, calibMouse);
            using var fundo = new SolidBrush(Color.FromArgb(40, Program.AccentInteractive));
            using var borda = new Pen(Color.FromArgb(255, Program.AccentInteractive), 2f) { DashStyle = DashStyle.Dash };
            g.FillRectangle(fundo, r);
            g.DrawRectangle(borda, r);
        }
    }

    // tarja vermelha sobre a zona cuja escala mudou; o texto segue o estado da recalibracao
    // (desistiu ou sem recalibracao automatica, OCR falhou 3 vezes, recalibrando, ou so aviso)
    void DrawStaleBanner(Graphics g)
    {
        // Unlike Redraw's zone loop, this checks every zone, calibrated or not.
        foreach (Zone z in zones)
        {
            Vigia vigiaA = V(z.Id);
            if (!vigiaA.Stale) continue;
            Rectangle zr = z.Rect;
            // Zones 100px wide or narrower get no banner.
            if (zr.Width <= 100) continue;
            string msg;
            // Message precedence: auto recalibration off or given up, then 3 or more OCR failures,
            // then a retry in progress, else the plain warning. The retry text shows the next
            // attempt number, so Fails 1 displays 2.
            if (!autoRecalibrate || vigiaA.Desistiu)
                msg = I18n.T("bar.escala_mudou").Replace("{id}", z.Id.ToString()).Replace("{hk}", Hk(13));
            else if (vigiaA.Fails >= 3)
                msg = I18n.T("bar.ocr_falhou").Replace("{id}", z.Id.ToString()).Replace("{hk}", Hk(6));
            else if (vigiaA.Fails > 0)
                msg = I18n.T("bar.recalibrando").Replace("{id}", z.Id.ToString()).Replace("{n}", (vigiaA.Fails + 1).ToString());
            else
                msg = I18n.T("bar.escala_mudou_ocr").Replace("{id}", z.Id.ToString());
            using var font = new Font("Consolas", 13f, FontStyle.Bold);
            var sz = g.MeasureString(msg, font);
            // The box pads the text by 14px on each side and 8px top and bottom, is centred
            // horizontally in the zone and sits 12px below its top. A 372px message in a zone at x
            // 0, 800px wide, gives bw 400 and bx 200.
            int bw = (int)sz.Width + 28, bh = (int)sz.Height + 16;
            int bx = zr.Left + (zr.Width - bw) / 2, by = zr.Top + 12;
            using var fundo = new SolidBrush(Color.FromArgb(238, 120, 20, 20));
            g.FillRectangle(fundo, bx, by, bw, bh);
            using var borda = new Pen(Color.FromArgb(255, 255, 190, 60), 2f);
            g.DrawRectangle(borda, bx, by, bw, bh);
            using var txt = new SolidBrush(Color.White);
            g.DrawString(msg, font, txt, bx + 14, by + 8);
        }
    }

    // caixa de bias no canto inferior esquerdo da zona
    void DrawBiasBox(Graphics g, int zoneId)
    {
        // The box needs error-free data, the zone's bias toggle, and a zone of at least 260 by
        // 160px.
        if (data == null || data.Error.Length > 0) return;
        if (!ShowBiasFor(zoneId)) return;
        Rectangle m = ZoneRect(zoneId);
        if (m.Width < 260 || m.Height < 160) return;

        using var font = new Font("Consolas", 9f);
        using var fontB = new Font("Consolas", 10f, FontStyle.Bold);
        // The "+0;-0" format puts a sign on every score: 12 shows "+12", -7 shows "-7", and zero
        // uses the first section, giving "+0".
        string linhaScore = "BIAS: " + data.BiasScore.ToString("+0;-0", Inv);
        // The pre/post line appears only while the cash session is closed; an empty string removes
        // the line and its height below.
        string linhaPrePost = data.CashSessionOpen ? "" : I18n.T("bar.pre_post");
        string linhaOiSide = "OI: " + data.OiSide.ToUpperInvariant();
        string linhaSignal = data.BiasSignal;
        string linhaEntry = data.BiasEntry;
        // linha do VXX so com a sessao cash aberta e variacao disponivel
        string linhaVxx = "";
        Color corVxx = Program.Dim;
        // Outside the cash session, or with a VXX move of 0.001 or less, the line reads "VXX OFF"
        // in the dim colour. A rising VXX is coloured Neg and a falling one Pos.
        if (data.CashSessionOpen && Math.Abs(data.Vxx) > 0.001)
        {
            linhaVxx = "VXX " + data.Vxx.ToString("+0.00;-0.00", Inv) + "%";
            if (data.BiasVxx != 0) linhaVxx += "   V" + data.BiasVxx.ToString("+0;-0", Inv);
            corVxx = data.Vxx >= 0 ? Program.Neg : Program.Pos;
        }
        else linhaVxx = "VXX OFF";

        var szScore = g.MeasureString(linhaScore, fontB);
        var szPrePost = linhaPrePost.Length > 0 ? g.MeasureString(linhaPrePost, font) : SizeF.Empty;
        var szOiSide = g.MeasureString(linhaOiSide, font);
        var szSignal = g.MeasureString(linhaSignal, fontB);
        var szEntry = linhaEntry.Length > 0 ? g.MeasureString(linhaEntry, font) : SizeF.Empty;
        var szVxx = g.MeasureString(linhaVxx, font);
        const int barH = 10, gap = 2;
        // Width is the widest line plus 26px, capped at the zone width minus 40 and floored at
        // 150; since the zone is at least 260 wide the cap never drops below the floor.
        int boxW = (int)Math.Max(Math.Max(szScore.Width, szSignal.Width),
                    Math.Max(szOiSide.Width, Math.Max(szPrePost.Width, Math.Max(szEntry.Width, szVxx.Width)))) + 26;
        if (boxW > m.Width - 40) boxW = m.Width - 40;
        if (boxW < 150) boxW = 150;
        // Height adds 8px of top padding plus each line's height and gap, with the bar counted as
        // barH + 6; the draw sequence below advances yy by the same steps.
        int boxH = 8 + (int)szScore.Height + gap;
        if (linhaPrePost.Length > 0) boxH += (int)szPrePost.Height + gap;
        boxH += barH + 6;
        boxH += (int)szOiSide.Height + 1;
        boxH += (int)szVxx.Height + 1;
        boxH += (int)szSignal.Height + gap;
        if (linhaEntry.Length > 0) boxH += (int)szEntry.Height + 1;

        int x = m.Left + 10;
        // The box sits 14px above the zone bottom, but is pushed down to at least 26px below the
        // zone top when the zone is short.
        int y = m.Bottom - boxH - 14;
        if (y < m.Top + 26) y = m.Top + 26;

        using var fundo = new SolidBrush(Color.FromArgb(226, 12, 14, 20));
        g.FillRectangle(fundo, x, y, boxW, boxH);
        Color cBias = data.BiasScore > 0 ? Program.Pos : data.BiasScore < 0 ? Program.Neg : Program.Dim;
        using (var bp = new Pen(Color.FromArgb(200, cBias), 1.4f))
            g.DrawRectangle(bp, x, y, boxW, boxH);

        float tx = x + 10, yy = y + 5;
        using (var b = new SolidBrush(cBias))
            g.DrawString(linhaScore, fontB, b, tx, yy);
        yy += szScore.Height + gap;
        if (linhaPrePost.Length > 0)
        {
            using var bP2 = new SolidBrush(Color.FromArgb(235, 235, 190, 60));
            g.DrawString(linhaPrePost, font, bP2, tx, yy);
            yy += szPrePost.Height + gap;
        }

        // barra do score, centro = 0; cheia preenchida na cor do sinal, vazia monocromatica
        float bwIn = boxW - 20, bxB = tx, byB = yy + 2;
        using (var bb = new SolidBrush(Color.FromArgb(190, 40, 44, 52)))
            g.FillRectangle(bb, bxB, byB, bwIn, barH - 2);
        // The score is clamped to ±100 and maps to half the inner width. With boxW 200, bwIn is
        // 180 and the centre is 90px in: a score of 50 ends 45px right of centre, and -150 clamps
        // to -100 and reaches the left edge.
        double sc = Math.Max(-100, Math.Min(100, data.BiasScore));
        float cx0 = bxB + bwIn / 2;
        float end = cx0 + (float)(sc / 100.0 * (bwIn / 2));
        float ix0 = Math.Min(cx0, end), ix1 = Math.Max(cx0, end);
        using (var ib = new SolidBrush(cBias))
            if (ix1 - ix0 > 0.5f) g.FillRectangle(ib, ix0, byB, ix1 - ix0, barH - 2);
        using (var mk = new Pen(Color.FromArgb(200, 200, 205, 215), 1f))
            g.DrawLine(mk, cx0, byB - 1, cx0, byB + barH - 3);
        // byB is yy + 2, so this advances yy by barH + 6 in total, the same amount reserved in
        // boxH.
        yy = byB + barH + 4;

        using (var bd = new SolidBrush(Program.Dim))
            g.DrawString(linhaOiSide, font, bd, tx, yy);
        yy += szOiSide.Height + 1;
        using (var bd = new SolidBrush(corVxx))
            g.DrawString(linhaVxx, font, bd, tx, yy);
        yy += szVxx.Height + 1;
        using (var bs2 = new SolidBrush(cBias))
            g.DrawString(linhaSignal, fontB, bs2, tx, yy);
        yy += szSignal.Height + gap;
        if (linhaEntry.Length > 0)
        {
            using var bs3 = new SolidBrush(Color.FromArgb(170, 175, 185, 200));
            g.DrawString(linhaEntry, font, bs3, tx, yy);
        }
    }

    /// <summary>
    /// Draws horizontal GEX bars growing left from the zone anchor at each row's mapped price,
    /// sized against a reference magnitude and faded by distance from spot.
    /// </summary>
    void DrawGexBars(Graphics g, int zoneId)
    {
        // barras do GEX so com calibracao da zona e dados sem erro
        if (!calibs.TryGetValue(zoneId, out double[] c)) return;
        // The filter and reference are in billions: rows are compared against filtroEfetivo × 1e9,
        // and a non-positive reference leaves nothing to scale against.
        if (data.Error.Length > 0) return;
        var rows = BuildBarRows(zoneId, out bool misturadas);
        if (rows.Count == 0) return;

        double filtroEfetivo = FiltroEfetivoB(rows, zoneId);
        double ref0 = BarsMaxAbs(rows, BarScaleModoFor(zoneId), filtroEfetivo);
        if (ref0 <= 0) return;
        Rectangle m = ZoneRect(zoneId);
        double anchor = AnchorXFor(zoneId);            // ponta fixa das barras (x em px)
        double maxW = m.Width * LargBarFor(zoneId);    // teto da barra em px (reduzivel p/ barras nao cobrirem a tela)

        // Pixels per price unit from the two calibration points. With c = {100, 5000, 300, 4990},
        // 200px over 10 points gives 20px per point.
        double perPrice = Math.Abs((c[2] - c[0]) / (c[3] - c[1]));
        double h = 4;
        double esp = BarEspFor(zoneId);   // 0 = automatico pelo preco da plataforma; >0 = manual
        // A manual height is clamped to 1..24px; in automatic mode with two rows or fewer the
        // height stays at 4.
        if (esp > 0) h = Math.Max(1, Math.Min(24, esp));
        else if (rows.Count > 2)
        {
            // automatico: a altura segue o degrau real em preco (mediana) na escala
            // da plataforma, entre 2 e 5px
            var degraus = new List<double>();
            for (int k = 1; k < rows.Count; k++) degraus.Add(rows[k].Price - rows[k - 1].Price);
            degraus.Sort();
            // Count/2 picks the upper middle for an even number of steps. Rows at 5000, 5005,
            // 5010, 5020 give steps 5, 5, 10 and a median of 5; at 1px per point, 5 × 1 / 2 gives
            // a height of 2.5.
            double mediana = degraus[degraus.Count / 2];
            h = Math.Max(2, Math.Min(5, mediana * perPrice / 2d));
        }

        var vigia = V(zoneId);
        // The diagnostic is throttled per zone to one line every 15 seconds through the watcher's
        // LastLog. Its width list applies the filter and cap but not the off-screen or under-1px
        // skips used below.
        if ((DateTime.Now - vigia.LastLog).TotalSeconds >= 15)
        {
            vigia.LastLog = DateTime.Now;
            var esps = new List<string>();
            foreach (var r in rows)
            {
                double gex = Math.Abs(r.Total);
                if (gex < filtroEfetivo * 1e9) continue;
                double bl = gex / ref0 * maxW;
                if (bl > maxW) bl = maxW;
                esps.Add(Math.Round(bl).ToString("0", Inv));
            }
            double maiorRaw = 0;
            foreach (var r in rows) { double a = Math.Abs(r.Total); if (a > maiorRaw) maiorRaw = a; }
            string filtro = filtroEfetivo.ToString("0.00", Inv);
            Program.Log(FormattableString.Invariant($"gex zona {zoneId}: {esps.Count} barras | modo {NomeEscala(BarScaleModoFor(zoneId))} filtro={filtro}B referencia={ref0 / 1e9:0.0}B | maior={maiorRaw / 1e9:0.0}B | teto={maxW:0}px | larguras: {string.Join(", ", esps)}"));
        }

        // numerosDesenhados holds one key per label-height band of the label's y, so overlapping
        // GEX numbers are dropped.
        bool fundoAgora = RotuloFundoFor(zoneId);
        var numerosDesenhados = new HashSet<int>();
        using var barFont = new Font("Consolas", RotuloFonteFor(zoneId), FontStyle.Bold);
        using var numBrush = new SolidBrush(RotuloCorFor(zoneId));
        foreach (var r in rows)
        {
            double totalGex = r.Total;
            if (Math.Abs(totalGex) < filtroEfetivo * 1e9) continue; // GEX < filtro da zona

            double yp;
            if (!MapYPx(zoneId, r.Price, out yp)) continue;
            if (yp < m.Top - 4 || yp > m.Bottom + 4) continue;

            // Length is proportional to the reference. With ref0 2e9 and maxW 300px, a 1e9 row
            // gives 150px; anything over the reference is capped at maxW.
            double rawBar = Math.Abs(totalGex) / ref0 * maxW;
            if (rawBar < 1) continue;
            if (rawBar > maxW) rawBar = maxW;
            // distancia percentual ao spot define a opacidade da barra
            double pctDist = data.Spot > 0 ? Math.Abs((r.Price - data.Spot) / data.Spot) * 100.0 : 99.0;
            double fade = FadeOpacity(pctDist, 1.0);
            // Alpha is fade × 235 × the bar opacity clamped to 10..100 percent. Fade 0.8 at 50
            // percent gives 94; any visible fade is floored at 8.
            int alpha = (int)Math.Round(fade * 235 * (Math.Max(10, Math.Min(100, barOpacidade)) / 100.0));
            if (alpha > 255) alpha = 255;
            if (fade > 0 && alpha < 8) alpha = 8;

            // Positive totals sit 4px above the price and negative ones 4px below.
            int nudge = totalGex > 0 ? -4 : 4;
            float top = (float)(yp + nudge - h / 2.0);
            float left = (float)(anchor - rawBar);
            double gEtf = Math.Abs(r.Etf), gIdx = Math.Abs(r.Idx);
            double tot = gEtf + gIdx;
            // With mixed sources the bar is split by each side's absolute share, each part
            // coloured by its own sign. Etf 3e9, Idx -1e9 and a 200px bar give 150px for ETF and
            // 50px for the index.
            if (misturadas && tot > 1)
            {
                float wEtf = (float)(gEtf / tot * rawBar);
                float wIdx = (float)(rawBar - wEtf);
                Color cEtf = r.Etf >= 0 ? CorGexEtfPos : CorGexEtfNeg;
                Color cIdx = r.Idx >= 0 ? CorGexIdxPos : CorGexIdxNeg;
                using (var b1 = new SolidBrush(Color.FromArgb(alpha, cEtf)))
                    g.FillRectangle(b1, left, top, wEtf, (float)h);
                using (var b2 = new SolidBrush(Color.FromArgb(alpha, cIdx)))
                    g.FillRectangle(b2, left + wEtf, top, wIdx, (float)h);
            }
            else
            {
                Color cBase = totalGex >= 0 ? CorGexEtfPos : CorGexEtfNeg;
                using var bar = new SolidBrush(Color.FromArgb(alpha, cBase));
                g.FillRectangle(bar, left, top, (float)rawBar, (float)h);
            }

            // Only bars longer than 24px get a number label.
            if (rawBar <= 24d) continue;
            string num = Program.Fmt(totalGex);
            var sz = g.MeasureString(num, barFont);
            // The label ends 6px left of the bar's tip, which is anchor - rawBar.
            float tx = (float)Math.Round(anchor - rawBar - sz.Width - 6);
            // tranca o rotulo dentro da zona
            if (tx < m.Left + 2) tx = m.Left + 2;
            float ty = (float)Math.Round(yp + nudge - sz.Height / 2.0);
            // Bands are ty divided by label height, rounded. With 14px labels, ty 100 gives band 7
            // and ty 95 also gives 7, so the second label is skipped.
            int ci = (int)Math.Round(ty / Math.Max(1f, sz.Height));
            if (!numerosDesenhados.Add(ci)) continue; // ja ha numero nesta faixa vertical

            // fundo atras do numero quando a zona pede rotulo com fundo
            if (fundoAgora)
            {
                using var backer = new SolidBrush(Color.FromArgb(205, 8, 10, 16));
                g.FillRectangle(backer, tx - 3, ty - 1, sz.Width + 6, sz.Height + 2);
            }
            g.DrawString(num, barFont, numBrush, tx, ty);
        }
    }

    /// <summary>
    /// Draws the top notional levels, book liquidity bands, support/resistance, the zero-gamma line
    /// with VXX, and the calibration marker for one zone.
    /// </summary>
    void DrawLevels(Graphics g, int zoneId)
    {
        if (!calibs.ContainsKey(zoneId)) return;
        // Must run before any HLine call, since HLine registers label prices for this zone
        // again on every draw.
        LimpaRotulos(zoneId); // rotulos desta zona sao registrados de novo a cada desenho
        Rectangle m = ZoneRect(zoneId);
        // HLine reads rotuloFundoAgora, so it must be set for this zone before any HLine call.
        rotuloFundoAgora = RotuloFundoFor(zoneId);
        Font levelFontR = new Font("Consolas", RotuloFonteFor(zoneId), FontStyle.Bold);
        try
        {
          {
            using Pen penZg = new Pen(Program.ZgCol, 2f);
            using Pen penPos = new Pen(Program.Pos, 1.6f);
            using Pen penNeg = new Pen(Program.Neg, 1.6f);
            using Pen penFaint = new Pen(Color.FromArgb(120, 200, 200, 210), 1f);

            // When data carries an error, only the calibration marker below is drawn.
            if (data.Error.Length == 0)
            {
                // os 6 niveis ativos de maior notional
                var top = NiveisAtivos(zoneId); top.Sort((a, b) => Math.Abs(b.Value * b.Price).CompareTo(Math.Abs(a.Value * a.Price)));
                for (int i = 0; i < Math.Min(6, top.Count); i++)
                {
                    double yp;
                    if (!MapYPx(zoneId, top[i].Price, out yp)) continue;
                    if (yp < m.Top || yp > m.Bottom) continue;
                    g.DrawLine(penFaint, m.Left, (float)yp, m.Right, (float)yp);
                    using var c = new SolidBrush(Color.FromArgb(190, 200, 205, 215));
                    g.DrawString(Program.Fmt(Program.DisplayDollars(top[i].Value, top[i].Price)), levelFontR, c,
                        m.Left + 8, (float)yp - 14);
                }

                // liquidez do book: faixa por preco na propria plataforma, cor pelo sinal do valor
                if (ShowLiqFor(zoneId) && data.Liquidez != null && data.Liquidez.Count > 0)
                {
                    double[] cB = calibs[zoneId];
                    // Pixels per price falls to 0 when both calibration prices are equal, and the
                    // tick size falls back to 0.25. The band is 8 ticks tall: 20px per point with
                    // a 0.25 tick gives 40px, with a minimum of 6.
                    double ppB = Math.Abs(cB[3] - cB[1]) > 1e-9 ? Math.Abs((cB[2] - cB[0]) / (cB[3] - cB[1])) : 0;
                    double tkB = data.TickSize > 0 ? data.TickSize : 0.25;
                    float wFaixa = (float)Math.Max(6, ppB * 8 * tkB); // 8 ticks escalado pelo zoom da plataforma
                    float faixaLeft = m.Left + m.Width * 0.60f; // a partir de 60% da zona
                    float faixaRight = m.Left + m.Width * 0.90f; // ate 90%
                    // Only the first five entries, in list order, are drawn, across 60% to 90% of
                    // the zone width. Bands are kept while they overlap the zone within one band
                    // width.
                    int qtd = Math.Min(5, data.Liquidez.Count);
                    for (int i = 0; i < qtd; i++)
                    {
                        var n = data.Liquidez[i];
                        double yp;
                        if (!MapYPx(zoneId, n.Price, out yp)) continue;
                        if (yp < m.Top - wFaixa || yp > m.Bottom + wFaixa) continue;
                        var col = n.Value >= 0 ? Program.Pos : Program.Neg;
                        float yTop = (float)yp - wFaixa / 2;
                        using (var f = new SolidBrush(Color.FromArgb(19, col)))
                            g.FillRectangle(f, faixaLeft, yTop, faixaRight - faixaLeft, wFaixa);
                        using (var p = new Pen(Color.FromArgb(38, col), 1f))
                            g.DrawRectangle(p, faixaLeft, yTop, faixaRight - faixaLeft, wFaixa);
                        using (var id = new SolidBrush(Color.FromArgb(76, 255, 255, 255))) // id discreto, nao compete com a barra
                            g.DrawString("LZ" + (i + 1), levelFontR, id, faixaLeft + 3, yTop + 1);
                    }
                }

                if (ShowSrFor(zoneId))
                {
                    // Style 1 is dashed, 2 dotted, anything else solid; the pens are local, so the
                    // change lasts only for this call.
                    penPos.DashStyle = SrEstiloFor(zoneId) == 1 ? DashStyle.Dash : SrEstiloFor(zoneId) == 2 ? DashStyle.Dot : DashStyle.Solid;
                    penNeg.DashStyle = SrEstiloFor(zoneId) == 1 ? DashStyle.Dash : SrEstiloFor(zoneId) == 2 ? DashStyle.Dot : DashStyle.Solid;
                    // Supports use the Pos pen and resistances the Neg pen; each goes through
                    // HLine, which records its price.
                    foreach (var s in data.Sup)
                    {
                        double yp;
                        if (!MapYPx(zoneId, s.Price, out yp)) continue;
                        if (yp < m.Top || yp > m.Bottom) continue;
                        HLine(g, levelFontR, m, yp, penPos, s.Label + " " + s.Price.ToString("0.00", Inv), Program.Pos, zoneId, s.Price);
                    }
                    foreach (var s in data.Res)
                    {
                        double yp;
                        if (!MapYPx(zoneId, s.Price, out yp)) continue;
                        if (yp < m.Top || yp > m.Bottom) continue;
                        HLine(g, levelFontR, m, yp, penNeg, s.Label + " " + s.Price.ToString("0.00", Inv), Program.Neg, zoneId, s.Price);
                    }
                }

                double zgVal = data.Zg;
                string zgTag = "ZG ";
                int zgModo = ZgFor(zoneId);
                bool zgEhVista;
                // Mode 1 or 2 picks the ETF or index zero gamma when it is positive; otherwise a
                // spot-coordinate zone uses the index value if positive, else the default Zg.
                // zgEhVista tells MapYPxEspaco the value is in spot space.
                if (zgModo == 1 && data.ZgEtf > 0) { zgVal = data.ZgEtf; zgTag = "ZG ETF "; zgEhVista = true; }
                else if (zgModo == 2 && data.ZgIdx > 0) { zgVal = data.ZgIdx; zgTag = "ZG IDX "; zgEhVista = true; }
                else if (CoordinateFor(zoneId) == "spot" && data.ZgIdx > 0) { zgVal = data.ZgIdx; zgTag = "ZG IDX "; zgEhVista = true; }
                else zgEhVista = false; // ZG padrao, ja no espaco do futuro
                bool vxxUsa = data.CashSessionOpen && Math.Abs(data.Vxx) > 0.001;
                if (MapYPxEspaco(zoneId, zgVal, zgEhVista, out double yZg) && yZg >= m.Top && yZg <= m.Bottom)
                {
                    var zoneDbg = ZoneData(zoneId);
                    double baseDbg = BaseEfetiva(zoneDbg);
                    // The log shows the on-screen value as the spot value shifted by +(Spot -
                    // BasisSpot) on a futures zone, or the reverse on a spot zone. With basis 20,
                    // ZG IDX 4950 reports 4970; a line is written only when this text changes for
                    // the zone.
                    string diagZg = FormattableString.Invariant($"zona {zoneId}: coord={CoordinateFor(zoneId)} base={baseDbg:0.00} | {zgTag.Trim()} {zgVal.ToString("0.00", Inv)} espaco={(zgEhVista ? "vista" : "futuro")} na tela={(zgEhVista ? (CoordinateFor(zoneId) == "futures" && zoneDbg != null && zoneDbg.HasBasis ? zgVal + (zoneDbg.Spot - zoneDbg.BasisSpot) : zgVal) : (CoordinateFor(zoneId) == "spot" && zoneDbg != null && zoneDbg.HasBasis ? zgVal - (zoneDbg.Spot - zoneDbg.BasisSpot) : zgVal)).ToString("0.00", Inv)} y={Math.Round(yZg):0}");
                    if (!ultimoDiagZg.TryGetValue(zoneId, out string diagAntes) || diagZg != diagAntes) { ultimoDiagZg[zoneId] = diagZg; Program.Log("desenho: " + diagZg); }
                    HLine(g, levelFontR, m, yZg, penZg, zgTag + zgVal.ToString("0.00", Inv), Program.ZgCol, zoneId, zgVal);
                    if (vxxUsa)
                    {
                        string vxxTxt = "VXX " + data.Vxx.ToString("+0.00;-0.00", Inv) + "%";
                        var szV = g.MeasureString(vxxTxt, levelFontR);
                        // The VXX text lines up with HLine's right-aligned labels and sits one
                        // text height plus 2px below the ZG line.
                        float xV = m.Right - szV.Width - 16, yV = (float)yZg + szV.Height + 2;
                        if (rotuloFundoAgora) using (var f = new SolidBrush(Color.FromArgb(225, 10, 12, 18)))
                                g.FillRectangle(f, xV - 4, yV - 1, szV.Width + 8, szV.Height + 2);
                        using var bV = new SolidBrush(data.Vxx >= 0 ? Program.Neg : Program.Pos);
                        g.DrawString(vxxTxt, levelFontR, bV, xV, yV);
                    }
                }
            }

            // marcador de calibracao
            var cal = calibs[zoneId];
            // The marker uses cal[0] and cal[2] directly as bitmap y values: two circles 40px in
            // from the zone's left edge, with both calibration prices written beside the first.
            using var calPen = new Pen(Color.FromArgb(200, 120, 200, 255), 1f);
            g.DrawEllipse(calPen, m.Left + 40 - 4, (float)cal[0] - 4, 9, 9);
            g.DrawEllipse(calPen, m.Left + 40 - 4, (float)cal[2] - 4, 9, 9);
            using var calBrush = new SolidBrush(Color.FromArgb(200, 150, 200, 255));
            g.DrawString($"calib: {cal[1].ToString("0.##", Inv)} / {cal[3].ToString("0.##", Inv)}", levelFontR, calBrush,
                m.Left + 50, (float)cal[0] - 7);
          }
        }
        finally { levelFontR.Dispose(); }
    }

    // registra o preco de cada rotulo desenhado, por zona
    void RegistraRotulo(int zoneId, double preco)
    {
        // Negative zone ids and non-positive prices are never recorded.
        if (zoneId < 0 || preco <= 0) return;
        // Writes to rotulosDesenhados are made under trancaLabels; a zone's list is created on
        // first use and repeated prices are appended again.
        lock (trancaLabels)
        {
            if (!rotulosDesenhados.TryGetValue(zoneId, out var lista))
            {
                lista = new List<double>();
                rotulosDesenhados[zoneId] = lista;
            }
            lista.Add(preco);
        }
    }

    /// <summary>
    /// Removes the zone's whole list; the next RegistraRotulo call recreates it empty.
    /// </summary>
    void LimpaRotulos(int zoneId)
    {
        lock (trancaLabels)
        {
            rotulosDesenhados.Remove(zoneId);
        }
    }

    /// <summary>
    /// Records the price, draws a full-width line across the zone, and right-aligns the label 16px
    /// from the zone's right edge, vertically centred on the line, with a dark backing when
    /// rotuloFundoAgora is set.
    /// </summary>
    void HLine(Graphics g, Font font, Rectangle m, double y, Pen pen, string text, Color col, int zoneId, double preco)
    {
        RegistraRotulo(zoneId, preco);
        g.DrawLine(pen, m.Left, (float)y, m.Right, (float)y);
        var sz = g.MeasureString(text, font);
        float tx = m.Right - sz.Width - 16;
        if (rotuloFundoAgora) using (var bg = new SolidBrush(Color.FromArgb(225, 10, 12, 18)))
                g.FillRectangle(bg, tx - 4, (float)y - sz.Height / 2 - 1, sz.Width + 8, sz.Height + 2);
        using var b = new SolidBrush(col);
        g.DrawString(text, font, b, tx, (float)y - sz.Height / 2);
    }
}
