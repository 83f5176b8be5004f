using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace GammaOverlayNative;

/// Observador de escala: lê a faixa de preços de um heatmap e decide se ela se moveu
/// ou mudou de zoom. Lê a imagem em RAM; não captura tela, não processa entrada, não
/// toca plataforma nenhuma.
public static class ScaleWatch
{
    public const int LimiarContraste = 34;
    public const int ContrasteMinimo = 5;
    public const double PanPx = 3.0;
    public const double ZoomFrac = 0.04;
    public const double MassaFrac = 0.30;
    public const double CasamentoMinimo = 0.60;
    public const double MovimentoMinimo = 0.06;

    /// Lê a imagem e extrai os dois perfis de contraste (grade e candles).
    public static Leitura Ler(Bitmap bmp)
    {
        var L = new Leitura();
        if (bmp == null) return L;
        int w = bmp.Width, h = bmp.Height;
        if (w < 32 || h < 32) return L;
        byte[] buf = LerBytes(bmp, out int stride);
        if (buf == null) return L;

        // The background is the median luma, so contrast is measured against whatever colour fills
        // most of the image.
        int bg = Fundo(buf, stride, w, h);
        var soma = new double[h];
        var curta = new double[h];
        var frac  = new double[h];
        var span  = new double[h];
        var trans = new int[h];
        // Columns are sampled every 2 pixels, so nL is the number sampled: width 101 gives 51.
        int nL = (w + 1) / 2;

        for (int y = 0; y < h; y++)
        {
            int off = y * stride;
            double S = 0, L2 = 0; int nCasa = 0, minX = -1, maxX = -1, trn = 0; bool prev = false;
            for (int x = 0; x < w; x += 2)
            {
                int i = off + x * 4;
                // Luma weights 29, 150 and 77 sum to 256, so the shift by 8 keeps the value in
                // 0..255; bytes are read in B, G, R order as laid out by 32bpp ARGB.
                int lum = (buf[i] * 29 + buf[i + 1] * 150 + buf[i + 2] * 77) >> 8;
                int d = lum - bg; if (d < 0) d = -d;
                // A pixel counts as faint contrast only in the band [ContrasteMinimo,
                // LimiarContraste); stronger pixels go to the candle profile instead.
                bool casa = d >= ContrasteMinimo && d < LimiarContraste;
                // trn counts each run of faint pixels once, at its first pixel, so a row of 6
                // separate dashes gives 6 while one solid bar gives 1.
                if (casa) { if (minX < 0) minX = x; maxX = x; if (!prev) trn++; }
                prev = casa;
                if (d >= LimiarContraste) L2 += d - LimiarContraste;
                else if (d >= ContrasteMinimo) { S += d - ContrasteMinimo; nCasa++; }
            }
            soma[y] = S; curta[y] = L2;
            frac[y] = nL > 0 ? (double)nCasa / nL : 0;
            // Fraction of the width between the first and last faint pixel; 0 when the row has
            // none.
            span[y] = minX >= 0 && w > 1 ? (double)(maxX - minX) / (w - 1) : 0;
            trans[y] = trn;
        }

        L.Grade = AcharGrade(soma, frac, span, trans);
        L.Candle = Resumir(curta);
        return L;
    }

    /// Linhas de grade são finas, contíguas e de intensidade parecida; rótulo de preço é
    /// texto curto e fraco; candle saliente tem corpo grosso e não é contíguo nem uniforme.
    /// O critério junta área de contraste fraco com duas medidas que o ruído não consegue
    /// imitar: o quanto da largura a faixa ocupa e quantas vezes o contraste alterna.
    /// Vela espalha longe mas falha na alternância; letra do rótulo alterna, mas concentra.
    private static Grade AcharGrade(double[] soma, double[] frac, double[] span, int[] trans)
    {
        var G = new Grade();
        int n = soma.Length;
        double max = 0;
        for (int y = 0; y < n; y++) if (soma[y] > max) max = soma[y];
        G.Contraste = max;
        if (max <= 0) return G;
        bool usa = frac != null && span != null && trans != null;
        var picos = new System.Collections.Generic.List<double>();
        // A row must carry at least 30% of the strongest row's faint contrast to start a peak.
        double limiar = max * MassaFrac;
        for (int i = 0; i < n;)
        {
            bool denso = frac == null || frac[i] >= 0.45;
            bool linha = usa && frac[i] >= 0.15 && span[i] >= 0.85 && trans[i] >= 6;
            if (soma[i] < limiar || !(denso || linha)) { i++; continue; }
            double a = 0, b = 0;
            // Each peak takes the weighted centre of rows i-1 to i+2, then scanning resumes after
            // hi, so peaks are never closer than a few rows.
            int lo = Math.Max(0, i - 1), hi = Math.Min(n - 1, i + 2);
            for (int y = lo; y <= hi; y++) { a += soma[y]; b += soma[y] * y; }
            if (a > 0) picos.Add(b / a);
            i = hi + 1;
        }
        // With fewer than 3 peaks there are under 2 gaps, so no median spacing is taken and the
        // grid stays invalid.
        if (picos.Count < 3) { G.Picos = picos.ToArray(); G.Perfil = soma; return G; }
        var arr = picos.ToArray();
        var deltas = new System.Collections.Generic.List<double>();
        for (int i = 1; i < arr.Length; i++) deltas.Add(arr[i] - arr[i - 1]);
        deltas.Sort();
        G.Picos = arr; G.Perfil = soma;
        // The median gap ignores a missing or extra line: gaps 20, 20, 40 give 20.
        G.Espacamento = deltas[deltas.Count / 2];
        // Spacing of 6 rows or less is not accepted as a grid.
        G.Valido = G.Espacamento > 6;
        return G;
    }

