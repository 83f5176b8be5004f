// Stand-in: the Windows OCR engine (Windows.Media.Ocr, named by a `using` in OverlayForm.calibration.cs),
// reduced to what OcrAxis calls: recognize a bitmap into lines of words, each word with its box
// in the bitmap's pixels. The reading is done by Debian's `tesseract` CLI (packages tesseract-ocr
// and tesseract-ocr-eng): the bitmap goes to a temp PNG and tesseract's TSV output gives each word
// with its box and its block/paragraph/line numbers, which group the words into lines.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

namespace Windows.Media.Ocr
{
    internal sealed class OcrWord
    {
        public string Text = "";
        public RectangleF BoundingRect;
    }

    internal sealed class OcrTextLine
    {
        public List<OcrWord> Words = new List<OcrWord>();
        public string Text => string.Join(" ", Words.ConvertAll(w => w.Text).ToArray());
    }

    internal sealed class OcrResult
    {
        public List<OcrTextLine> Lines = new List<OcrTextLine>();
    }

    internal sealed class OcrEngine
    {
        // Throws when tesseract is missing, fails or takes too long; the caller turns that into its error.
        public OcrResult Recognize(Bitmap imagem)
        {
            string png = Path.Combine(Path.GetTempPath(), "gob-ocr-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                using (Bitmap clara = TextoEscuroEmFundoClaro(imagem))
                    clara.Save(png, ImageFormat.Png);
                // --psm 11: sparse text (axis labels, a title), no page layout assumed. Sauvola's local
                // threshold keeps a coloured price card readable next to the plain labels.
                var psi = new ProcessStartInfo("tesseract", "\"" + png + "\" stdout -l eng --psm 11 -c thresholding_method=2 tsv")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };
                psi.EnvironmentVariables["OMP_THREAD_LIMIT"] = "1";
                using (Process p = Process.Start(psi))
                {
                    var saida = p.StandardOutput.ReadToEndAsync();
                    var erro = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(30000))
                    {
                        try { p.Kill(); } catch { }
                        throw new TimeoutException("tesseract did not answer in 30 s");
                    }
                    if (p.ExitCode != 0)
                        throw new InvalidOperationException("tesseract exit " + p.ExitCode.ToString() + ": " + erro.Result.Trim());
                    return LerTsv(saida.Result);
                }
            }
            finally
            {
                try { File.Delete(png); } catch { }
            }
        }

        // TSV columns: level page block par line word left top width height conf text; level 5 = word.
        private static OcrResult LerTsv(string tsv)
        {
            var res = new OcrResult();
            var porLinha = new Dictionary<string, OcrTextLine>();
            foreach (string bruta in tsv.Split('\n'))
            {
                string[] c = bruta.TrimEnd('\r').Split('\t');
                if (c.Length < 12 || c[0] != "5" || c[11].Trim().Length == 0)
                    continue;
                string chave = c[2] + "/" + c[3] + "/" + c[4];
                if (!porLinha.TryGetValue(chave, out OcrTextLine linha))
                {
                    linha = new OcrTextLine();
                    porLinha[chave] = linha;
                    res.Lines.Add(linha);
                }
                linha.Words.Add(new OcrWord
                {
                    Text = c[11].Trim(),
                    BoundingRect = new RectangleF(Num(c[6]), Num(c[7]), Num(c[8]), Num(c[9])),
                });
            }
            return res;
        }

        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        // Windows OCR reads light text on a dark chart as well; tesseract wants dark text on a light
        // background, so an image that is dark on average goes to it negated.
        private static Bitmap TextoEscuroEmFundoClaro(Bitmap imagem)
        {
            long soma = 0, n = 0;
            for (int y = 0; y < imagem.Height; y += 3)
            {
                for (int x = 0; x < imagem.Width; x += 3)
                {
                    Color c = imagem.GetPixel(x, y);
                    soma += (c.R * 77 + c.G * 150 + c.B * 29) >> 8;
                    n++;
                }
            }
            var copia = new Bitmap(imagem.Width, imagem.Height, PixelFormat.Format24bppRgb);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(copia))
            using (var atributos = new ImageAttributes())
            {
                if (n > 0 && soma / n < 128)
                {
                    atributos.SetColorMatrix(new ColorMatrix(new[]
                    {
                        new float[] { -1, 0, 0, 0, 0 },
                        new float[] { 0, -1, 0, 0, 0 },
                        new float[] { 0, 0, -1, 0, 0 },
                        new float[] { 0, 0, 0, 1, 0 },
                        new float[] { 1, 1, 1, 0, 1 },
                    }));
                }
                g.DrawImage(imagem, new Rectangle(0, 0, copia.Width, copia.Height), 0, 0, imagem.Width, imagem.Height,
                    GraphicsUnit.Pixel, atributos);
            }
            return copia;
        }
    }
}
