/*
 * Builds the heads-up panel as an ordered list of rows, each pairing a text with a font and a
 * colour, then either hands those rows to the hudColetado collector or measures and paints them in
 * a box beside the anchor rectangle. The rows follow a fixed sequence: title, active zone, mode,
 * per-zone list, either an error or the market block (spot, ZG, DEX, bias, coordinate, gex
 * settings, stale-scale watcher, data age, supports, resistances, largest GEX levels), and finally
 * hotkey help. The static name tables are read by position, so every index fed to them must stay
 * within their length.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GammaOverlayNative
{
    public partial class OverlayForm : Form
    {
        /// <summary>
        /// Indexed by instrumentIdx for the title row.
        /// </summary>
        private static readonly string[] Instruments = { "ES", "NQ", "RTY", "GC", "BTC", "ETH" };
        private static readonly double[] MinCycle = { 0, 5, 10, 20, 40, 80, 150 };
        private static readonly string[] EstiloNomes = { "continua", "tracejada", "pontilhada" };
        /// <summary>
        /// Read through ExpFor, FonteFor and ZgFor; each of those must return 0, 1 or 2 or the
        /// lookup throws.
        /// </summary>
        private static readonly string[] ExpNomes = { "BLENDED", "0DTE", "ALL" };
        private static readonly string[] FonteNomes = { "COMBINED", "ETF", "INDEX" };
        /// <summary>
        /// A single static client shared by every OverlayForm, so the 8-second timeout applies to
        /// every request made through it.
        /// </summary>
        private static readonly HttpClient httpVersao = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        /// <summary>
        /// Passed where numbers must format with a dot decimal separator whatever the user's
        /// culture; calls without it use the current culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Two ints kept in declaration order, X then Y.
        /// </summary>
        public struct POINT
        {
            public int X;
            public int Y;
            public POINT(int x, int y) { X = x; Y = y; }
        }

        /// <summary>
        /// Two ints kept in declaration order, width then height.
        /// </summary>
        public struct SIZE
        {
            public int cx;
            public int cy;
            public SIZE(int w, int h) { cx = w; cy = h; }
        }

        /// <summary>
        /// Holds the outcome of one feed request; Erro starts as an empty string so callers can
        /// test its Length without a null check.
        /// </summary>
        private class RespostaFeed
        {
            public FeedStatus Auth;
            public bool FezCheck;
            public bool Ok;
            public byte[] Json;
            public string Erro = "";
        }

        // Quando hudColetado nao eh null, DrawHud so ACUMULA as linhas de texto nessa
        // lista em vez de pintar g.
        private void DrawHud(Graphics g, Font fontMono, Font fontTitle, Rectangle anchor)
        {
            Color corAjuda = Color.FromArgb(150, 165, 185);
            // Each row is {string, Font, Color} in that order; the paint loop below casts by
            // position, so a row in any other shape throws there.
            var linhas = new List<object[]>();
            linhas.Add(new object[] { "GEX HUD  —  " + Instruments[instrumentIdx], fontTitle, Color.White });

            Zone ativa = ActiveZone();
            if (ativa != null)
            {
                string txtAtiva = I18n.T("hud.zona_ativa") + ativa.Id + " | " + ativa.Instrument + " | "
                    + ativa.Rect.Width + "x" + ativa.Rect.Height + "   (" + zones.Count + I18n.T("hud.zonas_sufixo") + ")";
                // Green when the active zone has a calibration entry, red otherwise.
                linhas.Add(new object[] { txtAtiva, fontMono, calibs.ContainsKey(ativa.Id) ? Program.Pos : Program.Neg });
            }

            string modo = ModeDescription();
            // The mode counts as special by comparing translated text, so it depends on
            // ModeDescription returning exactly the hud.mode_normal translation in normal mode.
            bool modoEspecial = modo != I18n.T("hud.mode_normal");
            linhas.Add(new object[] { I18n.T("hud.modo") + modo, fontMono, modoEspecial ? Program.AccentInteractive : Program.Pos });

            // The per-zone list appears only with two or more zones; the active zone takes the
            // accent colour even when uncalibrated.
            if (zones.Count > 1)
            {
                foreach (Zone z in zones)
                {
                    bool atual = z.Id == activeZone;
                    bool calibrada = calibs.ContainsKey(z.Id);
                    string txtZona = (atual ? " > " : "   ") + I18n.T("hud.zona") + z.Id + "  " + z.Instrument + "  "
                        + z.Rect.Width + "x" + z.Rect.Height + (calibrada ? "  ok" : I18n.T("hud.sem_calib"));
                    linhas.Add(new object[] { txtZona, fontMono, atual ? Program.AccentInteractive : calibrada ? Program.Pos : Program.Neg });
                }
                linhas.Add(new object[] { "   " + Hk(17) + " apaga todas e recria uma padrao", fontMono, corAjuda });
            }

            if (data.Error.Length > 0)
            {
                // The literal "loading..." is swapped for its translation; any other error text is
                // shown as is, and the whole market block is skipped.
                linhas.Add(new object[] { I18n.T("hud.erro") + (data.Error == "loading..." ? I18n.T("hud.carregando") : data.Error), fontMono, Program.Neg });
                if (Program.ModoDev)
                    linhas.Add(new object[] { "json: " + jsonPath, fontMono, Program.Dim });
            }
            else
            {
                // Percent distance of spot above ZG, e.g. spot 5000 and ZG 4950 give 50 / 5000 *
                // 100 = +1.00%; the spot > 0 guard avoids dividing by zero.
                double distZg = data.Spot > 0 ? (data.Spot - data.Zg) / data.Spot * 100 : 0;
                linhas.Add(new object[] { "spot   " + data.Spot.ToString("0.00") + "     ZG  " + data.Zg.ToString("0.00") + "   (" + distZg.ToString("+0.00;-0.00") + "%)", fontMono, Color.White });
                linhas.Add(new object[] { "ZG ETF " + data.ZgEtf.ToString("0.00") + "     ZG IDX " + data.ZgIdx.ToString("0.00"), fontMono, Program.ZgCol });
                linhas.Add(new object[] { "DEX    " + data.DexB.ToString("+0.00;-0.00") + "B", fontMono, data.DexB >= 0 ? Program.Pos : Program.Neg });
                linhas.Add(new object[] { "BIAS   " + data.BiasScore.ToString("+0;-0") + "  " + data.BiasSignal + "   OI " + data.OiSide, fontMono, data.BiasScore >= 0 ? Program.Pos : Program.Neg });
                // The component row shows only when there is entry text or a nonzero regime or
                // slope; nonzero V, E or O alone does not trigger it.
                if (data.BiasEntry.Length > 0 || data.BiasRegime != 0 || data.BiasSlope != 0)
                {
                    string componentes = "       R" + data.BiasRegime.ToString("+0;-0") + " S" + data.BiasSlope.ToString("+0;-0")
                        + " V" + data.BiasVxx.ToString("+0;-0") + " E" + data.BiasExh.ToString("+0;-0") + " O" + data.BiasOi.ToString("+0;-0")
                        + (data.BiasEntry.Length > 0 ? "   " + data.BiasEntry : "");
                    linhas.Add(new object[] { componentes, fontMono, Program.Dim });
                }

                // Coordenada da zona ativa: spot (com ou sem base), manual ou futuros.
                string coord = CoordinateFor(activeZone);
                // Falls back to the global data when there is no active zone or ZoneData gives
                // null.
                Inst inst = activeZone >= 0 ? ZoneData(activeZone) : null;
                if (inst == null) inst = data;
                string txtCoord;
                // The subtracted basis is futures spot minus cash spot, e.g. 5010 - 5000 shows
                // "base 10.00 pts".
                if (coord == "spot" && inst != null && inst.HasBasis)
                    txtCoord = "SPOT   (base " + (inst.Spot - inst.BasisSpot).ToString("0.00", Inv) + " pts subtraidos)";
                else if (coord == "spot")
                    txtCoord = "SPOT   (sem base no JSON - usando futuros)";
                else if (coord == "manual")
                    txtCoord = "MANUAL (ancorado no clique)";
                else
                    txtCoord = "FUTUROS" + (inst != null && inst.HasBasis ? "   (indice a vista " + inst.BasisSpot.ToString("0.00", Inv) + ")" : "");
                Zone zonaCoord = ZoneById(activeZone);
                if (zonaCoord != null && zonaCoord.CoordFixo)
                    txtCoord += "  [manual]";
                linhas.Add(new object[] { "coord  " + txtCoord, fontMono, Program.Dim });

                bool pregaoAberto = inst != null && inst.CashSessionOpen;
                string txtVxx = inst == null ? "" : pregaoAberto ? "   VXX " + inst.Vxx.ToString("+0.00;-0.00", Inv) + "%" : "   VXX OFF";
                // Red only while the cash session is open and VXX is positive by more than 0.001;
                // otherwise dim.
                Color corGex = pregaoAberto && inst != null && inst.Vxx >= 0 && Math.Abs(inst.Vxx) > 0.001 ? Program.Neg : Program.Dim;
                linhas.Add(new object[] { "gex    " + ExpNomes[ExpFor(activeZone)] + " | fonte " + FonteNomes[FonteFor(activeZone)] + " | ZG " + FonteNomes[ZgFor(activeZone)] + txtVxx, fontMono, corGex });

                // Counts zones whose watcher flags a changed scale; any such zone turns the row
                // red.
                int mudadas = 0;
                foreach (Zone z in zones)
                    if (V(z.Id).Stale) mudadas++;
                string txtVigia = mudadas <= 0 ? "ok em " + zones.Count + " zona(s)" : mudadas + " zona(s) com escala mudada";
                linhas.Add(new object[] { "vigia  " + txtVigia + " | liquidez " + (ShowLiqFor(activeZone) ? "on" : "off"), fontMono, mudadas > 0 ? Program.Neg : Program.Dim });

                // Idade do dado: hora de gravacao do arquivo ou do ultimo feed recebido.
                string idade = "";
                // Stays -1 when there is no usable timestamp for the current source, which keeps
                // the stale check below false.
                double minutos = -1;
                if (dataSource == "arquivo" && mtimeCarregado > DateTime.MinValue)
                {
                    minutos = (DateTime.Now - mtimeCarregado).TotalMinutes;
                    idade = " | gravado " + mtimeCarregado.ToString("HH:mm:ss") + " (" + (int)minutos + " min)";
                }
                else if (dataSource == "feed" && ultimoFeedOk > DateTime.MinValue)
                {
                    minutos = (DateTime.Now - ultimoFeedOk).TotalMinutes;
                    idade = " | recebido " + ultimoFeedOk.ToString("HH:mm:ss") + " (" + (int)minutos + " min)";
                }
                // Stale after three refresh intervals but never under 3 minutes: refreshSeconds
                // 120 gives 6 minutes, while 30 gives 1.5, raised to 3.
                bool parado = minutos > Math.Max(3.0, refreshSeconds * 3.0 / 60.0);
                if (parado)
                    idade += "  " + I18n.T("hud.dado_parado");
                linhas.Add(new object[] { "fonte  " + NomeFonte() + idade, fontMono, parado ? Program.Neg : dataSource == "feed" ? Program.Pos : Program.Dim });
                // Empty rows are spacers: the paint loop skips drawing them but they still take a
                // row of height.
                linhas.Add(new object[] { "", fontMono, Program.Dim });

                linhas.Add(new object[] { I18n.T("hud.suportes"), fontMono, Program.Pos });
                foreach (Sr sup in data.Sup)
                    linhas.Add(new object[] { string.Format("  {0}  {1,9:0.00}   {2,9}", sup.Label, sup.Price, Program.Fmt(Program.DisplayDollars(sup.GexValue, sup.Price))), fontMono, Color.White });
                linhas.Add(new object[] { I18n.T("hud.resistencias"), fontMono, Program.Neg });
                foreach (Sr res in data.Res)
                    linhas.Add(new object[] { string.Format("  {0}  {1,9:0.00}   {2,9}", res.Label, res.Price, Program.Fmt(Program.DisplayDollars(res.GexValue, res.Price))), fontMono, Color.White });
                linhas.Add(new object[] { "", fontMono, Program.Dim });

                linhas.Add(new object[] { I18n.T("hud.maiores_gex"), fontMono, Program.ZgCol });
                List<Lvl> niveis = NiveisAtivos(activeZone);
                // Sorts descending by absolute Value * Price so the largest dollar exposures come
                // first, then keeps at most six.
                niveis.Sort((a, b) => Math.Abs(b.Value * b.Price).CompareTo(Math.Abs(a.Value * a.Price)));
                int qtd = Math.Min(6, niveis.Count);
                for (int i = 0; i < qtd; i++)
                {
                    double dolares = Program.DisplayDollars(niveis[i].Value, niveis[i].Price);
                    // Colour follows the sign of the displayed dollar value, not the raw Value.
                    linhas.Add(new object[] { string.Format("  {0,9:0.00}   {1,9}", niveis[i].Price, Program.Fmt(dolares)), fontMono, dolares >= 0 ? Program.Pos : Program.Neg });
                }
                linhas.Add(new object[] { "", fontMono, Program.Dim });
                linhas.Add(new object[] { "ET " + data.Ts + "   " + I18n.T("hud.local") + data.LoadedAt.ToString("HH:mm:ss") + ")", fontMono, Program.Dim });
            }

            // Ajuda de teclas.
            linhas.Add(new object[] { Hk(11) + I18n.T("hud.ajuda_zona") + Hk(12) + I18n.T("hud.ajuda_troca_zona"), fontMono, corAjuda });
            linhas.Add(new object[] { Hk(3) + I18n.T("hud.ajuda_ativo") + Hk(4) + I18n.T("hud.ajuda_recarrega"), fontMono, corAjuda });
            linhas.Add(new object[] { Hk(5) + I18n.T("hud.ajuda_move") + HudSelLabel(), fontMono, corAjuda });
            linhas.Add(new object[] { Hk(6) + I18n.T("hud.ajuda_calibra") + (calibs.ContainsKey(activeZone) ? "  (ok)" : "") + "   |   " + Hk(7) + I18n.T("hud.ajuda_alinha"), fontMono, corAjuda });
            linhas.Add(new object[] { Hk(8) + I18n.T("hud.ajuda_coord"), fontMono, corAjuda });
            linhas.Add(new object[] { Hk(9) + I18n.T("hud.ajuda_ancora"), fontMono, corAjuda });
            // Shows the per-zone minimum in billions when set above zero, otherwise the translated
            // auto label.
            string filtro = GexMinFor(activeZone) > 0 ? GexMinFor(activeZone).ToString("0", Inv) + "B" : I18n.T("hud.auto");
            linhas.Add(new object[] { Hk(10) + I18n.T("hud.ajuda_filtro") + filtro + I18n.T("hud.ajuda_escala") + NomeEscala(BarScaleModoFor(activeZone)), fontMono, corAjuda });
            linhas.Add(new object[] { Hk(21) + I18n.T("hud.ajuda_config"), fontMono, Program.AccentInteractive });
            linhas.Add(new object[] { Hk(1) + I18n.T("hud.ajuda_click") + Hk(2) + I18n.T("hud.ajuda_sair"), fontMono, corAjuda });

            // Collect mode returns before any measuring or drawing, so g is not touched on this
            // path.
            if (hudColetado != null)
            {
                hudColetado.AddRange(linhas);
                return;
            }

            // Row height is a fixed 18 px regardless of font size; pad surrounds the text on all
            // sides.
            int pad = 12;
            int altLinha = 18;
            float largura = 0;
            foreach (object[] item in linhas)
                largura = Math.Max(largura, g.MeasureString((string)item[0], (Font)item[1]).Width);
            // The box sits 30 px right of and 60 px below the anchor's top-left corner.
            int x = anchor.Left + 30;
            int y = anchor.Top + 60;
            // Height example: 30 rows give 30 * 18 + 2 * 12 = 564 px.
            Rectangle caixa = new Rectangle(x, y, (int)largura + pad * 2, linhas.Count * altLinha + pad * 2);
            // Alpha 232 keeps the dark background nearly opaque so text stays readable over the
            // chart.
            using (SolidBrush fundo = new SolidBrush(Color.FromArgb(232, 8, 10, 16)))
                g.FillRectangle(fundo, caixa);
            using (Pen borda = new Pen(Color.FromArgb(200, Program.Accent), 1f))
                g.DrawRectangle(borda, caixa);

            int ty = y + pad;
            foreach (object[] item in linhas)
            {
                string texto = (string)item[0];
                if (texto.Length > 0)
                {
                    // A brush is created and disposed per row because each row carries its own
                    // colour.
                    using (SolidBrush pincel = new SolidBrush((Color)item[2]))
                        g.DrawString(texto, (Font)item[1], pincel, x + pad, ty);
                }
                ty += altLinha;
            }
        }
    }
}