    private static PerfilVertical Resumir(double[] porLinha)
    {
        int n = porLinha.Length;
        double soma = 0, w = 0, w2 = 0;
        for (int y = 0; y < n; y++)
        {
            double v = porLinha[y];
            if (v <= 0) continue;
            soma += v; w += v * y; w2 += v * y * y;
        }
        var P = new PerfilVertical();
        if (soma <= 0) return P;
        // Mass is averaged over all rows, including those with no contrast, so it compares only
        // between images of the same height.
        P.Massa = soma / n;
        P.Centroide = w / soma;
        double var = w2 / soma - P.Centroide * P.Centroide;
        P.Desvio = var > 0 ? Math.Sqrt(var) : 0;
        // A spread of 1 row or less is treated as no usable candle profile.
        P.Valido = P.Desvio > 1.0;
        return P;
    }

    /// Compara a leitura atual com a calibrada e com a anterior.
    public static MudancaEscala Julgar(Leitura calibrada, Leitura anterior, Leitura atual,
        out double deslocPx, out double zoomFrac, out string via, out bool movendo)
    {
        deslocPx = 0; zoomFrac = 0; via = ""; movendo = false;

        if (calibrada.Grade.Valido && atual.Grade.Valido)
        {
            via = "grade";
            double b0 = calibrada.Grade.Espacamento;
            zoomFrac = b0 > 0 ? atual.Grade.Espacamento / b0 - 1.0 : 0;
            MelhorDeslocamento(calibrada.Grade.Picos, atual.Grade.Picos, out deslocPx, out double fitG, out double totG);
            movendo = Mexendo(anterior.Grade, atual.Grade);
            if (Math.Abs(zoomFrac) >= ZoomFrac) return MudancaEscala.Zoom;
            // A poor match at every shift means the lines no longer line up, which is reported as
            // zoom even when the spacing ratio stays under ZoomFrac.
            if (fitG < CasamentoMinimo) return MudancaEscala.Zoom; // grade outra: reenquadrou, duas fronteiras não alinham
            if (Math.Abs(deslocPx) >= PanPx) return MudancaEscala.Pan;
            return MudancaEscala.Nada;
        }

        // Candles are used only when neither reading has a grid, so a grid appearing or vanishing
        // falls through to no reading.
        if (!calibrada.Grade.Valido && !atual.Grade.Valido && calibrada.Candle.Valido && atual.Candle.Valido)
        {
            via = "candles";
            zoomFrac = calibrada.Candle.Desvio > 0 ? (atual.Candle.Desvio - calibrada.Candle.Desvio) / calibrada.Candle.Desvio : 0;
            deslocPx = anterior.Candle.Valido ? atual.Candle.Centroide - anterior.Candle.Centroide : 0;
            double mexA = anterior.Candle.Valido && anterior.Candle.Desvio > 0 ? Math.Abs((atual.Candle.Desvio - anterior.Candle.Desvio) / anterior.Candle.Desvio) : 0;
            movendo = Math.Abs(deslocPx) >= 2.0 || mexA >= 0.02;
            if (Math.Abs(zoomFrac) >= 0.05) return MudancaEscala.Zoom;
            // The candle centroid drifts with price as well as with the scale, so pan here needs
            // twice PanPx.
            if (Math.Abs(deslocPx) >= 2 * PanPx) return MudancaEscala.Pan;
            double M0 = calibrada.Candle.Massa;
            // A 30% change in average candle contrast is also taken as zoom.
            if (M0 > 0 && Math.Abs((atual.Candle.Massa - M0) / M0) >= MassaFrac) return MudancaEscala.Zoom;
            return MudancaEscala.Nada;
        }

        via = "sem leitura";
        return MudancaEscala.Nada;
    }

