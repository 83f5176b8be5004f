using System.Windows.Forms;
using GammaOverlayNative;
using static GammaOverlay.Tests.OverlayFormTests;

namespace GammaOverlay.Tests;

// Calibracao por OCR pelo caminho do programa: o grafico de tests/data numa janela sem borda,
// uma zona arrastada sobre ele (acao 11) e o eixo lido pelo stand-in do OCR (tesseract).
public class OcrOverlayTests
{
    [Fact]
    public void Zona_arrastada_sobre_o_grafico_calibra_pelo_eixo()
    {
        using var f = NovoOverlay();
        using var figura = Image.FromFile(Path.Combine(Raiz, "tests", "data", "eixo.png"));
        using var grafico = new Form
        {
            FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
            Location = new Point(700, 200), ClientSize = figura.Size, BackgroundImage = figura
        };
        grafico.Show();
        for (int i = 0; i < 10; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
        Arrastar(f, new Point(900, 450), new Point(1250, 750));      // outra zona, em parte sob a nova
        Cursor.Position = new Point(1060, 500);                      // o arraste termina sobre ela

        Chamar(f, "ExecutarAcao", 11);
        Chamar(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 700, 200, 0));
        Chamar(f, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 1060, 500, 0));

        Zone z = Zonas(f).Last();
        Assert.False((bool)Campo(f, "calibMode"));          // sem cair na calibracao manual
        Assert.Equal("futures", z.Coordinate);               // cartao 5,013.25 perto do futuro do exemplo
        // o rotulo 5,020.00 fica em y=165 da figura
        double[] cal = Calibs(f)[z.Id];
        double preco = cal[1] + (200 + 165 - cal[0]) * (cal[3] - cal[1]) / (cal[2] - cal[0]);
        Assert.InRange(preco, 5018.0, 5022.0);
    }
}
