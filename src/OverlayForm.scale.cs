/*
 * Watches calibrated chart zones for price-scale changes, recalibrates them, and draws the
 * overlay's status and notice boxes. CheckScale and SondarEscalaPorNumero each capture a screen
 * region and, when they judge the scale changed, set the zone's Vigia to Stale and reset
 * StaleSince and Fails. MaybeAutoRecalibrate later picks up stale zones, retries OCR calibration
 * and gives up after repeated failures. The probe itself toggles hideForCapture around its second
 * capture attempt, and the watchers skip rounds while it is set. The drawing methods only read
 * state and lay out centred boxes inside a zone or the primary working area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;

namespace GammaOverlayNative;

public partial class OverlayForm : Form
{
    /// <summary>Vigia a escala de uma zona calibrada por vez: confere o preco de referencia
    /// contra a faixa calibrada e compara a grade/candles capturados com a leitura anterior.</summary>
    private void CheckScale()
    {
        // Nothing is checked while OCR runs or the overlay is hidden for a capture; a later call
        // tries again.
        if (ocrWorking || hideForCapture) return;

        // Only zones with an entry in calibs are watched, in the order of zones; with none there
        // is nothing to compare against.
        var calibradas = new List<int>();
        foreach (Zone zona in zones)
        {
            if (calibs.ContainsKey(zona.Id)) calibradas.Add(zona.Id);
        }
        if (calibradas.Count == 0) return;

        // Coerencia: o preco de referencia tem de cair na faixa calibrada (folga de 30%).
        foreach (int id in calibradas)
        {
            Vigia vigiaZona = V(id);
            if (vigiaZona.Stale || vigiaZona.Desistiu) continue;
            double[] calib = calibs[id];
            Inst inst = ZoneData(id);
            if (inst == null || inst.Spot <= 0d) continue;
            // calib holds two points, with y at indices 0 and 2 and price at 1 and 3, so min and
            // max allow either order. Example: prices 100 and 200 give a margin of 30, so a spot
            // from 70 to 230 passes and 250 marks the zone stale.
            double faixaMin = Math.Min(calib[1], calib[3]);
            double faixaMax = Math.Max(calib[1], calib[3]);
            // A range under 1e-06 wide gives no usable margin, so such zones are skipped.
            if (faixaMax - faixaMin < 1e-06) continue;
            double folga = (faixaMax - faixaMin) * 0.3;
            if (inst.Spot >= faixaMin - folga && inst.Spot <= faixaMax + folga) continue;

            // Stale with Fails reset hands the zone to MaybeAutoRecalibrate, which waits 900 ms
            // after StaleSince before trying OCR.
            vigiaZona.Stale = true;
            vigiaZona.StaleSince = DateTime.Now;
            vigiaZona.Fails = 0;
            Program.Log(string.Format(Inv,
                "coerencia: zona {0} referencia {1:0.0} fora da faixa calibrada {2:0.0}-{3:0.0} (troca de ativo ou zona no grafico errado) - vai recalibrar por OCR",
                id, inst.Spot, faixaMin, faixaMax));
        }

        // A stale zone is captured first, so its moving flag can keep pushing StaleSince forward;
        // otherwise zones are visited round robin.
        int zonaId = -1;
        foreach (int id in calibradas)
        {
            if (V(id).Stale)
            {
                zonaId = id;
                break;
            }
        }
        if (zonaId < 0)
        {
            // vigiaRot is reset when the calibrated list shrank below it, then advances modulo the
            // count: with three zones the order is 0, 1, 2, 0.
            if (vigiaRot < 0 || vigiaRot >= calibradas.Count) vigiaRot = 0;
            zonaId = calibradas[vigiaRot];
            vigiaRot = (vigiaRot + 1) % calibradas.Count;
        }

        Vigia vigia = V(zonaId);
        Rectangle rect = ZoneRect(zonaId);
        if (rect.Width <= 100 || rect.Height <= 100) return;

        // Janela de captura entre o painel e a barra, longe do eixo de precos.
        int limiteBarra = (int)(AnchorXFor(zonaId) - rect.Width * LargBarFor(zonaId)) - 8;
        int limitePano = (int)(PanoAnchorXFor(zonaId) + rect.Width * LargPanoFor(zonaId)) + 8;
        int x0 = Math.Max(rect.Left, limitePano);
        int x1 = Math.Min(rect.Right, limiteBarra);
        // The axis margin is 7% of the width clamped to 40..140 px; a 1000 px zone keeps 70 px
        // clear of its right edge.
        int margemEixo = (int)Math.Max(40d, Math.Min(140d, rect.Width * 0.07));
        x1 = Math.Min(x1, rect.Right - margemEixo);
        // When the gap is under 240 px, the window falls back to a centred strip of 40% of the
        // zone width, at least 240 px, ignoring the panel and bar limits.
        if (x1 - x0 < 240)
        {
            int largura = Math.Max(240, (int)(rect.Width * 0.4));
            x0 = rect.Left + (rect.Width - largura) / 2;
            x1 = Math.Min(rect.Right, x0 + largura);
        }
        // Height is 85% of the zone clamped to 240..900 and centred: an 800 px zone gives 680 px
        // starting 60 px below its top.
        int altura = Math.Min(900, Math.Max(240, (int)(rect.Height * 0.85)));
        int y0 = rect.Top + (rect.Height - altura) / 2;
        // Wider windows are cut to 900 px around their centre.
        if (x1 - x0 > 900)
        {
            x0 = (x0 + x1) / 2 - 450;
            x1 = x0 + 900;
        }
        int largCaptura = x1 - x0;
        if (largCaptura < 64) return;

        try
        {
            using (var bmp = new Bitmap(largCaptura, altura, PixelFormat.Format32bppArgb))
            {
                using (Graphics gr = Graphics.FromImage(bmp))
                {
                    // Zone coordinates are relative to the virtual-screen origin, so vsBounds is
                    // added to reach screen coordinates.
                    gr.CopyFromScreen(vsBounds.Left + x0, vsBounds.Top + y0, 0, 0, new Size(largCaptura, altura));
                }

                Leitura leitura = ScaleWatch.Ler(bmp);
                vigia.UltimoGridOk = leitura.Grade.Valido;
                // The first reading becomes both reference and previous reading and nothing is
                // judged; a window with neither grid nor candles is logged but still stored.
                if (!vigia.Ref.HasValue || !vigia.Ult.HasValue)
                {
                    vigia.Ref = leitura;
                    vigia.Ult = leitura;
                    if (!leitura.Grade.Valido && !leitura.Candle.Valido)
                        Program.Log("escala: janela da zona " + zonaId + " sem desenho suficiente para vigiar");
                    return;
                }

                // Julgar compares the new reading with the reference and the previous one,
                // returning the kind of change plus offset, zoom, the source it measured by and
                // whether the chart is still moving.
                MudancaEscala mudanca = ScaleWatch.Julgar(vigia.Ref.Value, vigia.Ult.Value, leitura,
                    out double desloc, out double zoom, out string via, out bool mexendo);
                bool temDesenho = leitura.Grade.Valido || leitura.Candle.Valido;
                bool viaGrade = via != null && via.IndexOf("grade", StringComparison.OrdinalIgnoreCase) >= 0;
                double espacamento = leitura.Grade.Espacamento;

                bool leituraRuim;
                // A reading is discarded when it has no drawing, when it was not measured by the
                // grid and the offset exceeds 120 px, or when a non-grid measurement has a spacing
                // outside 4..400 px; grid-based readings with a drawing are kept.
                if (!temDesenho || (!viaGrade && Math.Abs(desloc) > 120d))
                    leituraRuim = true;
                else if (!viaGrade && espacamento > 0d)
                    leituraRuim = espacamento < 4d || espacamento > 400d;
                else
                    leituraRuim = false;

                if (leituraRuim)
                {
                    // Bad readings update neither Ult nor the pending change. The third in a row
                    // is logged once; the sixth calls Zerar and restarts the count.
                    vigia.Ruins++;
                    if (vigia.Ruins == 3)
                    {
                        Program.Log(string.Format(Inv,
                            "escala zona {0}: leitura descartada {1}x (via {2}, espacamento {3:0.0}px, deslocamento {4:0.0}px) - reserva pelos candles nao confiavel",
                            zonaId, vigia.Ruins, via, espacamento, desloc));
                    }
                    if (vigia.Ruins >= 6)
                    {
                        vigia.Zerar();
                        vigia.Ruins = 0;
                        Program.Log("escala zona " + zonaId + ": referencia reancorada apos 6 leituras ruins (a zona nao estava recalibrando sozinha)");
                    }
                    return;
                }

                // A good reading ends the bad streak and becomes the previous reading; when
                // nothing changed, the pending change is dropped, so a later change again needs
                // two agreeing readings.
                vigia.Ruins = 0;
                vigia.Ult = leitura;
                if (mudanca == MudancaEscala.Nada) vigia.Pendente = MudancaEscala.Nada;

                // Status is logged at most every 20 s per zone; LastInfo is shared with the
                // probe's 30 s status log.
                if ((DateTime.Now - vigia.LastInfo).TotalSeconds >= 20d)
                {
                    vigia.LastInfo = DateTime.Now;
                    Program.Log(string.Format(Inv,
                        "escala zona {0}: vigiando ({1}) - grade {2} linhas, espacamento {3:0.0}px, deslocamento {4:0.0}px, zoom {5:0.0}%, mexendo={6}",
                        zonaId, via, leitura.Grade.Picos != null ? leitura.Grade.Picos.Length : 0,
                        leitura.Grade.Espacamento, desloc, zoom * 100d, mexendo ? "sim" : "nao"));
                }

                if (mudanca == MudancaEscala.Nada) return;

                // Change reports are throttled to one per 10 s per zone; the confirmation and
                // stale logs below are not.
                if ((DateTime.Now - vigia.LastLog).TotalSeconds >= 10d)
                {
                    vigia.LastLog = DateTime.Now;
                    Program.Log(string.Format(Inv,
                        "escala zona {0}: {1} medido pela {2} (deslocamento {3:0.0}px, zoom {4:0.0}%) mexendo={5}",
                        zonaId, mudanca, via, desloc, zoom * 100d, mexendo ? "sim" : "nao"));
                }

                // Only a zone not yet stale is confirmed and marked; a stale zone just has its
                // wait extended.
                if (!vigia.Stale)
                {
                    // A mudanca so vale quando duas leituras seguidas concordam.
                    bool confirmada = vigia.Pendente == mudanca
                        && Math.Abs(vigia.PendenteZoom - zoom) <= Math.Max(0.02, Math.Abs(zoom) * 0.25)
                        && Math.Abs(vigia.PendenteDesloc - desloc) <= 30d;
                    // Agreement means same kind, zoom within 25% of the new zoom but at least
                    // 0.02, and offset within 30 px: a pending zoom of 0.09 confirms a new 0.10
                    // (tolerance 0.025) but not 0.13. A mismatch replaces the pending values and
                    // waits.
                    if (!confirmada)
                    {
                        vigia.Pendente = mudanca;
                        vigia.PendenteZoom = zoom;
                        vigia.PendenteDesloc = desloc;
                        Program.Log(string.Format(Inv,
                            "escala zona {0}: {1} AGUARDANDO confirmacao (deslocamento {2:0.0}px, zoom {3:0.0}%)",
                            zonaId, mudanca, desloc, zoom * 100d));
                        return;
                    }

                    vigia.Pendente = MudancaEscala.Nada;
                    // Confirmed: the pending change is cleared and the zone goes stale for
                    // MaybeAutoRecalibrate; Redraw repaints the overlay.
                    vigia.Stale = true;
                    vigia.StaleSince = DateTime.Now;
                    vigia.Fails = 0;
                    Program.Log(string.Format(Inv,
                        "escala MUDOU na zona {0} ({1} pela {2}): deslocamento {3:0.0}px, zoom {4:0.0}% - vai recalibrar por OCR",
                        zonaId, mudanca, via, desloc, zoom * 100d));
                    Redraw();
                }
                else if (mexendo)
                {
                    // While the chart is still moving, StaleSince keeps moving forward, which
                    // holds back MaybeAutoRecalibrate's 900 ms wait until it settles.
                    vigia.StaleSince = DateTime.Now;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure in capture or reading is logged and this round ends; the next call tries
            // again.
            Program.Log("CheckScale falhou: " + ex.Message);
        }
    }

    private void DrawWorkingBanner(Graphics g)
    {
        // The banner sits on the first calibrated zone in dictionary order, or on the primary area
        // when none is calibrated; the box is the text plus 28 by 16 px, centred.
        int zonaId = -1;
        foreach (int id in calibs.Keys)
        {
            zonaId = id;
            break;
        }
        Rectangle area = zonaId >= 0 ? ZoneRect(zonaId) : primary;
        string texto = I18n.T("bar.ocr_lendo");
        using (var fonte = new Font("Consolas", 13f, FontStyle.Bold))
        {
            SizeF medida = g.MeasureString(texto, fonte);
            int w = (int)medida.Width + 28;
            int h = (int)medida.Height + 16;
            int x = area.Left + (area.Width - w) / 2;
            int y = area.Top + area.Height / 2 - h / 2;
            using (var fundo = new SolidBrush(Color.FromArgb(238, 20, 40, 90)))
            {
                g.FillRectangle(fundo, x, y, w, h);
            }
            using (var borda = new Pen(Color.FromArgb(255, 120, 190, 255), 2f))
            {
                g.DrawRectangle(borda, x, y, w, h);
            }
            using (var pincel = new SolidBrush(Color.White))
            {
                g.DrawString(texto, fonte, pincel, x + 14, y + 8);
            }
        }
    }

    /// <summary>Texto do eixo de precos: nao vazio e sem letras.</summary>
    private static bool TextoDoEixo(string t)
    {
        // Only ASCII letters disqualify a line; digits, separators, signs and non-ASCII characters
        // pass, and ParsePrice decides whether a number is there.
        if (string.IsNullOrEmpty(t)) return false;
        foreach (char ch in t)
        {
            if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')) return false;
        }
        return true;
    }

    /// <summary>Le os numeros do eixo de precos por OCR e confere com a calibracao da zona.</summary>
    private void SondarEscalaPorNumero()
    {
        if (!sondarEscala) return;
        // Runs outside OCR, capture and the calibration, alignment, anchor and zone-drag modes.
        if (ocrWorking || hideForCapture || calibMode || alignMode || anchorMode || zoneDragMode) return;

        int zonaId = EscolherZonaParaSonda();
        if (zonaId < 0) return;
        Vigia vigia = V(zonaId);
        // Stale or given-up zones are left to recalibration; zones under 160x200 px are not
        // probed.
        if (vigia.Stale || vigia.Desistiu) return;
        Rectangle rect = ZoneRect(zonaId);
        if (rect.Width < 160 || rect.Height < 200) return;

        double[] calib = calibs[zonaId];
        // Price per pixel comes from the two calibration points; equal y values or a flat price
        // scale end the probe before any division by them.
        double dy = calib[2] - calib[0];
        if (Math.Abs(dy) < 1e-06) return;
        double precoPorPixel = (calib[3] - calib[1]) / dy;
        if (Math.Abs(precoPorPixel) < 1e-09) return;

        // LastProbe is stamped before any capture, so it is set even if the probe later fails or
        // reads nothing.
        vigia.LastProbe = DateTime.Now;
        // The axis strip is at the zone's right edge, 22% of the width clamped to 90..140 px: a
        // 500 px zone gives 110 px.
        int largEixo = Math.Max(90, Math.Min(140, (int)(rect.Width * 0.22)));
        var eixo = new Rectangle(rect.Right - largEixo, rect.Top, largEixo, rect.Height);

        int conferem = 0;
        int divergentes = 0;
        int lidos = 0;
        bool tentarEscondendo = false;
        bool pronto = false;
        // At most two passes: the first captures with the overlay visible, and the second, only if
        // fewer than two numbers were usable, hides it.
        while (!pronto)
        {
            // Segunda tentativa esconde o overlay para ele nao cobrir o eixo.
            bool escondeu = tentarEscondendo;
            Bitmap bmp = null;
            try
            {
                if (escondeu)
                {
                    // Hiding sets hideForCapture, repaints and sleeps 50 ms before copying; the
                    // finally block clears the flag and repaints even when OCR throws.
                    hideForCapture = true;
                    Redraw();
                    Thread.Sleep(50);
                }
                bmp = new Bitmap(eixo.Width, eixo.Height, PixelFormat.Format32bppArgb);
                using (Graphics gr = Graphics.FromImage(bmp))
                {
                    gr.CopyFromScreen(vsBounds.Left + eixo.Left, vsBounds.Top + eixo.Top, 0, 0, eixo.Size);
                }
                OcrData ocr = OcrAxis.Recognize(bmp, Program.BaseDir);

                // Counters are reset each pass, so only the last pass's counts are judged below.
                conferem = 0;
                divergentes = 0;
                lidos = 0;
                if (ocr.Ok)
                {
                    foreach (OcrLine linha in ocr.Lines)
                    {
                        if (!TextoDoEixo(linha.Text)) continue;
                        double? preco = OcrAxis.ParsePrice(linha.Text);
                        if (!preco.HasValue) continue;
                        lidos++;
                        // The line's vertical centre is divided by 3 to return to capture pixels,
                        // then shifted by rect.Top to compare with the calibration's y values.
                        double y = (linha.Y + linha.H / 2d) / 3d + rect.Top;
                        double esperado = calib[1] + (y - calib[0]) * precoPorPixel;
                        // Error is converted from price to pixels. Example: points (100, 50.0) and
                        // (300, 40.0) give -0.05 per pixel; at y 200 the expected price is 45.0,
                        // so 45.0 matches, 44.5 is 10 px off and diverges, and 44.8 (4 px) counts
                        // as neither.
                        double erroPx = Math.Abs(preco.Value - esperado) / Math.Abs(precoPorPixel);
                        if (erroPx <= 2d) conferem++;
                        else if (erroPx > 6d) divergentes++;
                    }
                }

                // Two numbers finish the loop; otherwise the visible pass leads to a hidden one,
                // and a failed hidden pass is logged and ends the loop.
                if (lidos >= 2)
                {
                    pronto = true;
                }
                else if (!escondeu)
                {
                    tentarEscondendo = true;
                }
                else
                {
                    Program.Log("sonda de escala zona " + zonaId + ": OCR nao leu o eixo (" + lidos + " numero(s) utilizavel(is))");
                    pronto = true;
                }
            }
            catch (Exception ex)
            {
                // An exception ends the probe unjudged; the finally block still disposes the
                // bitmap and restores the overlay.
                Program.Log("sonda de escala zona " + zonaId + ": " + ex.GetType().Name + ": " + ex.Message);
                return;
            }
            finally
            {
                bmp?.Dispose();
                if (escondeu)
                {
                    hideForCapture = false;
                    Redraw();
                }
            }
        }

        if (lidos < 2) return;

        // The scale is doubted only when at least two numbers diverge and none matches; it is
        // declared changed on the second such probe, counted across probes until one with a match
        // resets it.
        if (divergentes >= 2 && conferem == 0)
        {
            vigia.ProbeDivergente++;
            Program.Log("sonda de escala zona " + zonaId + ": " + divergentes + " numero(s) do eixo divergem da calibracao (sonda " + vigia.ProbeDivergente + "/2)");
            if (vigia.ProbeDivergente >= 2)
            {
                vigia.ProbeDivergente = 0;
                vigia.Stale = true;
                vigia.StaleSince = DateTime.Now;
                vigia.Fails = 0;
                Program.Log("sonda de escala zona " + zonaId + ": escala mudou (confirmado pelos numeros do eixo) - vai recalibrar");
                Redraw();
            }
        }
        else
        {
            // A probe with no matches and fewer than two divergent numbers leaves the divergence
            // count unchanged.
            if (conferem >= 1) vigia.ProbeDivergente = 0;
            if ((DateTime.Now - vigia.LastInfo).TotalSeconds >= 30d)
            {
                vigia.LastInfo = DateTime.Now;
                Program.Log("sonda de escala zona " + zonaId + ": eixo confere (" + conferem + " ok, " + divergentes + " divergente(s))");
            }
        }
    }

    private void MaybeAutoRecalibrate()
    {
        // At most one OCR attempt runs per 3 s across all zones, and never during OCR, capture or
        // interactive modes.
        if (!autoRecalibrate) return;
        if (ocrWorking || hideForCapture || calibMode || alignMode || anchorMode || zoneDragMode) return;
        if ((DateTime.Now - lastAutoOcr).TotalSeconds < 3d) return;

        foreach (Zone zona in zones)
        {
            Vigia vigia = V(zona.Id);
            // Only stale, not given-up zones are handled, and only after 900 ms stale; CheckScale
            // keeps pushing StaleSince while the chart moves.
            if (!vigia.Stale || vigia.Desistiu) continue;
            if ((DateTime.Now - vigia.StaleSince).TotalMilliseconds < 900d) continue;

            // Three failed attempts end a cycle: GiveUps counts cycles, the third sets Desistiu
            // and stops auto-recalibration for the zone, and earlier ones clear Stale so the zone
            // is watched again. This branch makes no OCR call and does not return, so the loop
            // moves on.
            if (vigia.Fails >= 3)
            {
                vigia.Fails = 0;
                vigia.GiveUps++;
                Program.Log("auto-recalibracao da zona " + zona.Id + " desistiu apos 3 falhas (ciclo " + vigia.GiveUps + " de 3); use " + Hk(6) + " ou " + Hk(13));
                if (vigia.GiveUps >= 3)
                {
                    vigia.Desistiu = true;
                    Program.Log("auto-recalibracao da zona " + zona.Id + " desligada ate voce recalibrar; " + Hk(6) + " (2 cliques) ou " + Hk(13) + " (OCR)");
                }
                else
                {
                    vigia.Stale = false;
                }
                Redraw();
            }
            else
            {
                // The timestamp is taken before OCR, so the 3 s spacing counts from the attempt's
                // start, and the method returns after one attempt whatever the result.
                lastAutoOcr = DateTime.Now;
                Program.Log("auto-recalibracao zona " + zona.Id + ": tentando OCR (tentativa " + (vigia.Fails + 1) + " de 3)");
                if (AutoCalibrateByOcrZone(zona, true))
                {
                    // On success the watcher is reset through Reiniciar and every other zone gets
                    // LastProbe set to DateTime.MinValue, so each looks as if it was never probed.
                    vigia.Reiniciar();
                    foreach (Zone outra in zones)
                    {
                        if (outra.Id != zona.Id) V(outra.Id).LastProbe = DateTime.MinValue;
                    }
                    Program.Log("auto-recalibracao zona " + zona.Id + ": OK, escala atualizada");
                }
                else
                {
                    // A failure counts toward the three-failure limit and calls Zerar; the zone
                    // stays stale, so a call 3 s later retries.
                    vigia.Fails++;
                    vigia.Zerar();
                    Program.Log("auto-recalibracao zona " + zona.Id + ": falhou (" + vigia.Fails + "/3)");
                }
                Redraw();
                return;
            }
        }
    }

    /// <summary>Guia de primeiro uso: sem zonas e fora do modo interativo.</summary>
    private void DrawGuiaInicial(Graphics g)
    {
        if (zones.Count > 0) return;
        if (interactive) return;
        try
        {
            Rectangle trabalho = Screen.PrimaryScreen.WorkingArea;
            // The primary working area is moved into form coordinates by subtracting the
            // virtual-screen origin, then inset by 26 px; below 240x140 nothing is drawn.
            var area = new Rectangle(trabalho.Left - vsBounds.Left, trabalho.Top - vsBounds.Top, trabalho.Width, trabalho.Height);
            area.Inflate(-26, -26);
            if (area.Width < 240 || area.Height < 140) return;

            using (var tracejado = new Pen(Color.FromArgb(210, Program.AccentInteractive), 2f))
            {
                tracejado.DashStyle = DashStyle.Custom;
                tracejado.DashPattern = new float[] { 9f, 6f };
                g.DrawRectangle(tracejado, area);
            }

            string titulo = I18n.T("guia.titulo");
            string dica = I18n.T("guia.dica");
            using (var fonteTitulo = new Font("Consolas", 20f, FontStyle.Bold))
            using (var fonteDica = new Font("Consolas", 12f, FontStyle.Regular))
            {
                SizeF medTitulo = g.MeasureString(titulo, fonteTitulo);
                SizeF medDica = g.MeasureString(dica, fonteDica);
                // The box fits the wider of title and hint plus 56 px and both heights plus 40 px,
                // centred in the area; each string is centred horizontally inside it.
                int w = (int)Math.Max(medTitulo.Width, medDica.Width) + 56;
                int h = (int)(medTitulo.Height + medDica.Height) + 40;
                int x = area.Left + (area.Width - w) / 2;
                int y = area.Top + (area.Height - h) / 2;
                using (var fundo = new SolidBrush(Color.FromArgb(232, 12, 14, 20)))
                {
                    g.FillRectangle(fundo, x, y, w, h);
                }
                using (var borda = new Pen(Color.FromArgb(255, Program.AccentInteractive), 2f))
                {
                    g.DrawRectangle(borda, x, y, w, h);
                }
                using (var pincelTitulo = new SolidBrush(Color.FromArgb(255, 236, 240, 248)))
                using (var pincelDica = new SolidBrush(Color.FromArgb(255, 150, 170, 200)))
                {
                    g.DrawString(titulo, fonteTitulo, pincelTitulo, x + (w - medTitulo.Width) / 2f, y + 14);
                    g.DrawString(dica, fonteDica, pincelDica, x + (w - medDica.Width) / 2f, y + 18 + medTitulo.Height);
                }
            }
        }
        catch (Exception ex)
        {
            // A drawing failure is logged and the rest of the paint goes on.
            Program.Log("guia inicial falhou: " + ex.Message);
        }
    }

    private void DrawAnuncioBanner(Graphics g)
    {
        string anuncio = JsonIn.AnuncioTexto();
        if (anuncio.Length == 0) return;
        // The banner goes on the active zone, else the first zone; with no zones the empty
        // rectangle has width 0 and nothing is drawn.
        Rectangle area = activeZone >= 0 ? ZoneRect(activeZone) : zones.Count > 0 ? zones[0].Rect : Rectangle.Empty;
        if (area.Width < 200) return;
        // Longer texts keep 109 characters plus an ellipsis, 110 in all.
        if (anuncio.Length > 110) anuncio = anuncio.Substring(0, 109) + "…";

        string texto = "⚡ " + anuncio;
        using (var fonte = new Font("Consolas", 12f, FontStyle.Bold))
        {
            SizeF medida = g.MeasureString(texto, fonte);
            int w = (int)medida.Width + 26;
            int h = (int)medida.Height + 12;
            // The box is capped at the zone width minus 20 px, centred, and sits 14 px above the
            // zone bottom.
            if (w > area.Width - 20) w = area.Width - 20;
            int x = area.Left + (area.Width - w) / 2;
            int y = area.Bottom - h - 14;
            using (var fundo = new SolidBrush(Color.FromArgb(235, 12, 14, 20)))
            {
                g.FillRectangle(fundo, x, y, w, h);
            }
            using (var borda = new Pen(Color.FromArgb(255, 220, 190, 40), 2f))
            {
                g.DrawRectangle(borda, x, y, w, h);
            }
            using (var pincel = new SolidBrush(Color.FromArgb(255, 240, 220, 60)))
            {
                g.DrawString(texto, fonte, pincel, x + 10, y + 5);
            }
        }
    }

    /// <summary>
    /// Maps license result kinds to short lowercase tags; kinds without a case, such as PayGate or
    /// Hibernated, give "desconhecido".
    /// </summary>
    private static string TagFeed(FeedKind k)
    {
        switch (k)
        {
            case FeedKind.Ok: return "ok";
            case FeedKind.TrialNovo: return "trial_novo";
            case FeedKind.TrialUsado: return "trial_usado";
            case FeedKind.LimiteAparelhos: return "limite";
            case FeedKind.Expirado: return "expirado";
            case FeedKind.Revogado: return "revogado";
            case FeedKind.PlanoIncompativel: return "plano";
            case FeedKind.EmailAusente: return "email";
            case FeedKind.SemLicenca: return "semlicenca";
            case FeedKind.EmUso: return "emuso";
            case FeedKind.TrialDominioBloqueado: return "dominio";
            case FeedKind.TrialLimiteTemporal: return "limite_trial";
            case FeedKind.ErroRede: return "erro";
            default: return "desconhecido";
        }
    }

    /// <summary>Aviso vermelho no topo da zona quando a licenca nao esta liberada.</summary>
    private void DrawAvisoLicenca(Graphics g)
    {
        // Nothing is drawn while the license state is unknown or authorized, or while the overlay
        // is capturing or reading.
        if (feedAuth == null) return;
        if (feedAuth.Authorized) return;
        if (hideForCapture || ocrWorking) return;

        string aviso;
        // Several kinds share the no-license text; any kind not listed, including Ok, draws
        // nothing.
        switch (feedAuth.Kind)
        {
            case FeedKind.Expirado:
                aviso = I18n.T("aviso.expirado");
                break;
            case FeedKind.TrialUsado:
                aviso = I18n.T("aviso.trial_usado");
                break;
            case FeedKind.SemLicenca:
            case FeedKind.PayGate:
            case FeedKind.Reactivation:
            case FeedKind.Hibernated:
            case FeedKind.WrongActivation:
                aviso = I18n.T("aviso.sem_licenca");
                break;
            case FeedKind.LimiteAparelhos:
                aviso = I18n.T("aviso.limite");
                break;
            case FeedKind.Revogado:
                aviso = I18n.T("aviso.bloqueada");
                break;
            case FeedKind.PlanoIncompativel:
                aviso = I18n.T("aviso.plano");
                break;
            case FeedKind.EmUso:
                aviso = I18n.T("aviso.em_uso");
                break;
            case FeedKind.TrialDominioBloqueado:
                aviso = I18n.T("aviso.dominio_bloqueado");
                break;
            case FeedKind.TrialLimiteTemporal:
                aviso = I18n.T("aviso.limite_trial");
                break;
            default:
                return;
        }
        aviso = aviso + "   [" + Hk(21) + " -> " + I18n.T("aviso.atalho") + "]";

        // Same placement as the notice banner: active zone, else first zone, else nothing when
        // narrower than 200 px.
        Rectangle area = activeZone >= 0 ? ZoneRect(activeZone) : zones.Count > 0 ? zones[0].Rect : Rectangle.Empty;
        if (area.Width < 200) return;

        using (var fonte = new Font("Consolas", 12f, FontStyle.Bold))
        {
            SizeF medida = g.MeasureString(aviso, fonte, area.Width - 46);   // zona estreita: quebra a linha dentro da caixa
            // The box is the wrapped text plus 26 by 12 px, capped at the zone width minus 20, and
            // sits 14 px below the zone top; the text goes into a rectangle 20 px narrower than
            // the box so it wraps inside it.
            int w = (int)medida.Width + 26;
            int h = (int)medida.Height + 12;
            if (w > area.Width - 20) w = area.Width - 20;
            int x = area.Left + (area.Width - w) / 2;
            int y = area.Top + 14;
            using (var fundo = new SolidBrush(Color.FromArgb(238, 40, 8, 10)))
            {
                g.FillRectangle(fundo, x, y, w, h);
            }
            using (var borda = new Pen(Color.FromArgb(255, 255, 90, 90), 2f))
            {
                g.DrawRectangle(borda, x, y, w, h);
            }
            using (var pincel = new SolidBrush(Color.FromArgb(255, 255, 210, 210)))
            {
                g.DrawString(aviso, fonte, pincel, new RectangleF(x + 10, y + 5, w - 20, h));
            }
        }
    }
}
