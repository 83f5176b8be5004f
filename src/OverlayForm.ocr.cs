/*
 * Calibrates a zone's price scale by reading the chart's price axis with OCR, then decides which
 * instrument and which coordinate (spot or futures) the zone shows. It also removes one zone or
 * all zones, resets interaction modes, describes the current mode for the HUD and writes a
 * diagnostics file. AutoCalibrateByOcrCore runs in a fixed order: fit the axis, read the title,
 * choose the instrument, check the reading against that instrument's reference price, write
 * calibs, choose the coordinate, restore the manual offset and save. The per-zone dictionaries
 * calibs, offsetPx, vigias, anchorPx and panoAnchorPx are keyed by zone id, so the removal methods
 * clear all of them together before calling SaveCalib and redrawing.
 */
using System.Drawing.Drawing2D;
using Graphics = System.Drawing.Graphics;
using Color = System.Drawing.Color;
using ToolTip = System.Windows.Forms.ToolTip;

namespace GammaOverlayNative
{
    public partial class OverlayForm : Form
    {
        // Calibra a escala de preco da zona lendo o eixo da plataforma por OCR e
        // identifica o ativo pelo titulo (ou, sem titulo, pelo preco lido).
        private bool AutoCalibrateByOcrCore(Zone z, bool silent)
        {
            // A fit counts as good when it succeeded with at least four inliers and a largest
            // residual under 4 px. The same test stops each strip loop early and decides whether
            // the inverted-colour pass runs.
            bool Bom(FitResult fit)
            {
                return fit != null && fit.Ok && fit.Inliers >= 4 && fit.MaxResidualPx < 4.0;
            }

            Rectangle zona = z.Rect;
            Rectangle janela = JanelaSobZona(zona);
            // The strips are cut from the part of the zone covered by the window beneath it. If no
            // window was found, the whole zone is used, and so is any overlap narrower or shorter
            // than 120 px.
            Rectangle recorte = janela.IsEmpty ? zona : Rectangle.Intersect(zona, janela);
            if (recorte.Width < 120 || recorte.Height < 120)
                recorte = zona;
            Program.Log("ocr: zona " + z.Id.ToString() + " | janela=" +
                        (janela.IsEmpty ? "nao identificada" : janela.ToString()) + " | recorte=" + recorte.ToString());

            // The narrow strip is 22% of the crop width clamped to 70..140 px, and the wide strip
            // is 25% clamped to 160..360 px. For example, a 500 px crop gives 110 and 160 (125
            // raised to the minimum), and a 1000 px crop gives 140 and 250.
            int estreita = Math.Max(70, Math.Min(140, (int)(recorte.Width * 0.22)));
            int larga = Math.Max(160, Math.Min(360, (int)(recorte.Width * 0.25)));
            // The strips are tried in this order: right narrow, left narrow, right wide. The wide
            // strip skips OCR text whose left edge lies in the first 62% of its width, so it keeps
            // only labels near its right edge.
            var faixas = new List<(string Nome, Rectangle Faixa, double MinFrac)>
            {
                ("dir-estreita", new Rectangle(recorte.Right - estreita, recorte.Top, estreita, recorte.Height), 0.0),
                ("esq-estreita", new Rectangle(recorte.Left, recorte.Top, estreita, recorte.Height), 0.0),
                ("dir-larga", new Rectangle(recorte.Right - larga, recorte.Top, larga, recorte.Height), 0.62),
            };

            FitResult bestFit = null;
            string bestName = "";
            int bestPrices = 0;

            // Captures one strip, runs OCR on it, turns each parsable line into a (price, screen
            // y) pair and fits them. It updates bestFit, bestName and bestPrices in the enclosing
            // method. It returns null when the capture or OCR fails, and otherwise returns the fit
            // even when the fit is not Ok.
            FitResult TentarFaixa(string nome, Rectangle strip, double minFrac, bool inverter)
            {
                string sufixo = inverter ? "-inv" : "";
                // Each strip and colour mode gets its own debug image name, so one attempt does
                // not overwrite another attempt's image.
                Bitmap bmp = CaptureRect(strip, "ocr-debug-" + nome + sufixo + ".png");
                if (bmp == null)
                    return null;
                OcrData ocr;
                // The bitmap is disposed as soon as recognition returns, because only the OCR
                // result is used after that.
                using (bmp)
                {
                    ocr = OcrAxis.Recognize(bmp, Program.BaseDir, inverter);
                }
                if (!ocr.Ok)
                {
                    Program.Log("ocr[" + nome + sufixo + "]: " + ocr.Error);
                    return null;
                }
                var precos = new List<double>();
                var ys = new List<double>();
                foreach (OcrLine linha in ocr.Lines)
                {
                    // a imagem do OCR vem ampliada 3x
                    if (linha.X / 3.0 < strip.Width * minFrac)
                        continue;
                    // Lines that do not parse as a price are skipped silently. Only parsed prices
                    // take part in the fit.
                    double? preco = OcrAxis.ParsePrice(linha.Text);
                    if (preco.HasValue)
                    {
                        precos.Add(preco.Value);
                        // The centre of the text box is divided by 3 to undo the magnification and
                        // shifted by strip.Top to get a screen y. For example, Y=300 and H=30 on a
                        // strip at Top=200 give 315/3+200 = 305.
                        ys.Add((linha.Y + linha.H / 2.0) / 3.0 + strip.Top);
                    }
                }
                FitResult fit = OcrAxis.Fit(precos, ys);
                Program.Log(string.Format(Inv,
                    "ocr[{0}{1}]: faixa={2} textos={3} precos={4} inliers={5} a={6:0.00000} erroMax={7:0.0}px",
                    nome, sufixo, strip, ocr.Lines.Count, precos.Count, fit.Inliers, fit.A, fit.MaxResidualPx));
                // Across all strips and both colour modes, the fit with the most inliers wins,
                // except that a good fit (which ends the search) always wins. A later, worse
                // attempt never replaces an earlier one, and ties keep the first.
                if (fit.Ok && (bestFit == null || fit.Inliers > bestFit.Inliers || Bom(fit)))
                {
                    bestFit = fit;
                    bestName = nome + sufixo;
                    bestPrices = precos.Count;
                }
                return fit;
            }

            // First pass, in the original colours. It stops at the first strip whose fit is good.
            foreach (var f in faixas)
            {
                if (Bom(TentarFaixa(f.Nome, f.Faixa, f.MinFrac, false)))
                    break;
            }
            // The inverted-colour pass runs only if no good fit was found. An inverted attempt can
            // still replace bestFit if it has more inliers.
            if (!Bom(bestFit))
            {
                Program.Log("ocr: nenhuma faixa boa nas cores originais; tentando com cores invertidas");
                foreach (var f in faixas)
                {
                    if (Bom(TentarFaixa(f.Nome, f.Faixa, f.MinFrac, true)))
                        break;
                }
            }
            // A missing fit, or a slope near zero, gives no usable scale. The method returns
            // before any state is changed.
            if (bestFit == null || Math.Abs(bestFit.A) < 1e-9)
            {
                if (!silent)
                {
                    MessageBox.Show(
                        I18n.T("m.ocr_falhou").Replace("{arq}", Path.Combine(Program.BaseDir, "ocr-debug.png")).Replace("{hk}", Hk(6)),
                        I18n.T("t.calibrar_ocr"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return false;
            }

            // The fit is evaluated at the zone's top and bottom edges. This pair of prices is what
            // calibs stores later.
            double precoTopo = bestFit.PriceAtY(zona.Top);
            double precoBase = bestFit.PriceAtY(zona.Bottom);
            // The old offset and coordinate are saved before the offset is removed. Later the
            // offset is restored if the reading is discarded, or if the coordinate turns out
            // unchanged.
            bool tinhaOffset = offsetPx.TryGetValue(z.Id, out double offsetAntigo);
            string coordAntiga = CoordinateFor(z.Id);
            offsetPx.Remove(z.Id);
            V(z.Id).Reiniciar();

            // titulo da janela: faixa no topo da zona
            string titulo = "";
            // The title strip is one sixth of the zone height, clamped to 48..140 px. A 600 px
            // zone gives 100 px and a 1200 px zone gives 140 px.
            int alturaTitulo = Math.Min(140, Math.Max(48, zona.Height / 6));
            var faixaTitulo = new Rectangle(zona.Left, zona.Top, zona.Width, alturaTitulo);
            using (Bitmap bmpTitulo = CaptureRect(faixaTitulo, "ocr-debug-titulo.png"))
            {
                if (bmpTitulo != null)
                {
                    // Unlike the axis strips, the title is recognised only once, with no inverted
                    // retry.
                    OcrData ocrTitulo = OcrAxis.Recognize(bmpTitulo, Program.BaseDir);
                    if (ocrTitulo.Ok)
                    {
                        var textos = new List<string>();
                        foreach (OcrLine linha in ocrTitulo.Lines)
                            textos.Add(linha.Text);
                        // Every OCR line of the title is joined with " | ". The instrument match,
                        // the coordinate hint, the symbol extraction and the logs all use this one
                        // string.
                        titulo = string.Join(" | ", textos.ToArray());
                    }
                }
            }

            string ativoTitulo = InstrumentMatcher.Match(titulo);
            double melhorDist = double.MaxValue;
            string origemAtivo;
            if (titulo.Length > 0)
                Program.Log("ocr: titulo (bruto) = '" + titulo + "'" + (ativoTitulo == null ? " -> nenhum ativo reconhecido" : " -> " + ativoTitulo));
            // A title match sets the instrument and clears the uncertain flag.
            if (ativoTitulo != null)
            {
                z.Instrument = ativoTitulo;
                z.AtivoIncerto = false;
                origemAtivo = "titulo";
                Program.Log("ocr: titulo lido = '" + titulo + "' -> ativo " + ativoTitulo);
            }
            else
            {
                // Without a title match, the instrument whose spot or basis spot is nearest to the
                // midpoint of the read range is chosen. Entries with an error text or a
                // non-positive spot are skipped, and the current instrument is kept if nothing
                // qualifies.
                double meio = (precoTopo + precoBase) / 2.0;
                string candidato = z.Instrument;
                double segundaDist = double.MaxValue;
                foreach (KeyValuePair<string, Inst> par in instruments)
                {
                    if (par.Value.Error.Length > 0 || par.Value.Spot <= 0)
                        continue;
                    double dist = Math.Abs(par.Value.Spot - meio);
                    if (par.Value.HasBasis && par.Value.BasisSpot > 0)
                    {
                        double distBase = Math.Abs(par.Value.BasisSpot - meio);
                        if (distBase < dist)
                            dist = distBase;
                    }
                    // The nearest and second-nearest distances are both tracked, so the next step
                    // can tell whether the nearest one stands out.
                    if (dist < melhorDist)
                    {
                        segundaDist = melhorDist;
                        melhorDist = dist;
                        candidato = par.Key;
                    }
                    else if (dist < segundaDist)
                    {
                        segundaDist = dist;
                    }
                }
                // A candidate is accepted only within 5% of the midpoint; a midpoint of 5000
                // allows a distance under 250. Even then the zone stays marked uncertain, because
                // the choice came from price and not from the title.
                if (melhorDist < Math.Abs(meio) * 0.05)
                {
                    z.Instrument = candidato;
                    z.AtivoIncerto = true;
                    // The choice is unambiguous when the second distance is more than twice the
                    // best. Best 10 with second 25 passes; best 10 with second 15 does not.
                    bool inequivoco = segundaDist > melhorDist * 2.0;
                    string simbolo = SimboloDoTitulo(titulo);
                    if (inequivoco && aprenderAliases && simbolo != null)
                    {
                        // Readings are counted per instrument and uppercased symbol pair in
                        // aliasCandidates. Only unambiguous readings with a symbol found in the
                        // title are counted.
                        string chave = candidato + "|" + simbolo.ToUpperInvariant();
                        aliasCandidatos.TryGetValue(chave, out int leituras);
                        leituras++;
                        aliasCandidatos[chave] = leituras;
                        // The alias is added and stored only from the second counted reading on,
                        // and only if the symbol does not already match an instrument. Otherwise
                        // the current count is only logged.
                        if (InstrumentMatcher.Match(simbolo) == null && leituras >= 2)
                        {
                            InstrumentMatcher.AddAlias(candidato, simbolo);
                            GravarAlias(candidato, simbolo);
                            Program.Log("alias APRENDIDO: \"" + simbolo + "\" -> " + candidato + " (por preco, " +
                                        Math.Round(melhorDist).ToString() + " de " + Math.Round(meio).ToString() +
                                        ", 2a leitura). Da proxima vez o titulo casa sozinho.");
                        }
                        else
                        {
                            Program.Log("alias candidato: \"" + simbolo + "\" -> " + candidato + " (" + leituras.ToString() + "/2 leituras)");
                        }
                    }
                }
                else
                {
                    // No instrument is within 5%. The current instrument is kept but flagged
                    // uncertain, and the log shows the aliases.json shape to teach the symbol.
                    z.AtivoIncerto = true;
                    Program.Log("ocr: titulo '" + titulo + "' nao casou com nenhum ativo e o preco da tela nao esta a menos de 5% de nenhum; mantendo " + z.Instrument + " (marcado como incerto)");
                    Program.Log("ocr: para ensinar esse simbolo, crie aliases.json com:");
                    Program.Log("     { \"" + z.Instrument + "\": [\"" + (titulo.Length > 0 ? titulo : "SIMBOLO") + "\"] }");
                }
                // Both branches without a title match record the price as the source of the
                // instrument.
                origemAtivo = "preco";
                if (titulo.Length > 0)
                    Program.Log("ocr: titulo '" + titulo + "' nao identificado; usando preco");
            }

            // leitura muito longe da referencia do ativo: escala de outro ativo na tela
            Inst dadosZona = ZoneData(z.Id);
            // This checks the reading against the zone's reference spot. A midpoint more than 50%
            // away from it suggests the axis belongs to another instrument; for example, spot 5000
            // and midpoint 20000 give desvio 3.0.
            if (dadosZona != null && dadosZona.Spot > 0)
            {
                double meioLeitura = (precoTopo + precoBase) / 2.0;
                double desvio = Math.Abs(meioLeitura - dadosZona.Spot) / dadosZona.Spot;
                if (desvio > 0.5)
                {
                    string outro = null;
                    double distOutro = double.MaxValue;
                    double segundaOutro = double.MaxValue;
                    foreach (KeyValuePair<string, Inst> par in instruments)
                    {
                        // The search for another instrument skips the current one. It uses the
                        // same nearest and second-nearest rule as the earlier title-less choice.
                        if (par.Value.Error.Length > 0 || par.Value.Spot <= 0 || par.Key == z.Instrument)
                            continue;
                        double dist = Math.Abs(par.Value.Spot - meioLeitura);
                        if (par.Value.HasBasis && par.Value.BasisSpot > 0)
                            dist = Math.Min(dist, Math.Abs(par.Value.BasisSpot - meioLeitura));
                        if (dist < distOutro)
                        {
                            segundaOutro = distOutro;
                            distOutro = dist;
                            outro = par.Key;
                        }
                        else if (dist < segundaOutro)
                        {
                            segundaOutro = dist;
                        }
                    }
                    // If there is no clear other instrument, the reading is discarded before
                    // calibs is written. The previous calibration and its offset survive, although
                    // V(z.Id).Reiniciar() above has already happened.
                    if (outro != null && distOutro < Math.Abs(meioLeitura) * 0.05 && segundaOutro > distOutro * 2.0)
                    {
                        Program.Log(string.Format(Inv,
                            "ocr: ATIVO DA ZONA CORRIGIDO {0} -> {1} | leitura {2:0.0} a {3:0.0} | ref {4:0.0}",
                            z.Instrument, outro, precoBase, precoTopo, instruments[outro].Spot));
                        // The zone switches to the other instrument with certainty. Calibration
                        // then continues using this same reading.
                        z.Instrument = outro;
                        z.AtivoIncerto = false;
                        Redraw();
                    }
                    else
                    {
                        Program.Log(string.Format(Inv,
                            "ocr: leitura DESCARTADA zona={0} - intervalo {1:0.0} a {2:0.0} esta {3:0}% fora da referencia do ativo ({4:0.0}); calibracao anterior mantida",
                            z.Id, precoBase, precoTopo, desvio * 100.0, dadosZona.Spot));
                        if (!silent)
                        {
                            MessageBox.Show(
                                I18n.T("m.escala_outro_ativo").Replace("{nl}", "\r\n").Replace("{x}", z.Instrument)
                                    .Replace("{hk3}", Hk(3)).Replace("{hkO}", Hk(13)),
                                I18n.T("t.calibrar_ocr"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        // calibs has not been touched at this point. Putting the saved offset back
                        // leaves the previous calibration as it was.
                        if (tinhaOffset) offsetPx[z.Id] = offsetAntigo;
                        return false;
                    }
                }
            }

            // calibs stores [topY, topPrice, bottomY, bottomPrice]. GerarDiagnostico derives px/pt
            // from this layout.
            calibs[z.Id] = new double[] { zona.Top, precoTopo, zona.Bottom, precoBase };
            // The zone data is read again here because z.Instrument may have been changed above.
            Inst dados = ZoneData(z.Id);
            string motivoCoord = "";
            string coord = null;

            // o cartao de preco lido no eixo nao pode ser um rotulo desenhado pelo proprio overlay
            if (bestFit.TemTag)
            {
                // The tolerance is 10 px converted to price points through the slope, clamped to
                // 1..25. A slope of 2 px/pt gives 5 points, and 0.2 gives 50, which is cut to 25.
                double tolerancia = 10.0;
                if (Math.Abs(bestFit.A) > 1e-6)
                    tolerancia = Math.Min(25.0, Math.Max(1.0, 10.0 / Math.Abs(bestFit.A)));
                List<double> rotulos = null;
                // The overlay's drawn labels are copied under trancaLabels, so the comparison
                // below runs on a snapshot and not on the shared list.
                lock (trancaLabels)
                {
                    if (rotulosDesenhados.TryGetValue(z.Id, out List<double> lista) && lista.Count > 0)
                        rotulos = new List<double>(lista);
                }
                if (rotulos != null)
                {
                    foreach (double rotulo in rotulos)
                    {
                        // The negated test also treats a NaN distance as a match. A matching tag
                        // is one of the overlay's own labels, so TemTag is cleared and the tag
                        // plays no part in choosing the coordinate.
                        if (!(Math.Abs(rotulo - bestFit.TagPrice) > tolerancia))
                        {
                            Program.Log(string.Format(Inv,
                                "ocr: cartao {0:0.00} recusado - e rotulo do proprio overlay ({1:0.00}, tol {2:0.0} pts)",
                                bestFit.TagPrice, rotulo, tolerancia));
                            bestFit.TemTag = false;
                            break;
                        }
                    }
                }
            }

            // The axis tag is compared with the futures spot and with the basis spot. It must come
            // within 0.2% of spot to count; spot 5000 gives a limit of 10.
            if (bestFit.TemTag && dados != null && dados.Spot > 0)
            {
                double distFuturo = Math.Abs(bestFit.TagPrice - dados.Spot);
                double distVista = dados.HasBasis && dados.BasisSpot > 0 ? Math.Abs(bestFit.TagPrice - dados.BasisSpot) : double.MaxValue;
                Program.Log(string.Format(Inv,
                    "ocr: cartao do eixo={0:0.00} | futuro={1:0.00} (dist {2:0.0}) | vista={3} (dist {4:0.0})",
                    bestFit.TagPrice, dados.Spot, distFuturo,
                    dados.HasBasis ? dados.BasisSpot.ToString("0.00", Inv) : "n/d", distVista));
                double limite = dados.Spot * 0.002;
                // Written negated so that a NaN distance also falls into the ignored branch.
                if (!(Math.Min(distFuturo, distVista) <= limite))
                {
                    Program.Log(string.Format(Inv,
                        "ocr: cartao do eixo={0:0.00} nao casa com nenhuma referencia (min dist {1:0.0} > {2:0.0}) - ignorado, decide pelo titulo/default",
                        bestFit.TagPrice, Math.Min(distFuturo, distVista), limite));
                }
                else if (distVista < double.MaxValue && distVista > distFuturo * 2.0)
                {
                    coord = "futures";
                    motivoCoord = "cartao do preco";
                }
                else if (distVista < double.MaxValue && distFuturo > distVista * 2.0)
                {
                    coord = "spot";
                    motivoCoord = "cartao do preco";
                }
            }
            // Coordinate fallbacks, in order: axis tag, then title hint, then the zone's current
            // value, then the global spot preference, then futures.
            if (coord == null)
            {
                string dica = InstrumentMatcher.CoordinateHint(titulo);
                if (dica != null)
                {
                    coord = dica;
                    motivoCoord = "titulo ('" + titulo + "')";
                }
            }
            if (coord == null)
            {
                // The current value is trimmed and lowercased. Only "spot" or "futures" is kept;
                // anything else moves on to the global setting.
                string atual = z.Coordinate != null ? z.Coordinate.Trim().ToLowerInvariant() : "";
                if (atual == "spot" || atual == "futures")
                {
                    coord = atual;
                    motivoCoord = "mantido (sem pista na tela)";
                }
                else if (coordinateMode == "spot")
                {
                    coord = "spot";
                    motivoCoord = "preferencia global (sem pista na tela)";
                }
                else
                {
                    coord = "futures";
                    motivoCoord = "padrao (JSON como vem, igual ao NT)";
                }
            }
            // A fixed coordinate that is not empty keeps the manual choice. The detected value and
            // its reason are only logged.
            if (z.CoordFixo && z.Coordinate.Length > 0)
            {
                Program.Log("ocr: zona " + z.Id.ToString() + " coordenada MANTIDA em " + z.Coordinate +
                            " (escolha manual; OCR detectou " + coord + " por " + motivoCoord + ")");
            }
            else
            {
                z.Coordinate = coord;
                Program.Log("ocr: zona " + z.Id.ToString() + " coordenada = " + z.Coordinate + " por " + motivoCoord);
            }

            // The old offset, removed at the start, comes back only if it was nonzero and
            // CoordinateFor gives the same coordinate as before. Otherwise it stays dropped.
            if (tinhaOffset && Math.Abs(offsetAntigo) > 0.001)
            {
                if (coordAntiga == CoordinateFor(z.Id))
                {
                    offsetPx[z.Id] = offsetAntigo;
                    Program.Log(string.Format(Inv,
                        "ocr: zona {0} manteve o alinhamento manual ({1:0.0} px, coordenada {2})",
                        z.Id, offsetAntigo, CoordinateFor(z.Id)));
                }
                else
                {
                    Program.Log("ocr: zona " + z.Id.ToString() + " alinhamento manual descartado (coordenada mudou de " +
                                coordAntiga + " para " + CoordinateFor(z.Id) + ")");
                }
            }
            // This is a log warning only. Calibration still succeeds.
            if (CoordinateFor(z.Id) == "spot" && (dados == null || !dados.HasBasis || dados.BasisSpot <= 0))
            {
                Program.Log("ocr: AVISO zona " + z.Id.ToString() + " em spot, mas o JSON nao trouxe basis_info - sem base para subtrair, niveis ficam em futuros");
            }

            // The new calibration, coordinate and offset are saved before the final log and
            // redraw.
            SaveCalib();
            Program.Log(string.Format(Inv,
                "ocr OK zona={0} faixa={1}: {2}/{3} rotulos, a={4:0.00000} px/pt, erro max={5:0.0}px, topo={6:0.00}, base={7:0.00}, ativo={8} (por {9})",
                z.Id, bestName, bestFit.Inliers, bestPrices, bestFit.A, bestFit.MaxResidualPx,
                precoTopo, precoBase, z.Instrument, origemAtivo));
            Redraw();
            return true;
        }

        /// <summary>
        /// The message shown differs for "no zones at all" and "no active zone". After
        /// confirmation, the zone and every per-zone entry keyed by its id are removed and saved,
        /// and the zone lists are refreshed.
        /// </summary>
        private void RemoveActiveZone()
        {
            Zone zona = ActiveZone();
            if (zona == null)
            {
                if (zones.Count == 0)
                {
                    MessageBox.Show(I18n.T("m.sem_zona_remover").Replace("{hk}", Hk(11)), I18n.T("t.zonas"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                MessageBox.Show(I18n.T("m.sem_zona_ativa"), I18n.T("t.zonas"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(
                    I18n.T("m.remover_zona_confirma").Replace("{id}", zona.Id.ToString()).Replace("{ativo}", zona.Instrument),
                    I18n.T("t.remover_zona"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            int id = zona.Id;
            zones.Remove(zona);
            calibs.Remove(id);
            vigias.Remove(id);
            offsetPx.Remove(id);
            anchorPx.Remove(id);
            panoAnchorPx.Remove(id);
            // The first remaining zone becomes active, whatever its position relative to the
            // removed one. With none left, the value is -1.
            activeZone = zones.Count > 0 ? zones[0].Id : -1;
            SaveCalib();
            Program.Log("zona " + id.ToString() + " removida; restam " + zones.Count.ToString() + "; ativa=" + activeZone.ToString());
            AtualizarListasDeZonas();
            Redraw();
        }

        /// <summary>
        /// Does the same cleanup as single-zone removal, but for every zone, after one confirmation
        /// that shows the count. activeZone becomes -1.
        /// </summary>
        private void ClearAllZones()
        {
            if (zones.Count == 0)
            {
                MessageBox.Show(I18n.T("m.sem_zonas_limpar"), I18n.T("t.zonas"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(I18n.T("m.limpar_zonas_confirma").Replace("{n}", zones.Count.ToString()),
                    I18n.T("t.limpar_zonas"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            zones.Clear();
            calibs.Clear();
            vigias.Clear();
            offsetPx.Clear();
            anchorPx.Clear();
            panoAnchorPx.Clear();
            activeZone = -1;
            SaveCalib();
            Program.Log("todas as zonas apagadas; nenhuma zona (guia de primeira execucao na tela)");
            AtualizarListasDeZonas();
            Redraw();
        }

        // volta ao modo normal: sai de calibracao, alinhamento, ancora, arraste e OCR,
        // e devolve o clique atraves do overlay
        private void ResetModes()
        {
            // Captured before the flags are cleared, so the log can tell whether any mode was
            // actually left.
            bool estavaEmModo = calibMode || alignMode || anchorMode || zoneDragMode || ocrWorking || hideForCapture || interactive;
            calibMode = false;
            calibStep = 0;
            calibClick1 = null;
            calibPrice1 = 0.0;
            alignMode = false;
            anchorMode = false;
            anchorStep = 0;
            zoneDragMode = false;
            zoneDragging = false;
            ocrWorking = false;
            hideForCapture = false;
            interactive = false;
            // Each zone's vigia is restarted along with the mode flags.
            foreach (Vigia vigia in vigias.Values)
                vigia.Reiniciar();
            // The extended style is read, OR-ed with WS_EX_TRANSPARENT and written back, so the
            // other style bits stay as they were.
            long estilo = GetStyle(Handle).ToInt64();
            SetStyle(Handle, (IntPtr)(estilo | WS_EX_TRANSPARENT));
            Program.Log("reset de modos: " + (estavaEmModo ? "saiu de um modo ativo" : "ja estava normal") +
                        "; zonas=" + zones.Count.ToString() + " ativa=" + activeZone.ToString());
            Redraw();
        }

        /// <summary>
        /// When several flags are set, the first one checked wins; OCR comes before drag,
        /// calibration, align, anchor and interactive. A step value of 0 shows 1/2, and any other
        /// value shows 2/2.
        /// </summary>
        private string ModeDescription()
        {
            if (ocrWorking)
                return I18n.T("hud.mode_ocr");
            if (zoneDragMode)
                return I18n.T("hud.mode_drag");
            if (calibMode)
                return I18n.T("hud.mode_calib") + (calibStep == 0 ? "1/2" : "2/2");
            if (alignMode)
                return I18n.T("hud.mode_align");
            if (anchorMode)
                return I18n.T("hud.mode_anchor") + (anchorStep == 0 ? "1/2 GEX" : "2/2 PANORAMA");
            if (interactive)
                return I18n.T("hud.mode_interactive");
            return I18n.T("hud.mode_normal");
        }

        /// <summary>
        /// Gathers zone rows, configuration, the raw calibration file and status texts, then hands
        /// them to Diagnostics.Write. It returns the written path, or null after any exception,
        /// which is logged and shown to the user.
        /// </summary>
        private string GerarDiagnostico()
        {
            try
            {
                var linhasZonas = new List<object[]>();
                foreach (Zone zona in zones)
                {
                    bool calibrada = calibs.TryGetValue(zona.Id, out double[] cal);
                    double escala = 0.0;
                    // Scale in px per point from the stored pair, or 0 when the zone is
                    // uncalibrated or both prices are equal. For example, y 100 at 5050 and y 500
                    // at 4950 give 400/-100 = -4.
                    if (calibrada && Math.Abs(cal[3] - cal[1]) > 1e-9)
                        escala = (cal[2] - cal[0]) / (cal[3] - cal[1]);
                    linhasZonas.Add(new object[]
                    {
                        zona.Id, zona.Rect.ToString(), zona.Instrument, calibrada ? "sim" : "nao", escala.ToString("0.00000", Inv)
                    });
                }

                var cfg = new Dictionary<string, string>();
                cfg["instrument"] = Instruments[instrumentIdx];
                // File paths are recorded only in dev mode. Otherwise the source is noted as HTTP.
                if (Program.ModoDev)
                {
                    cfg["jsonPath"] = jsonPath;
                    cfg["jsonPathAlt"] = jsonPathAlt.Length > 0 ? jsonPathAlt : "(nao configurado)";
                    cfg["jsonPathUsado"] = jsonPathUsado.Length > 0 ? jsonPathUsado : "(ainda nao leu)";
                }
                else
                {
                    cfg["fonte"] = "HTTP (servidor) - sem arquivo local";
                }
                cfg["refreshSeconds"] = refreshSeconds.ToString(Inv);
                cfg["coordinate"] = coordinateMode;
                cfg["gexMinB"] = gexMinB.ToString(Inv);
                cfg["panoMinB"] = panoMinB.ToString(Inv);
                cfg["barScale"] = NomeEscala(barScaleModo);
                cfg["showBars"] = showBars.ToString();
                cfg["showPanorama"] = showPanorama.ToString();
                cfg["useFeed"] = useFeed.ToString();
                cfg["feedEmail"] = feedEmail;
                cfg["machineId"] = feedMachineId;
                cfg["hudMonitor"] = hudSel.ToString(Inv);
                cfg["zonaAtiva"] = activeZone.ToString(Inv);
                cfg["modo"] = ModeDescription();
                cfg["interactive"] = interactive.ToString();
                cfg["ocrWorking"] = ocrWorking.ToString();
                cfg["hideForCapture"] = hideForCapture.ToString();
                cfg["calibStep"] = calibStep.ToString(Inv);
                cfg["anchorStep"] = anchorStep.ToString(Inv);

                byte[] calibBytes = null;
                try
                {
                    string calibPath = Path.Combine(Program.BaseDir, CalibFile);
                    if (File.Exists(calibPath))
                        calibBytes = File.ReadAllBytes(calibPath);
                }
                catch
                {
                    // o diagnostico segue sem o arquivo de calibracao
                }

                var teclas = new List<string>();
                // Entries 1 to 14 that are not empty are listed as "index = value".
                for (int i = 1; i <= 14; i++)
                {
                    if (!string.IsNullOrEmpty(hk[i]))
                        teclas.Add(i.ToString() + " = " + hk[i]);
                }

                string feed = "desligado";
                if (useFeed)
                {
                    // The feed status is one of three texts: off, on but not checked yet, or the
                    // auth result with its message appended when there is one.
                    feed = feedAuth == null
                        ? "ligado, sem /check ainda"
                        : feedAuth.ToString() + (feedAuth.Message.Length > 0 ? " | " + feedAuth.Message : "");
                }
                string caminho = Program.ModoDev ? jsonPath : "(dados por HTTP - sem arquivo local)";
                string arquivo = Diagnostics.Write(Program.BaseDir, vsBounds, monitors, primaryIdx, calibBytes, linhasZonas,
                    cfg, dataSource, caminho, instruments, feed, teclas.ToArray());
                Program.Log("diagnostico gerado: " + arquivo);
                return arquivo;
            }
            catch (Exception ex)
            {
                Program.Log("diagnostico FALHOU: " + ex.ToString());
                MessageBox.Show(I18n.T("m.diag_erro") + ex.Message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Shows the saved path only on success. On failure, GerarDiagnostico has already logged
        /// the error and shown it.
        /// </summary>
        private void WriteDiagnostics()
        {
            string arquivo = GerarDiagnostico();
            if (arquivo != null)
                MessageBox.Show(I18n.T("m.diag_salvo") + arquivo, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
