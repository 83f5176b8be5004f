using System.Collections.Generic;

namespace GammaOverlayNative
{
    internal class OcrData
    {
        public bool Ok;
        public int Width;
        public int Height;
        public string Error = "";
        public List<OcrLine> Lines = new List<OcrLine>();
    }

    internal class OcrLine
    {
        // bounding box na resolucao atual do screenshot
        public double X, Y, W, H;
        public string Text = "";
    }

    // Resultado do ajuste da reta preco -> Y da escada de precos: y = A * preco + B.
    internal class FitResult
    {
        // preco previsto NESTE Y a partir da reta
        public double PriceAtY(double y)
        {
            // A zero slope cannot be inverted, so 0 is returned as a price that is never valid.
            if (A == 0) return 0;
            // This inverts y = A*price + B; for example A = -2, B = 10000, y = 6000 gives price
            // 2000.
            return (y - B) / A;
        }

        public bool Ok;
        public double A;              // pixels por ponto de preco
        public double B;              // Y (pixel) onde o preco vale 0
        public int Used;              // linhas usadas no ajuste
        public int Inliers;
        public double MaxResidualPx;
        public bool TemTag;
        public double TagPrice;
        public double TagY;
        public double PassoGrade;     // passo da grade de precos
    }
}
