using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using WinOcr = Windows.Media.Ocr;

namespace GammaOverlayNative
{
    // =================================================================
    // OCR DO EIXO: le os rotulos de preco da tela e ajusta a reta preco -> Y
    // =================================================================
    internal static class OcrAxis
    {
        // texto de eixo e pequeno: o OCR le a imagem ampliada 3x (quem chama divide as caixas por 3)
        const int Ampliacao = 3;
        // distancia maxima (px de tela) de um rotulo ate a reta para contar como inlier
        const double TolResiduoPx = 3.0;
        // fracao do passo que ainda conta como "em cima da grade"
        const double TolGrade = 0.02;

        /// <summary>Le o texto da imagem ampliada 3x (invertida se pedido). Nunca lanca: falha vem
        /// em Error com Ok=false. A imagem que o OCR viu fica em baseDir\ocr-debug.png.</summary>
        public static OcrData Recognize(Bitmap bmp, string baseDir, bool inverter = false)
        {
            var r = new OcrData();
            try
            {
                if (bmp == null || bmp.Width < 1 || bmp.Height < 1)
                {
                    r.Error = "imagem vazia";
                    return r;
                }
                using (Bitmap grande = Ampliar(bmp, inverter))
                {
                    r.Width = grande.Width;
                    r.Height = grande.Height;
                    // best-effort: a mensagem de falha do OCR e o diagnostico apontam para este arquivo
                    try { grande.Save(Path.Combine(baseDir, "ocr-debug.png"), ImageFormat.Png); } catch { }
                    WinOcr.OcrResult res = new WinOcr.OcrEngine().Recognize(grande);
                    foreach (WinOcr.OcrTextLine linha in res.Lines)
                    {
                        // palavra so de pontuacao e borda/grade lida como texto: fica fora do texto e da caixa
                        var textos = new List<string>();
                        RectangleF caixa = RectangleF.Empty;
                        foreach (WinOcr.OcrWord p in linha.Words)
                        {
                            if (!TemLetraOuDigito(p.Text)) continue;
                            caixa = textos.Count == 0 ? p.BoundingRect : RectangleF.Union(caixa, p.BoundingRect);
                            textos.Add(p.Text);
                        }
                        if (textos.Count == 0) continue;
                        r.Lines.Add(new OcrLine
                        {
                            X = caixa.X, Y = caixa.Y, W = caixa.Width, H = caixa.Height,
                            Text = string.Join(" ", textos.ToArray())
                        });
                    }
                    r.Ok = true;
                }
            }
            catch (Exception ex)
            {
                r.Ok = false;
                r.Lines.Clear();
                r.Error = "OCR indisponivel ou falhou: " + ex.Message;
            }
            return r;
        }

        static bool TemLetraOuDigito(string s)
        {
            foreach (char ch in s)
                if (char.IsLetterOrDigit(ch)) return true;
            return false;
        }

        static Bitmap Ampliar(Bitmap bmp, bool inverter)
        {
            var grande = new Bitmap(bmp.Width * Ampliacao, bmp.Height * Ampliacao, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(grande))
            using (var atributos = new ImageAttributes())
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // sem isso a borda da ampliacao puxa cor de fora da imagem
                atributos.SetWrapMode(WrapMode.TileFlipXY);
                if (inverter)
                {
                    // texto claro em fundo escuro vira texto escuro em fundo claro
                    atributos.SetColorMatrix(new ColorMatrix(new[]
                    {
                        new float[] { -1, 0, 0, 0, 0 },
                        new float[] { 0, -1, 0, 0, 0 },
                        new float[] { 0, 0, -1, 0, 0 },
                        new float[] { 0, 0, 0, 1, 0 },
                        new float[] { 1, 1, 1, 0, 1 },
                    }));
                }
                g.DrawImage(bmp, new Rectangle(0, 0, grande.Width, grande.Height), 0, 0, bmp.Width, bmp.Height,
                    GraphicsUnit.Pixel, atributos);
            }
            return grande;
        }

