/*
 * Tests ParsePrice on axis-label texts it must accept or reject. Fit is checked on a synthetic
 * price ladder (5000 to 5040 in steps of 10, 6 px per point, 5000 at y=285) with a misread label,
 * too few labels and an off-grid price card. An end-to-end case runs Recognize on
 * tests/data/eixo.png, parses the lines and fits them; it returns early when no tesseract
 * executable is on PATH.
 */
using GammaOverlayNative;

public class OcrAxisTests
{
    /// <summary>
    /// "5,040" has a single comma followed by three digits, so it is read as thousands; "1.0845"
    /// has a single dot, which is decimal; the pipes are trimmed, and O between digits becomes 0.
    /// </summary>
    [Theory]
    [InlineData("5,012.25", 5012.25)]
    [InlineData("5 012,25", 5012.25)]
    [InlineData("5.012,25", 5012.25)]
    [InlineData("5012.25", 5012.25)]
    [InlineData("-12.5", -12.5)]
    [InlineData("1.0845", 1.0845)]
    [InlineData("5,040", 5040.0)]
    [InlineData("|5,040.00|", 5040.0)]
    [InlineData("5,O12.25", 5012.25)]
    public void ParsePrice_le_rotulos_do_eixo(string texto, double esperado)
    {
        Assert.Equal(esperado, OcrAxis.ParsePrice(texto).Value, 6);
    }

    /// <summary>
    /// "5012 25" splits into groups "5012" and "25", and a first group over 3 digits is refused;
    /// "5,01,2.5" takes the dot as decimal, but its group "01" is not 3 digits.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("ES")]
    [InlineData("5m")]
    [InlineData("03-26")]
    [InlineData("12:30")]
    [InlineData("+0.25%")]
    [InlineData("5012 25")]
    [InlineData("5,01,2.5")]
    public void ParsePrice_recusa_o_que_nao_e_preco(string texto)
    {
        Assert.Null(OcrAxis.ParsePrice(texto));
    }

    // escada 5000..5040 de 10 em 10, 6 px por ponto, 5000 em y=285
    static List<double> Ys(List<double> precos) => precos.Select(p => 285 - 6 * (p - 5000)).ToList();
    static readonly List<double> Escada = new List<double> { 5000, 5010, 5020, 5030, 5040 };

    [Fact]
    public void Fit_escada_limpa()
    {
        FitResult f = OcrAxis.Fit(Escada, Ys(Escada));
        Assert.True(f.Ok);
        Assert.Equal(-6.0, f.A, 6);
        Assert.Equal(5, f.Inliers);
        Assert.Equal(10.0, f.PassoGrade, 6);
        Assert.False(f.TemTag);
        // On the ladder, y=165 solves 165 = 285 - 6*(p - 5000), so p is 5020.
        Assert.Equal(5020.0, f.PriceAtY(165), 6);
    }

    [Fact]
    public void Fit_ignora_rotulo_mal_lido()
    {
        var precos = new List<double>(Escada) { 5020 };
        var ys = Ys(Escada);
        // This extra label lies 60 px from the true line, well past the 3 px tolerance, so the fit
        // keeps the 5 ladder labels with zero residual.
        ys.Add(225); // "5,010.00" lido como 5,020.00
        FitResult f = OcrAxis.Fit(precos, ys);
        Assert.True(f.Ok);
        Assert.Equal(5, f.Inliers);
        Assert.Equal(-6.0, f.A, 6);
        Assert.True(f.MaxResidualPx < 0.001);
    }

    [Fact]
    public void Fit_poucos_rotulos_nao_serve()
    {
        Assert.False(OcrAxis.Fit(new List<double>(), new List<double>()).Ok);
        // Two labels always fit a line exactly, but Ok needs at least 3 inliers.
        Assert.False(OcrAxis.Fit(new List<double> { 5000, 5010 }, new List<double> { 285, 225 }).Ok);
    }

    [Fact]
    public void Fit_acha_cartao_de_preco_fora_da_grade()
    {
        // The price 5013.25 sits on the line at y = 285 - 6*13.25 = 205.5. The sorted gaps are 10,
        // 3.25, 6.75, 10, 10, so the step is 10. It is the only label off that grid, with 5 labels
        // on it.
        var precos = new List<double>(Escada) { 5013.25 };
        FitResult f = OcrAxis.Fit(precos, Ys(precos));
        Assert.Equal(6, f.Inliers);
        Assert.Equal(10.0, f.PassoGrade, 6);
        Assert.True(f.TemTag);
        Assert.Equal(5013.25, f.TagPrice, 6);
        Assert.Equal(205.5, f.TagY, 6);
    }

    [Fact]
    public void Recognize_le_o_eixo_da_imagem()
    {
        bool temTesseract = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Any(d => File.Exists(Path.Combine(d, "tesseract")) || File.Exists(Path.Combine(d, "tesseract.exe")));
        // Without tesseract on PATH the test returns early and counts as passing.
        if (!temTesseract) return;
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (dir != null && !File.Exists(Path.Combine(dir, "tests", "data", "eixo.png")))
            dir = Path.GetDirectoryName(dir);
        Assert.NotNull(dir);
        string tmp = Path.Combine(Path.GetTempPath(), "ocr-axis-test");
        Directory.CreateDirectory(tmp);

        OcrData ocr;
        using (var tela = new Bitmap(Path.Combine(dir, "tests", "data", "eixo.png")))
        using (Bitmap faixa = tela.Clone(new Rectangle(tela.Width - 110, 0, 110, tela.Height), tela.PixelFormat))
            ocr = OcrAxis.Recognize(faixa, tmp);
        Assert.True(ocr.Ok, ocr.Error);
        var precos = new List<double>();
        var ys = new List<double>();
        foreach (OcrLine l in ocr.Lines)
        {
            double? p = OcrAxis.ParsePrice(l.Text);
            if (!p.HasValue) continue;
            precos.Add(p.Value);
            // The box centre is divided by 3 because Recognize reads the image enlarged 3x, so
            // boxes come back in enlarged pixels.
            ys.Add((l.Y + l.H / 2.0) / 3.0);
        }
        Assert.True(precos.Count >= 5, string.Join(" | ", ocr.Lines.Select(l => l.Text)));
        FitResult f = OcrAxis.Fit(precos, ys);
        Assert.True(f.Inliers >= 5);
        Assert.InRange(f.A, -6.1, -5.9);
        // The figure uses the ladder's scale, so the slope should be near -6 and y=285 should map
        // to about 5000.
        Assert.InRange(f.PriceAtY(285), 4999.0, 5001.0);
    }
}
