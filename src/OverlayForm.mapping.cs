using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GammaOverlayNative;

public partial class OverlayForm : Form
{
    private bool MapYPx(int zoneId, double price, out double y)
    {
        var d  = ZoneData(zoneId);
        // The price is first shifted into the zone's screen reference. The per-zone pixel offset
        // is added only after MapY succeeds, so a zone without calibration yields false with no
        // offset applied.
        double precoTela = price - PriceShiftForMode(d, CoordinateFor(zoneId));
        if (!MapY(zoneId, precoTela, out y)) return false;
        if (offsetPx.TryGetValue(zoneId, out double off)) y += off;
        return true;
    }
    /// <summary>Mapeamento SEM passar pela conversao de coordenada: recebe um preco ja expresso
    /// no referencial da tela (spot ou futuro, como a janela esta configurada).</summary>
    private bool MapYPxCru(int zoneId, double precoTela, out double y)
    {
        if (!MapY(zoneId, precoTela, out y)) return false;
        if (offsetPx.TryGetValue(zoneId, out double off)) y += off;
        return true;
    }


    /// Mapeia o preco de um nivel GEX para a tela, convertendo do espaco de origem
    /// (spot ou futuro, que e a chave dos dados) para o espaco de vista da zona (configuracao).
    private bool MapYPxEspaco(int zoneId, double price, bool espacoVista, out double y)
    {
        var d = ZoneData(zoneId);
        string v = CoordinateFor(zoneId);
        double ef = BaseEfetiva(d);
        double pAlvo = price;
        // Each branch converts only when the source space differs from the zone's view. Spot to
        // spot and futures to futures pass the price through unchanged. Any other coordinate
        // string also leaves it unchanged.
        if (v == "spot") { if (!espacoVista) pAlvo = price - ef; }       // origem futuro -> tela spot
        else if (v == "futures") { if (espacoVista) pAlvo = price + ef; } // origem spot -> tela futuro
        return MapYPxCru(zoneId, pAlvo, out y);
    }
    /// Liga/desliga a calibracao por linhas fantasma de preco.
    private void ToggleAlign()
    {
        // Alignment needs an existing price scale calibration. Without any calibration the user
        // only gets a hint and the mode does not toggle.
        if (calibs.Count == 0)
        {
            MessageBox.Show(I18n.T("m.calibre_prefix") + Hk(6) + I18n.T("m.calib_escala_dica").Replace("{nl}", "\r\n"),
                I18n.T("t.alinhamento"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        alignMode = !alignMode;
        var exStyle = GetStyle(Handle).ToInt64();
        if (alignMode)
        {
            // Fica clicavel temporariamente enquanto calibra
            SetStyle(Handle, (nint)(exStyle & ~WS_EX_TRANSPARENT));
            interactive = true;
            Program.Log("alinhamento: ATIVO - clique na linha do preco atual (" + Hk(7) + " cancela)");
        }
        else
        {
            SetStyle(Handle, (nint)(exStyle | WS_EX_TRANSPARENT));
            interactive = false;
            Program.Log("alinhamento: encerrado");
        }
        Redraw();
    }

    /// <summary>
    /// Liga/desliga o modo ancoras. Em seguida: 1o clique (no GEX) grava a ancora de largura
    /// (distancia a BORDA DIREITA da zona); 2o clique (sobre o Panorama) grava a ancora de
    /// posicao dos volumes do Panorama.
    /// </summary>
    private void ToggleAnchor()
    {
        anchorMode = !anchorMode;
        // Every toggle restarts at step 0. Cancelling halfway and re-entering therefore asks for
        // the GEX anchor again.
        anchorStep = 0;
        var exStyle = GetStyle(Handle).ToInt64();
        if (anchorMode)
        {
            SetStyle(Handle, (nint)(exStyle & ~WS_EX_TRANSPARENT));
            interactive = true;
            Program.Log("ancora: ATIVA - 1o clique = GEX, 2o clique = Panorama (" + Hk(9) + " cancela)");
        }
        else
        {
            SetStyle(Handle, (nint)(exStyle | WS_EX_TRANSPARENT));
            interactive = false;
            Program.Log("ancora: encerrada");
        }
        Redraw();
    }

    /// <summary>
    /// Descobre em qual zona o clique caiu, usando as coordenadas REAIS do clique.
    /// </summary>
    private int ZoneIdAtClick(Point p) => ZoneIdAtClick(p, preferirMenor: false);

    /// <summary>
    /// Descobre em qual zona o clique caiu levando em conta a SOBREPOSICAO entre zonas.
    /// Da prioridade a ZONA ATIVA quando ela contem o ponto (salvo com
    /// <paramref name="preferirMenor"/>); senao escolhe, entre as que contem o ponto, a de
    /// MENOR area, e a torna a zona ativa.
    /// </summary>
    private int ZoneIdAtClick(Point p, bool preferirMenor) // preferirMenor==true -> ignora o ativo e pega a de menor area que contem (geometria pura); false -> zona ativa primeiro por conveniencia
    {
        var act = ActiveZone();
        // Sem o modo "preferir a de menor area", que prioriza a zona ativa: o clique dentro do
        // ativo o mantem ativo — comportamento esperado em duas zonas isoladas.
        if (!preferirMenor && act != null && act.Rect.Contains(p)) return act.Id;
        // Zonas candidatas (todas que contem o ponto), escolhemos a de menor area.
        Zone? melhor = null;
        foreach (var z in zones)
        {
            if (!z.Rect.Contains(p)) continue;
            if (melhor == null) { melhor = z; continue; }
            // The area is computed in long so that large rectangles cannot overflow int.
            long areaZ = (long)z.Rect.Width * z.Rect.Height;
            long areaM = (long)melhor.Rect.Width * melhor.Rect.Height;
            // The comparison is strict, so among equal-area zones the first one in the list keeps
            // priority.
            if (areaZ < areaM) melhor = z;
        }
        if (melhor != null)
        {
            if (melhor.Id != activeZone) { activeZone = melhor.Id; Program.Log("clique -> zona ativa = " + melhor.Id + " (" + melhor.Instrument + ", " + melhor.Rect.Width + "x" + melhor.Rect.Height + ")"); }
            return melhor.Id;
        }
        // Nothing contains the point. This falls back to the active zone even though the click is
        // outside it, or to -1 when there is no active zone.
        return act?.Id ?? -1;
    }

    private void HandleAnchorClick(Point p)
    {
        int zoneId = ZoneIdAtClick(p);
        if (zoneId < 0) { Program.Log("ancora: nenhuma zona ativa"); return; }
        var m = ZoneRect(zoneId);
        if (anchorStep == 0)
        {
            // The absolute X is stored, not a fraction. Moving or resizing the zone therefore does
            // not move the anchor.
            anchorPx[zoneId] = p.X;
            SaveCalib();
            Program.Log(string.Format(Inv, "ancora GEX zona={0}: x={1} | faltam {2}px para a borda direita",
                zoneId, p.X, m.Right - p.X));
            anchorStep = 1;
            Redraw();
        }
        else
        {
            panoAnchorPx[zoneId] = p.X;
            SaveCalib();
            Program.Log(string.Format(Inv, "ancora PANORAMA zona={0}: x={1} | {2}px da borda esquerda",
                zoneId, p.X, p.X - m.Left));
            // Concluido - sai do modo ancora automaticamente.
            anchorStep = 0;
            // Leaving after the second click mirrors the cancel path of ToggleAnchor. Unlike
            // ToggleAnchor, this path does not call Redraw.
            anchorMode = false;
            var exStyle = GetStyle(Handle).ToInt64();
            SetStyle(Handle, (nint)(exStyle | WS_EX_TRANSPARENT));
            interactive = false;
        }
    }

    /// <summary>
    /// Ancora do GEX para uma zona, em pixels absolutos: a medida clicada se existir,
    /// senao a fracao padrao da largura da zona.
    /// </summary>
    private double AnchorXFor(int zoneId)
    {
        if (anchorPx.TryGetValue(zoneId, out double px)) return px;
        var m = ZoneRect(zoneId);
        // Without a clicked anchor, the anchor scales with the zone. Example: Left 100, Width 800
        // and a fraction of 0.75 give x = 700.
        return m.Left + m.Width * barAnchorFrac;
    }

    /// <summary>Ancora do Panorama: a medida clicada se existir, senao a fracao padrao da largura da zona.</summary>
    private double PanoAnchorXFor(int zoneId)
    {
        if (panoAnchorPx.TryGetValue(zoneId, out double px)) return px;
        var m = ZoneRect(zoneId);
        return m.Left + m.Width * panoAnchorFrac;
    }

    /// <summary>Alinha a regua Y da zona clicada: o spot passa a cair onde o usuario clicou.</summary>
    private void HandleAlignClick(Point p)
    {
        int zoneId = ZoneIdAtClick(p);
        if (zoneId < 0) { Program.Log("alinhamento: nenhuma zona ativa"); return; }
        var d = ZoneData(zoneId);
        if (d == null || d.Spot <= 0)
        {
            MessageBox.Show(I18n.T("m.zona_prefix") + zoneId + I18n.T("m.zona_sem_dados_alt").Replace("{nl}", "\r\n").Replace("{hk}", Hk(4)),
                I18n.T("t.alinhamento"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var z = ZoneById(zoneId);
        string coord = CoordinateFor(zoneId);
        // Com a base disponivel, descobre a qual dos dois precos a linha clicada pertence e
        // ajusta a coordenada da zona antes de calcular a correcao.
        if (d.HasBasis && d.BasisSpot > 0 && PriceAtY(zoneId, p.Y, out double precoClique))
        {
            double dSpot = Math.Abs(precoClique - d.Spot);
            double dFut  = Math.Abs(precoClique - d.BasisSpot);
            string detectada = dFut < dSpot ? "spot" : "futures";
            Program.Log(string.Format(Inv,
                "alinhamento: preco clicado={0:0.00} | futuro={1:0.00} (dist {2:0.0}) | vista={3:0.00} (dist {4:0.0}) -> {5}",
                precoClique, d.Spot, dSpot, d.BasisSpot, dFut, detectada));
            if (detectada != coord)
            {
                if (z != null) z.Coordinate = detectada;
                Program.Log("alinhamento: coordenada da zona " + zoneId + " trocada de " + coord + " para " + detectada);
                coord = detectada;
            }
        }
        // Distancia, em pixels de tela, entre onde o SPOT esta na tela e onde o preco que
        // voce clicou ficou. Essa e a correcao.
        double yPreco = d.Spot - PriceShiftForMode(d, coord);
        if (!MapY(zoneId, yPreco, out double yTela))
        {
            MessageBox.Show(I18n.T("m.zona_prefix") + zoneId + I18n.T("m.zona_sem_calib_alt").Replace("{nl}", "\r\n").Replace("{hk}", Hk(6)).Replace("{hk2}", Hk(13)),
                I18n.T("t.alinhamento"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The offset is the pixel gap between the clicked Y and the unshifted spot. After this,
        // MapYPx draws the spot exactly at the clicked line.
        double novo = p.Y - yTela;
        offsetPx[zoneId] = novo;
        SaveCalib();
        V(zoneId).Reiniciar();

        var cal = calibs[zoneId];
        // The slope comes from the two calibration points. It is used here only to report the
        // offset in price points, and a zero slope reports 0.
        double pxPorPonto = (cal[2] - cal[0]) / (cal[3] - cal[1]);
        double pontos = pxPorPonto != 0 ? novo / pxPorPonto : 0.0;
        Program.Log(string.Format(Inv,
            "alinhamento zona={0} ({1}, {2}): offset={3}px ({4} pontos) | futuro={5} | vista={6}",
            zoneId, d.Name, coord, Math.Round(novo, 2), Math.Round(pontos, 2), d.Spot, d.BasisSpot));
        alignMode = false;
        var exStyle = GetStyle(Handle).ToInt64();
        SetStyle(Handle, (nint)(exStyle | WS_EX_TRANSPARENT));
        interactive = false;
    }

    /// <summary>
    /// Qual lista de niveis o GEX desta zona deve desenhar (e em que fonte), considerando a
    /// Expiracao e a Fonte das opcoes escolhidas pelo usuario.
    /// </summary>
    private void FontesAtivas(Inst? d, int zoneId, out List<Lvl> blended, out List<Lvl>? etf, out List<Lvl>? idx, out bool split)
    {
        split = false;
        // A null instrument yields an empty combined list and no split. Callers can then iterate
        // without null checks.
        if (d == null) { blended = new List<Lvl>(); etf = null; idx = null; return; }
        int exp = ExpFor(zoneId);
        int fonte = FonteFor(zoneId);
        // 0DTE usa listas dedicadas; Panorama usa uma lista unica; senao o GEX normal.
        if (exp == 1) { blended = d.Levels0dte; etf = d.Etf0dte; idx = d.Idx0dte; }
        else if (exp == 2) { blended = d.Panorama; etf = null; idx = null; }
        else { blended = d.Levels; etf = d.EtfLevels; idx = d.IdxLevels; }
        // Panorama has a single list. This keeps the ETF and index lists cleared so that a source
        // choice can only fall back to that list.
        if (exp == 2) { etf = null; idx = null; } // Panorama e unico: nunca parte em 2
        // Fonte explicita: SO aquela lista (Ambos -> as duas combinadas).
        if (fonte == 1) { if (etf == null || etf.Count == 0) etf = blended; idx = null; }
        else if (fonte == 2) { if (idx == null || idx.Count == 0) idx = blended; etf = null; }
        else
        {
            // AUTO (padrao): com as duas listas preenchidas, parte em duas; senao fica so a
            // lista combinada.
            bool embutido = etf != null && etf.Count > 0, soSpx = idx != null && idx.Count > 0;
            split = embutido && soSpx;
            if (!split)
            {
                if (embutido) { etf = null; idx = null; }
                else if (soSpx) { etf = null; idx = null; }
            }
        }
        // When both split lists are null, blended must not be null, because callers draw from it.
        // The levels taken from d could be null.
        if (etf == null && idx == null) blended ??= new List<Lvl>();
    }

    /// <summary>Niveis completos ativos (combinados) — para PitchLines, caretas e alertas.</summary>
    private List<Lvl> NiveisAtivos(int zoneId)
    {
        FontesAtivas(data, zoneId, out var blended, out var e, out var i, out bool split);
        if (split)
        {
            var todos = new List<Lvl>();
            if (e != null) todos.AddRange(e);
            if (i != null) todos.AddRange(i);
            return todos;
        }
        int fonte = FonteFor(zoneId);
        if (fonte == 1 && e != null) return new List<Lvl>(e);
        if (fonte == 2 && i != null) return new List<Lvl>(i);
        return new List<Lvl>(blended ?? new List<Lvl>());
    }

    /// <summary>
    /// Barras GEX-A/B do perfil: um dict por STRIKE com as listas ativas. Com
    /// <paramref name="split"/>, Etf e Idx ficam em separado na mesma barra; senao a lista
    /// escolhida vai toda em Etf. Em dolares, no indicador.
    /// </summary>
    private List<BarRow> BuildBarRows(int zoneId, out bool split)
    {
        var rows = new List<BarRow>();
        FontesAtivas(data, zoneId, out var blended, out var e, out var i, out split);
        if (split)
        {
            // Dict por preco: a mesma strike aparece UMA vez, com Etf e Idx.
            var acc = new Dictionary<long, BarRow>();
            foreach (var lvl in e!)
            {
                // Prices are keyed at cents resolution, so strikes within a rounding error merge
                // into one bar. Example: 450.004 and 450.0 share key 45000.
                long key = (long)Math.Round(lvl.Price * 100.0);
                if (!acc.TryGetValue(key, out var br)) { br = new BarRow { Price = lvl.Price }; acc[key] = br; }
                // In split mode the ETF and index values of the same strike stay in separate
                // fields of one row.
                br.Etf += Program.DisplayDollars(lvl.Value, lvl.Price);
            }
            foreach (var lvl in i!)
            {
                long key = (long)Math.Round(lvl.Price * 100.0);
                if (!acc.TryGetValue(key, out var br)) { br = new BarRow { Price = lvl.Price }; acc[key] = br; }
                br.Idx += Program.DisplayDollars(lvl.Value, lvl.Price);
            }
            foreach (var br in acc.Values) rows.Add(br);
        }
        else
        {
            int fonte = FonteFor(zoneId);
            var srcU = (fonte == 1 && e != null) ? e : (fonte == 2 && i != null) ? i : blended;
            if (srcU != null)
            {
                var acc = new Dictionary<long, BarRow>();
                foreach (var lvl in srcU)
                {
                    long key = (long)Math.Round(lvl.Price * 100.0);
                    if (!acc.TryGetValue(key, out var br)) { br = new BarRow { Price = lvl.Price }; acc[key] = br; }
                    br.Etf += Program.DisplayDollars(lvl.Value, lvl.Price);
                }
                foreach (var br in acc.Values) rows.Add(br);
            }
        }
        // The rows are returned sorted by price. BarHeightFor relies on this to measure the steps
        // between neighbours.
        rows.Sort((a, b) => a.Price.CompareTo(b.Price));
        return rows;
    }

    /// <summary>
    /// Opacidade efetiva com fade continuo por distancia: plena ate 0.3% do spot, cai suave
    /// ate 0.70 aos 1.0% e fica num piso de 0.45 alem disso (nunca SOME). Pura, testavel.
    /// </summary>
    private static double FadeOpacity(double distPct, double baseOp)
    {
        double d = Math.Abs(distPct);
        if (d <= 0.30) return baseOp;                       // 1o: ate 0,3% forte (plena)
        // The opacity falls linearly from 0.90 just past 0.3% to 0.70 at 1%. Example: at 0.65% the
        // factor is 0.70 + 0.20*(0.35/0.70) = 0.80. There is a small step down from 1.0 at exactly
        // 0.3%.
        if (d <= 1.0) return baseOp * (0.70 + 0.20 * ((1.0 - d) / 0.70)); // 2o: cai para 0,7 a 1%
        return baseOp * 0.45;                               // 3o: alem de 1% (piso visivel — o Panorama tem janela larga)
    }

    /// <summary>
    /// Maps the scale mode number to its log name. 3, 2 and 1 are max, p98 and p90. Any other
    /// value, 0 included, is "auto", the same default that BarsMaxAbs falls into.
    /// </summary>
    private static string NomeEscala(int modo) => modo switch { 3 => "max", 2 => "p98", 1 => "p90", _ => "auto" };

    // Percentil de uma lista JA ORDENADA (idx clampeado).
    private static double Percentil(List<double> ordenada, double pct)
    {
        if (ordenada.Count == 0) return 0;
        // Takes the lower nearest rank, with no interpolation. Example: for 10 values and pct 0.90
        // the index is floor(9*0.9)=8, which is the 9th value. A pct outside 0..1 is clamped to
        // the first or last element.
        int i = (int)Math.Floor((ordenada.Count - 1) * pct);
        if (i < 0) i = 0;
        if (i >= ordenada.Count) i = ordenada.Count - 1;
        return ordenada[i];
    }

    /// <summary>
    /// Referencia de normalizacao do comprimento das barras. Descarta antes as barras com
    /// |valor| abaixo de <c>filtroB</c> (em bilhoes); se nada sobra, devolve 0.
    ///  - <b>max</b> (ou lista curta): maximo absoluto.
    ///  - <b>p90</b>: percentil 90 puro.
    ///  - <b>p98</b>: percentil 98 puro.
    ///  - <b>auto</b> (padrao): MIN( max , 3×p90 ) — nunca explode num outlier ISOLADO.
    /// E pura e testavel.
    /// </summary>
    private double BarsMaxAbs(List<BarRow> rows, int modo, double filtroB)
    {
        double localMax = 0;
        var absols = new List<double>(rows.Count);
        foreach (var r in rows)
        {
            // The filter is given in billions and compared against raw dollar totals. A filtroB of
            // 0.5 drops every row with |Total| below 500,000,000.
            if (Math.Abs(r.Total) < filtroB * 1e9) continue;
            double a = Math.Abs(r.Total);
            absols.Add(a);
            if (a > localMax) localMax = a;
        }
        // Reached when the list is empty or every row was filtered out. Returning 0 tells callers
        // to draw nothing, and DrawPanoramaBars bails out on maxAbs <= 0.
        if (localMax <= 0) return 0;            // todas abaixo do filtro -> nada relevante
        // Below 6 values a percentile falls on one of the few largest values, so the plain maximum
        // is used as the reference.
        if (modo == 3 || absols.Count < 6) return localMax; // max = extremo absoluto; lista curta -> max
        absols.Sort();
        if (modo == 1) { double p90 = Percentil(absols, 0.90); return p90 > 0 ? p90 : localMax; }
        if (modo == 2) { double p98 = Percentil(absols, 0.98); return p98 > 0 ? p98 : localMax; }
        // auto = MIN(max, 3×p90): limitado para nunca explodir num outlier ISOLADO.
        double p90lim = Percentil(absols, 0.90);
        // Example: values with p90 = 2e9 and one outlier of 10e9 give a reference of min(10e9,
        // 6e9) = 6e9. The outlier is drawn clipped at full width instead of shrinking every other
        // bar.
        return p90lim > 0 ? Math.Min(localMax, p90lim * 3.0) : localMax;
    }

    /// <summary>
    /// Altura das barras do Panorama = metade do passo mediano em PIXELS entre precos
    /// (a mesma calibracao que posiciona as linhas). Piso de 2px, teto de 5px; com menos
    /// de 3 precos, 4px.
    /// </summary>
    private double BarHeightFor(List<BarRow> rows, double pxPerPoint)
    {
        if (rows.Count < 3) return 4;
        var passos = new List<double>();
        for (int k = 1; k < rows.Count; k++) passos.Add(rows[k].Price - rows[k - 1].Price);
        passos.Sort();
        // Upper median of the price steps, which assumes rows are sorted by price. Duplicate
        // prices give zero steps and can pull the median toward 0, and then the 2px floor applies.
        double mediana = passos[passos.Count / 2];
        // Example: a median step of 5 points at 1.2 px per point gives 3px. This is clamped into
        // 2..5px.
        return Math.Max(2, Math.Min(5, mediana * pxPerPoint / 2));
    }

    private void DrawPanoramaBars(Graphics g, int zoneId) {
        if (!calibs.TryGetValue(zoneId, out var cal)) return;
        // The Panorama is skipped when the data carries an error text or has no levels.
        if (data!.Error.Length > 0 || data.Panorama.Count == 0) return;
        var rows = new List<BarRow>();
        foreach (var lvl in data.Panorama)
            rows.Add(new BarRow { Price = lvl.Price, Etf = Program.DisplayDollars(lvl.Value, lvl.Price) });
        rows.Sort((a, b) => a.Price.CompareTo(b.Price));
        if (rows.Count == 0) return;
        // The filter is applied twice, inside BarsMaxAbs and again per bar below. The scale and
        // the drawn set therefore exclude the same rows.
        double filtro = FiltroEfetivoPanoB(rows, zoneId);
        double maxAbs = BarsMaxAbs(rows, BarScaleModoFor(zoneId), filtro);
        if (maxAbs <= 0) return;
        var zr = ZoneRect(zoneId);
        double anchorXp = PanoAnchorXFor(zoneId);
        double widthPx = zr.Width * LargPanoFor(zoneId);
        double pxPerPoint = Math.Abs((cal[2] - cal[0]) / (cal[3] - cal[1])); // pixels por ponto de preco
        double barH = BarHeightFor(rows, pxPerPoint);
        double esp = PanoEspFor(zoneId);
        // A manual thickness overrides the computed one and is clamped to 1..24px.
        if (esp > 0) barH = Math.Max(1, Math.Min(24, esp)); // Espessura manual (px, 1 a 24)
        Color corBarra = Color.FromArgb(255, 150, 40);   // laranja
        bool fundoPano = PanoRotFundoFor(zoneId);
        using var fontPano = new Font("Consolas", PanoRotFonteFor(zoneId), FontStyle.Bold);
        using var brushPano = new SolidBrush(PanoRotCorFor(zoneId));
        foreach (var r in rows)
        {
            double v = r.Total;
            if (Math.Abs(v) < filtro * 1e9) continue; // barra pequena: descarta COMPLETAMENTE (Filtro B)
            if (!MapYPx(zoneId, r.Price, out var ypos)) continue;
            // Rows are allowed up to 4px beyond the zone, matching the ±4px vertical nudge applied
            // to each bar.
            if (ypos < zr.Top - 4 || ypos > zr.Bottom + 4) continue;
            double lenU = Math.Abs(v) / maxAbs * widthPx;
            if (lenU < 1) continue;
            // Bars above the reference (the auto or percentile modes) are clipped at the full
            // width.
            if (lenU > widthPx) lenU = widthPx;
            // Without a spot, 99% is used as the distance, so every bar gets the 0.45 floor.
            double distPct = data.Spot > 0 ? Math.Abs((r.Price - data.Spot) / data.Spot) * 100.0 : 99.0;
            // The fade sits on a base of 200 out of 255. Example: the 0.45 floor gives an alpha of
            // 90.
            int alpha = (int)Math.Round(FadeOpacity(distPct, 1.0) * 200.0);
            // Positivas sobem 4px, negativas descem 4px.
            int off = v > 0 ? -4 : 4;
            using (var sb = new SolidBrush(Color.FromArgb(alpha, corBarra)))
                g.FillRectangle(sb, (float)anchorXp, (float)(ypos + off - barH / 2.0), (float)lenU, (float)barH);
            // Volume a direita da barra, quando a barra e comprida o bastante e o texto cabe na zona.
            if (lenU > 22)
            {
                string txt = Program.Fmt(v);
                SizeF sz = g.MeasureString(txt, fontPano);
                float tx = (float)(anchorXp + lenU + 6);
                // A label that would cross the right edge of the zone is skipped. The bar has
                // already been drawn, so continue only drops the text.
                if (tx + sz.Width > zr.Right - 4) continue;
                float ty = (float)(ypos + off - sz.Height / 2f);
                if (fundoPano)
                {
                    using var bg = new SolidBrush(Color.FromArgb(205, 8, 10, 16));
                    g.FillRectangle(bg, tx - 3f, ty - 1f, sz.Width + 6f, sz.Height + 2f);
                }
                g.DrawString(txt, fontPano, brushPano, tx, ty);
            }
        }
    }
}