        /// <summary>Preco de um rotulo do eixo: "5,012.25", "5 012,25", "5.012,25", "5012.25", "-12.5".
        /// Lixo que o OCR gruda nas pontas ("|", "[", ".") sai; O/o no meio de digitos vira 0.
        /// null quando o texto nao e um preco (hora, %, palavra, dois numeros).</summary>
        public static double? ParsePrice(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto) || texto.IndexOf('%') >= 0) return null;
            string t = texto.Replace('\u2212', '-').Replace('\u00A0', ' ').Replace('\u202F', ' ');
            int ini = 0, fim = t.Length;
            while (ini < fim && !char.IsLetterOrDigit(t[ini]) && t[ini] != '-' && t[ini] != '+') ini++;
            while (fim > ini && !char.IsLetterOrDigit(t[fim - 1])) fim--;
            t = t.Substring(ini, fim - ini);
            bool negativo = t.StartsWith("-");
            if (t.StartsWith("-") || t.StartsWith("+")) t = t.Substring(1);
            // O lido no lugar de 0 so quando ja ha digitos (senao e palavra)
            bool temDigito = false;
            foreach (char ch in t)
                if (char.IsDigit(ch)) temDigito = true;
            if (!temDigito) return null;
            t = t.Replace('O', '0').Replace('o', '0');
            if (t.Length == 0 || !char.IsDigit(t[0]) || !char.IsDigit(t[t.Length - 1])) return null;
            foreach (char ch in t)
                if (!(ch >= '0' && ch <= '9') && ch != '.' && ch != ',' && ch != ' ') return null;

            // separador decimal: com ponto e virgula, o ultimo dos dois; um so ponto e decimal;
            // uma so virgula seguida de 3 digitos ("5,012") e milhar; repetido e sempre milhar
            int ultPonto = t.LastIndexOf('.'), ultVirg = t.LastIndexOf(',');
            int pontos = t.Split('.').Length - 1, virgulas = t.Split(',').Length - 1;
            int posDecimal = -1;
            if (pontos > 0 && virgulas > 0) posDecimal = Math.Max(ultPonto, ultVirg);
            else if (pontos == 1) posDecimal = ultPonto;
            else if (virgulas == 1 && !(t.Length - ultVirg - 1 == 3 && ultVirg <= 3 && t[0] != '0')) posDecimal = ultVirg;

            string inteira = posDecimal < 0 ? t : t.Substring(0, posDecimal);
            string fracao = posDecimal < 0 ? "" : t.Substring(posDecimal + 1);
            foreach (char ch in fracao)
                if (!char.IsDigit(ch)) return null;
            // parte inteira: grupos de milhar de 3 digitos separados por espaco, ponto ou virgula
            string[] grupos = inteira.Split(' ', '.', ',');
            for (int i = 0; i < grupos.Length; i++)
            {
                int tam = grupos[i].Length;
                if (tam == 0 || (grupos.Length > 1 && (i == 0 ? tam > 3 : tam != 3))) return null;
            }
            double v = double.Parse(string.Concat(grupos) + (fracao.Length > 0 ? "." + fracao : ""), CultureInfo.InvariantCulture);
            return negativo ? -v : v;
        }

        /// <summary>Reta robusta y = A*preco + B pelos rotulos lidos: o par de rotulos que explica
        /// mais rotulos (ate TolResiduoPx) e depois minimos quadrados nesses inliers. Ok com 3+
        /// inliers e A != 0. Passo da grade e cartao de preco (rotulo fora da grade) pelos inliers.</summary>
        public static FitResult Fit(List<double> precos, List<double> ys)
        {
            var r = new FitResult();
            var idx = new List<int>();
            int n = precos == null || ys == null ? 0 : Math.Min(precos.Count, ys.Count);
            for (int i = 0; i < n; i++)
                if (!double.IsNaN(precos[i]) && !double.IsInfinity(precos[i]) && !double.IsNaN(ys[i]) && !double.IsInfinity(ys[i]))
                    idx.Add(i);
            r.Used = idx.Count;

            // todos os pares (n e pequeno): fica o que junta mais inliers, empate pelo menor residuo
            List<int> melhor = null;
            double melhorSoma = 0;
            foreach (int i in idx)
            {
                foreach (int j in idx)
                {
                    if (j <= i || Math.Abs(precos[j] - precos[i]) < 1e-9) continue;
                    double a = (ys[j] - ys[i]) / (precos[j] - precos[i]);
                    if (Math.Abs(a) < 1e-9) continue;
                    List<int> dentro = Inliers(precos, ys, idx, a, ys[i] - a * precos[i], out double soma);
                    if (melhor == null || dentro.Count > melhor.Count || (dentro.Count == melhor.Count && soma < melhorSoma))
                    {
                        melhor = dentro;
                        melhorSoma = soma;
                    }
                }
            }
            if (melhor == null) return r;

            double A = 0, B = 0;
            for (int volta = 0; volta < 5; volta++)
            {
                MinimosQuadrados(precos, ys, melhor, out A, out B);
                List<int> novo = Inliers(precos, ys, idx, A, B, out _);
                if (novo.Count < 2 || string.Join(",", novo) == string.Join(",", melhor)) break;
                melhor = novo;
            }
            MinimosQuadrados(precos, ys, melhor, out A, out B);
            r.A = A;
            r.B = B;
            r.Inliers = melhor.Count;
            foreach (int k in melhor)
                r.MaxResidualPx = Math.Max(r.MaxResidualPx, Math.Abs(ys[k] - (A * precos[k] + B)));
            r.Ok = r.Inliers >= 3 && Math.Abs(A) > 1e-9 && !double.IsNaN(A);
            Grade(r, precos, ys, melhor);
            return r;
        }

        static List<int> Inliers(List<double> precos, List<double> ys, List<int> idx, double a, double b, out double soma)
        {
            var dentro = new List<int>();
            soma = 0;
            foreach (int k in idx)
            {
                double res = Math.Abs(ys[k] - (a * precos[k] + b));
                if (res > TolResiduoPx) continue;
                dentro.Add(k);
                soma += res;
            }
            return dentro;
        }

        static void MinimosQuadrados(List<double> precos, List<double> ys, List<int> pts, out double a, out double b)
        {
            double mp = 0, my = 0;
            foreach (int k in pts) { mp += precos[k]; my += ys[k]; }
            mp /= pts.Count;
            my /= pts.Count;
            double spp = 0, spy = 0;
            foreach (int k in pts)
            {
                spp += (precos[k] - mp) * (precos[k] - mp);
                spy += (precos[k] - mp) * (ys[k] - my);
            }
            a = spp > 1e-12 ? spy / spp : 0;
            b = my - a * mp;
        }

        // Passo = a diferenca entre precos vizinhos que mais se repete (empate: a que divide mais
        // diferencas, depois a maior). Cartao = o unico inlier fora da grade, com 3+ rotulos nela.
        static void Grade(FitResult r, List<double> precos, List<double> ys, List<int> inliers)
        {
            var ps = new List<double>();
            foreach (int k in inliers) ps.Add(precos[k]);
            ps.Sort();
            var difs = new List<double>();
            for (int i = 1; i < ps.Count; i++)
                if (ps[i] - ps[i - 1] > 1e-9) difs.Add(ps[i] - ps[i - 1]);
            if (difs.Count == 0) return;

            int melhorIguais = -1, melhorMultiplos = -1;
            foreach (double d in difs)
            {
                int iguais = 0, multiplos = 0;
                foreach (double x in difs)
                {
                    if (Math.Abs(x - d) <= d * 0.01) iguais++;
                    if (x >= d * (1 - TolGrade) && ForaDaGrade(x, d) <= TolGrade) multiplos++;
                }
                if (iguais > melhorIguais || (iguais == melhorIguais && (multiplos > melhorMultiplos ||
                    (multiplos == melhorMultiplos && d > r.PassoGrade))))
                {
                    melhorIguais = iguais;
                    melhorMultiplos = multiplos;
                    r.PassoGrade = d;
                }
            }

            // fase da grade: o rotulo de referencia que deixa menos rotulos fora dela
            int menosFora = int.MaxValue, cartao = -1;
            foreach (int refer in inliers)
            {
                int fora = 0, ultimoFora = -1;
                foreach (int k in inliers)
                {
                    if (ForaDaGrade(precos[k] - precos[refer], r.PassoGrade) > TolGrade)
                    {
                        fora++;
                        ultimoFora = k;
                    }
                }
                if (fora < menosFora)
                {
                    menosFora = fora;
                    cartao = ultimoFora;
                }
            }
            if (menosFora == 1 && inliers.Count - 1 >= 3)
            {
                r.TemTag = true;
                r.TagPrice = precos[cartao];
                r.TagY = ys[cartao];
            }
        }

        // distancia (em passos) de um intervalo de preco ao multiplo inteiro mais proximo do passo
        static double ForaDaGrade(double intervalo, double passo)
        {
            double q = intervalo / passo;
            return Math.Abs(q - Math.Round(q));
        }
    }
}