    /// Distribuição do contraste ao longo da altura. Faixa parada fica igual, inclusive
    /// onde ela ocupa; trocando um preço pelo outro o mesmo montante cai em outra linha.
    private static bool Mexendo(Grade antes, Grade agora)
    {
        if (antes.Perfil == null || agora.Perfil == null) return false;
        // Profiles of different heights cannot be compared, so a resize never counts as moving.
        if (antes.Perfil.Length != agora.Perfil.Length) return false;
        double dif = 0, soma = 0;
        for (int i = 0; i < antes.Perfil.Length; i++)
        {
            dif += Math.Abs(antes.Perfil[i] - agora.Perfil[i]);
            soma += antes.Perfil[i] + agora.Perfil[i];
        }
        if (soma <= 0) return false;
        // Example: dif 12 over soma 100 gives 0.12, at least 0.06, so the scale is moving.
        return dif / soma >= MovimentoMinimo;
    }

    /// Casa os picos um a um pelo melhor deslocamento inteiro: o conjunto anda junto com
    /// a escala, então a fração de picos da referência que caem perto de algum pico atual,
    /// deslocada do mesmo valor para todos, é o alinhamento. Cobre zoom também, porque o
    /// espaçamento muda e os picos deixam de se cruzar.
    private static void MelhorDeslocamento(double[] refPicos, double[] atualPicos, out double desloc, out double casados, out double total)
    {
        desloc = 0; casados = 0;
        total = Math.Min(refPicos.Length, atualPicos.Length);
        if (refPicos.Length == 0 || atualPicos.Length == 0) return;
        double melhor = -1, melhorD = 0, melhorSoma = 0;
        // Shifts from -90 to 90 pixels are tried in whole steps; a pan beyond that range cannot be
        // matched.
        for (double d = -90; d <= 90; d += 1.0)
        {
            int casa = 0; double soma = 0;
            for (int i = 0; i < refPicos.Length; i++)
            {
                double alvo = refPicos[i] + d;
                for (int j = 0; j < atualPicos.Length; j++)
                {
                    if (Math.Abs(atualPicos[j] - alvo) <= 2.0)
                    {
                        // Each reference peak takes the first current peak within 2 pixels; a
                        // current peak may be counted for more than one reference peak.
                        casa++; soma += atualPicos[j] - refPicos[i]; break;
                    }
                }
            }
            double f = total > 0 ? casa / total : 0;
            // On a tie the smaller shift wins, so a regular grid settles on the nearest alignment
            // rather than one a whole spacing away.
            if (f > melhor + 1e-9 || (Math.Abs(f - melhor) <= 1e-9 && Math.Abs(d) < Math.Abs(melhorD)))
            {
                // The reported shift is the mean real offset of matched pairs, giving sub-pixel
                // precision within the chosen whole step.
                melhor = f; melhorD = d; melhorSoma = casa > 0 ? soma / casa : d;
            }
        }
        casados = melhor;
        desloc = melhorSoma;
    }

    private static byte[] LerBytes(Bitmap bmp, out int stride)
    {
        stride = 0;
        int w = bmp.Width, h = bmp.Height;
        Bitmap conv = null;
        Bitmap src = bmp;
        try
        {
            // Other formats are first drawn onto a 32bpp copy so every byte read uses 4 bytes per
            // pixel.
            if (bmp.PixelFormat != PixelFormat.Format32bppArgb
                && bmp.PixelFormat != PixelFormat.Format32bppPArgb
                && bmp.PixelFormat != PixelFormat.Format32bppRgb)
            {
                conv = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(conv)) g.DrawImage(bmp, 0, 0, w, h);
                src = conv;
            }
            var d = src.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                stride = d.Stride;
                var buf = new byte[d.Stride * h];
                Marshal.Copy(d.Scan0, buf, 0, buf.Length);
                return buf;
            }
            finally { src.UnlockBits(d); }
        }
        catch { return null; }
        finally { conv?.Dispose(); }
    }

    private static int Fundo(byte[] buf, int stride, int w, int h)
    {
        var hist = new int[256];
        int n = 0;
        for (int y = 0; y < h; y += 2)
        {
            int off = y * stride;
            for (int x = 0; x < w; x += 2)
            {
                int i = off + x * 4;
                int lum = (buf[i] * 29 + buf[i + 1] * 150 + buf[i + 2] * 77) >> 8;
                hist[lum]++; n++;
            }
        }
        if (n == 0) return 0;
        int acum = 0;
        for (int l = 0; l < 256; l++)
        {
            acum += hist[l];
            // Returns the first luma at which the cumulative count reaches half, that is the
            // median.
            if (acum * 2 >= n) return l;
        }
        return 0;
    }
}
