/*
 * Saves and loads screen zones and their price calibrations, maps between price and screen Y,
 * resolves each zone's display options, reads a symbol from a window title, records aliases,
 * computes the basis, and builds the support zip. LoadCalib fills zones, calibs, offsetPx,
 * anchorPx and panoAnchorPx, all keyed by zone ID, and SaveCalib writes the same collections back.
 * MapY and PriceAtY both read calibs[zoneId] as a two-point line [y1, p1, y2, p2]. Each *For
 * accessor finds the zone with ZoneById and uses the form-wide field when the zone is missing or
 * its own value is unset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using WinForms = System.Windows.Forms;
using WRT = WinRT;

namespace GammaOverlayNative;

public partial class OverlayForm : Form
{
    /// <summary>
    /// The files are gathered into a temporary folder, written to a zip on the Desktop, and the
    /// folder is then deleted. Any exception is logged and shown in an error box. Files already
    /// copied by then stay in the temporary folder.
    /// </summary>
    private void ExportarDiagnostico()
    {
        // Pacote de suporte: um .zip com o que todo problema precisa
        try
        {
            // GerarDiagnostico may return null or a missing path. The report is copied only when
            // the file exists, so the zip can be built without it.
            string diag = GerarDiagnostico();
            // One stamp names both the temporary folder and the zip, so the two always match. A
            // second export within the same second reuses the folder, and the copies overwrite
            // because of the true flag.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string pasta = Path.Combine(Path.GetTempPath(), "gob-diag-" + stamp);
            Directory.CreateDirectory(pasta);
            if (diag != null && File.Exists(diag))
                File.Copy(diag, Path.Combine(pasta, "diagnostico.txt"), true);
            if (File.Exists(Program.LogPath)) File.Copy(Program.LogPath, Path.Combine(pasta, "overlay-native.log"), true);
            // OCR frames (all recent ones), to help diagnose reading issues
            foreach (string f in Directory.GetFiles(Program.BaseDir, "ocr-debug*.png"))
                File.Copy(f, Path.Combine(pasta, Path.GetFileName(f)), true);
            // These four names are relative to BaseDir. Any that do not exist are skipped rather
            // than failing the export.
            foreach (string f in new[] { CalibFile, "config.json", PrefsFile, "aliases.json" })
            {
                string src = Path.Combine(Program.BaseDir, f);
                if (!File.Exists(src)) continue;
                // config.json is rewritten with some values masked. The other files are copied
                // byte for byte.
                if (string.Equals(f, "config.json", StringComparison.OrdinalIgnoreCase))
                {
                    // Sem e-mail nem ID de maquina no pacote
                    string cfg = File.ReadAllText(src);
                    // The regex replaces the string value of any "feedEmail", "machineId" or
                    // "email" key. For example, "machineId" : "abc" becomes
                    // "machineId":"(omitido)". Key matching is case-sensitive, and only values
                    // with no embedded quote match.
                    cfg = Regex.Replace(cfg, "\"(feedEmail|machineId|email)\"\\s*:\\s*\"[^\"]*\"",
                                        "\"$1\":\"(omitido)\"");
                    File.WriteAllText(Path.Combine(pasta, f), cfg);
                }
                else File.Copy(src, Path.Combine(pasta, f), true);
            }
            // The readme lists the files so the person receiving the zip knows what each one
            // holds.
            string leia = Path.Combine(pasta, "LEIA-ME.txt");
            File.WriteAllText(leia, "GammaOrderBook - support package / pacote de diagnostico\n" +
                "Generated / gerado em: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n\n" +
                "Send THIS .zip to support. / Envie ESTE .zip para o suporte.\n\n" +
                "  diagnostico.txt      environment, zones, calibration\n" +
                "  overlay-native.log   what the app did (title, card, basis, scale)\n" +
                "  ocr-debug-*.png      exactly what the OCR saw on screen\n" +
                "  calibration.json     zones, coordinates, alignment\n" +
                "  config.json          settings (e-mail and machine ID removed)\n" +
                "  prefs.json / aliases.json\n");
            // If the Desktop path is empty or does not exist, the zip goes to BaseDir instead.
            string area = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(area) || !Directory.Exists(area)) area = Program.BaseDir;
            string zip = Path.Combine(area, "GammaOrderBook-diagnostico-" + stamp + ".zip");
            // ZipFile.CreateFromDirectory throws when the destination already exists, so an older
            // zip with the same name is removed first.
            if (File.Exists(zip)) File.Delete(zip);
            ZipFile.CreateFromDirectory(pasta, zip);
            // A failed cleanup is ignored, because the zip already exists and is still reported.
            try { Directory.Delete(pasta, true); } catch { }
            Program.Log("diagnostico EXPORTADO: " + zip);
            // "/select," opens Explorer with the new zip highlighted. If Explorer cannot be
            // started, the success message still appears.
            try { Process.Start("explorer.exe", "/select,\"" + zip + "\""); } catch { }
            MessageBox.Show(I18n.T("m.diag_zip_ok") + "\n" + zip + "\n\n" + I18n.T("m.diag_zip_envie"),
                ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // The log gets the full exception text, while the message box shows only ex.Message.
            Program.Log("exportar diagnostico FALHOU: " + ex);
            MessageBox.Show(I18n.T("m.diag_erro") + ex.Message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Returns the confirmed price, or -1 when the dialog closes without OK, so callers must treat
    /// -1 as a cancel. The ready-made Handle is used for the window style changes.
    /// </summary>
    private double AskPrice(string titulo, double sugestao)
    {
        // Dialogo modal: enquanto ele esta aberto, o overlay fica transparente ao mouse
        // (WS_EX_TRANSPARENT) e sai do TopMost, para o prompt aparecer por cima.
        long ew = GetStyle(Handle).ToInt64();
        // Sets WS_EX_TRANSPARENT on the extended style, keeping the other bits, and clears only
        // that bit again in finally.
        SetStyle(Handle, (IntPtr)(ew | WS_EX_TRANSPARENT));
        // Dropping TopMost lets the modal dialog appear above the overlay.
        TopMost = false;
        try
        {
            using var dlg = new PriceDialog(titulo, sugestao);
            // -1 is the cancel marker. A real price of -1 cannot be told apart from a cancel.
            return dlg.ShowDialog() == DialogResult.OK ? dlg.Value : -1;
        }
        finally
        {
            // The finally block runs even if the dialog throws. It always sets TopMost back to
            // true, whatever it was before.
            TopMost = true;
            // The style is read again here so that only the transparent bit is cleared from the
            // current value. Any other bits changed meanwhile are kept.
            long ew2 = GetStyle(Handle).ToInt64();
            SetStyle(Handle, (IntPtr)(ew2 & ~WS_EX_TRANSPARENT));
            // The overlay is redrawn once it takes mouse input again.
            Redraw();
        }
    }
    /// <summary>
    /// Returns the property as a double only when it is a JSON number that fits. A missing key, a
    /// string such as "5", or null all yield padrao.
    /// </summary>
    private static double OpcaoD(JsonElement e, string k, double padrao)
    {
        return e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : padrao;
    }
    /// <summary>
    /// Returns the property only when it is a JSON string. A missing key, a JSON null or any other
    /// kind yields padrao.
    /// </summary>
    private static string OpcaoS(JsonElement e, string k, string padrao)
    {
        return e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : padrao;
    }
    /// <summary>
    /// Builds the zone's "opts" JSON object. Empty strings and negative numbers are left out, so
    /// LoadCalib keeps the zone's defaults for them. For example, Fonte "x" and BarScale 2, with
    /// all else unset, give {"fonte":"x","barScale":2}.
    /// </summary>
    private string OpcoesDaZona(Zone z)
    {
        var sb = new System.Text.StringBuilder();
        // S and N share sb, and each puts a comma before every entry after the first. String
        // values are appended exactly as stored.
        void S(string k, string v) { if (string.IsNullOrEmpty(v)) return; if (sb.Length > 0) sb.Append(','); sb.Append('"').Append(k).Append("\":\"").Append(v).Append('"'); }
        // "0.######" keeps at most six decimals and no trailing zeros, so 0.1234567 is written as
        // 0.123457 and 2.0 as 2.
        void N(string k, double v) { if (v < 0) return; if (sb.Length > 0) sb.Append(','); sb.Append('"').Append(k).Append("\":").Append(v.ToString("0.######", Inv)); }
        // These keys must match the names LoadCalib reads from "opts". A renamed key would make
        // that setting reset to its default on the next load.
        S("expiracao", z.Expiracao); S("fonte", z.Fonte); S("zgModo", z.ZgModo); S("srEstilo", z.SrEstilo); S("rotuloCor", z.RotuloCorZ); S("panoRotCor", z.PanoRotCorZ);
        N("barScale", z.BarScale); N("gexMin", z.GexMin); N("panoMin", z.PanoMin); N("mostraBarras", z.MostraBarras);
        N("mostraPano", z.MostraPano); N("mostraLiquidez", z.MostraLiquidez); N("mostraSr", z.MostraSr); N("mostraBias", z.MostraBias);
        N("rotuloFundo", z.RotuloFundoZ); N("rotuloFonte", z.RotuloFonteZ); N("barEsp", z.BarEspZ); N("panoEsp", z.PanoEspZ);
        N("largBar", z.LargBarZ); N("largPano", z.LargPanoZ); N("panoRotFundo", z.PanoRotFundoZ); N("panoRotFonte", z.PanoRotFonteZ);
        // A zone with no overrides produces "{}".
        return "{" + sb.ToString() + "}";
    }
    /// <summary>
    /// Writes the whole calibration file at once, replacing what was there. Any failure is only
    /// logged, so the file on disk stays as it was.
    /// </summary>
    private void SaveCalib()
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            // The "version" value is written but LoadCalib does not read it. Instead, LoadCalib
            // tells old formats apart by their keys.
            sb.Append("{\"version\":3,\"zones\":[");
            bool first = true;
            foreach (var z in zones)
            {
                if (!first) sb.Append(',');
                first = false;
                // Rect values are ints, so the zone geometry keeps its pixels exactly.
                sb.Append("{\"id\":").Append(z.Id)
                  .Append(",\"x\":").Append(z.Rect.X).Append(",\"y\":").Append(z.Rect.Y)
                  .Append(",\"w\":").Append(z.Rect.Width).Append(",\"h\":").Append(z.Rect.Height)
                  .Append(",\"instrument\":\"").Append(z.Instrument).Append("\"");
                // Coordinate is written only when it is not empty. The loader defaults it back to
                // "".
                if (z.Coordinate.Length > 0) sb.Append(",\"coordinate\":\"").Append(z.Coordinate).Append("\"");
                // coordFixo is written only when it is true. When it is absent, the loader keeps
                // the Zone default.
                if (z.CoordFixo) sb.Append(",\"coordFixo\":true");
                sb.Append(",\"opts\":").Append(OpcoesDaZona(z));
                sb.Append("}");
            }
            sb.Append("],\"calibrations\":[");
            bool cfirst = true; int savedCals = 0;
            // Each calibs value is four doubles: y1, p1, y2 and p2. These are the two reference
            // points MapY interpolates between.
            foreach (var kv in calibs)  // chave = ID da ZONA
            {
                if (!cfirst) sb.Append(',');
                cfirst = false; savedCals++;
                sb.Append("{\"zone\":").Append(kv.Key);
                sb.Append(",\"y1\":").Append(kv.Value[0].ToString("0.######", Inv));
                sb.Append(",\"p1\":").Append(kv.Value[1].ToString("0.######", Inv));
                sb.Append(",\"y2\":").Append(kv.Value[2].ToString("0.######", Inv));
                sb.Append(",\"p2\":").Append(kv.Value[3].ToString("0.######", Inv));
                // offsetPx is always written, as 0 when the zone has none. On load, offsets of
                // 0.001 or less in absolute value are dropped.
                double off = offsetPx.TryGetValue(kv.Key, out var oo) ? oo : 0;
                sb.Append(",\"offsetPx\":").Append(off.ToString("0.######", Inv));
                // Anchors are written only for zones that have them, so none is invented on
                // reload.
                if (anchorPx.TryGetValue(kv.Key, out var ax)) sb.Append(",\"anchorX\":").Append(ax.ToString("0.######", Inv));
                if (panoAnchorPx.TryGetValue(kv.Key, out var pax)) sb.Append(",\"panoAnchorX\":").Append(pax.ToString("0.######", Inv));
                sb.Append('}');
            }
            sb.Append("]}");
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(Path.Combine(Program.BaseDir, CalibFile), sb.ToString(), new UTF8Encoding(false));
            Program.Log("calibration.json salvo (" + zones.Count + " zona(s), " + savedCals + " calibrada(s))");
        }
        catch (Exception ex) { Program.Log("erro ao salvar calibracao: " + ex.Message); }
    }

    /// <summary>
    /// Does nothing when the file is absent. It appends to zones and fills the calibration
    /// dictionaries without clearing them first. A parse or read error is logged and leaves
    /// whatever was added before the failure.
    /// </summary>
    private void LoadCalib()
    {
        string path = Path.Combine(Program.BaseDir, CalibFile);
        if (!File.Exists(path)) return;
        try
        {
            using (var doc = JsonDocument.Parse(File.ReadAllBytes(path)))
            {
                var root = doc.RootElement;
                if (root.TryGetProperty("zones", out var zs) && zs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var ze in zs.EnumerateArray())
                    {
                        // Entries that are not JSON objects are skipped.
                        if (ze.ValueKind != JsonValueKind.Object) continue;
                        // Missing fields default to id 0 and a 0,0,0,0 rect, and the instrument
                        // defaults to the currently selected entry of Instruments.
                        var z = new Zone
                        {
                            Id = (int)JsonIn.Num(ze, "id", 0),
                            Rect = new Rectangle((int)JsonIn.Num(ze, "x", 0), (int)JsonIn.Num(ze, "y", 0),
                                                 (int)JsonIn.Num(ze, "w", 0), (int)JsonIn.Num(ze, "h", 0)),
                            Instrument = JsonIn.Str(ze, "instrument", Instruments[instrumentIdx]),
                            Coordinate = JsonIn.Str(ze, "coordinate", "")
                        };
                        // coordFixo becomes true for a JSON true or for the string "true" in any
                        // case, and false for anything else. When the key is absent, the default
                        // is kept.
                        if (ze.TryGetProperty("coordFixo", out var cf))
                            z.CoordFixo = cf.ValueKind == JsonValueKind.True ||
                                (cf.ValueKind == JsonValueKind.String && string.Equals(cf.GetString(), "true", StringComparison.OrdinalIgnoreCase));
                        // Opcoes proprias desta zona (opts) - ausente = segue o padrao global
                        if (ze.TryGetProperty("opts", out var op) && op.ValueKind == JsonValueKind.Object)
                        {
                            // Every opts key falls back to the zone's current value, so a missing
                            // key leaves that setting at its Zone default.
                            z.Expiracao = OpcaoS(op, "expiracao", z.Expiracao);
                            z.Fonte = OpcaoS(op, "fonte", z.Fonte);
                            z.ZgModo = OpcaoS(op, "zgModo", z.ZgModo);
                            z.SrEstilo = OpcaoS(op, "srEstilo", z.SrEstilo);
                            z.RotuloCorZ = OpcaoS(op, "rotuloCor", z.RotuloCorZ);
                            z.PanoRotCorZ = OpcaoS(op, "panoRotCor", z.PanoRotCorZ);
                            // Casting to int truncates, so a stored 1.9 becomes 1.
                            z.BarScale = (int)OpcaoD(op, "barScale", z.BarScale);
                            z.GexMin = OpcaoD(op, "gexMin", z.GexMin);
                            z.PanoMin = OpcaoD(op, "panoMin", z.PanoMin);
                            z.MostraBarras = (int)OpcaoD(op, "mostraBarras", z.MostraBarras);
                            z.MostraPano = (int)OpcaoD(op, "mostraPano", z.MostraPano);
                            z.MostraLiquidez = (int)OpcaoD(op, "mostraLiquidez", z.MostraLiquidez);
                            z.MostraSr = (int)OpcaoD(op, "mostraSr", z.MostraSr);
                            z.MostraBias = (int)OpcaoD(op, "mostraBias", z.MostraBias);
                            z.RotuloFundoZ = (int)OpcaoD(op, "rotuloFundo", z.RotuloFundoZ);
                            z.RotuloFonteZ = OpcaoD(op, "rotuloFonte", z.RotuloFonteZ);
                            z.BarEspZ = OpcaoD(op, "barEsp", z.BarEspZ);
                            z.PanoEspZ = OpcaoD(op, "panoEsp", z.PanoEspZ);
                            z.LargBarZ = OpcaoD(op, "largBar", z.LargBarZ);
                            z.LargPanoZ = OpcaoD(op, "largPano", z.LargPanoZ);
                            z.PanoRotFundoZ = (int)OpcaoD(op, "panoRotFundo", z.PanoRotFundoZ);
                            z.PanoRotFonteZ = OpcaoD(op, "panoRotFonte", z.PanoRotFonteZ);
                        }
                        zones.Add(z);
                        // nextZoneId stays above every loaded ID. For example, loading IDs 3 and 7
                        // leaves it at least 8.
                        if (z.Id >= nextZoneId) nextZoneId = z.Id + 1;
                        Program.Log(string.Format(Inv, "zona {0} carregada: {1} | ativo {2}", z.Id, z.Rect, z.Instrument));
                    }
                }
                if (root.TryGetProperty("calibrations", out var cs) && cs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var ce in cs.EnumerateArray())
                    {
                        if (ce.ValueKind != JsonValueKind.Object) continue;
                        // Versao 2: chave "zone" (ID da zona). Versao 1: "monitorIndex" (migra).
                        int zid = ce.TryGetProperty("zone", out _)
                                  ? (int)JsonIn.Num(ce, "zone", 0)
                                  : (int)JsonIn.Num(ce, "monitorIndex", 0);
                        // The values are kept in the order y1, p1, y2, p2, which is the order MapY
                        // and PriceAtY index.
                        double[] vals = { JsonIn.Num(ce, "y1", 0), JsonIn.Num(ce, "p1", 0), JsonIn.Num(ce, "y2", 0), JsonIn.Num(ce, "p2", 0) };
                        // Equal prices would mean dividing by zero when mapping. Such an entry is
                        // skipped whole, including its offset and anchors.
                        if (Math.Abs(vals[3] - vals[1]) < 1e-9) continue;
                        // When no zone has this ID, a zone is created. Its rect is monitors[zid]
                        // if that index exists, and primary otherwise.
                        if (ZoneById(zid) == null)
                        {
                            // Migracao de v1: cria a zona a partir do monitor que a calibracao usava
                            var nz = new Zone { Id = zid,
                                Rect = (zid >= 0 && zid < monitors.Count) ? monitors[zid] : primary,
                                Instrument = Instruments[instrumentIdx] };
                            zones.Add(nz);
                            if (zid >= nextZoneId) nextZoneId = zid + 1;
                            Program.Log("migrado: monitor " + zid + " -> zona " + zid);
                        }
                        // A later entry with the same zone ID overwrites an earlier one.
                        calibs[zid] = vals;
                        double off = JsonIn.Num(ce, "offsetPx", 0);
                        if (Math.Abs(off) > 0.001) offsetPx[zid] = off;
                        // Anchors are kept only when they are JSON numbers. Anything else leaves
                        // the zone without an anchor.
                        if (ce.TryGetProperty("anchorX", out var axe) && axe.ValueKind == JsonValueKind.Number)
                            anchorPx[zid] = axe.GetDouble();
                        if (ce.TryGetProperty("panoAnchorX", out var paxe) && paxe.ValueKind == JsonValueKind.Number)
                            panoAnchorPx[zid] = paxe.GetDouble();
                    }
                }
            }
            // The first zone becomes active. It is checked again at the end in case deduplication
            // removed it.
            if (zones.Count > 0) activeZone = zones[0].Id;

            // Saneamento: zona duplicada renderizava dois livros iguais.
            // Nunca carrega zona duplicada (mesmo rect dentro de 40px).
            var dedup = new List<Zone>();
            // Each zone is compared only with the zones already kept. It is dropped when X, Y,
            // width and height each differ by 40 or less. For example, 0,0,1920,1080 kept first
            // makes 30,10,1900,1080 a duplicate, and the earlier zone wins.
            foreach (var z in zones)
            {
                bool dup = false;
                foreach (var d in dedup)
                {
                    if (Math.Abs(d.Rect.X - z.Rect.X) <= 40 && Math.Abs(d.Rect.Y - z.Rect.Y) <= 40
                        && Math.Abs(d.Rect.Width - z.Rect.Width) <= 40 && Math.Abs(d.Rect.Height - z.Rect.Height) <= 40)
                    { dup = true; break; }
                }
                if (dup)
                {
                    Program.Log("zona " + z.Id + " descartada ao carregar: duplicata de outra zona");
                    // The dropped zone's calibration, offset and anchors are removed under its ID.
                    calibs.Remove(z.Id); offsetPx.Remove(z.Id); anchorPx.Remove(z.Id); panoAnchorPx.Remove(z.Id);
                }
                else dedup.Add(z);
            }
            // The list is replaced only when something was dropped.
            if (dedup.Count != zones.Count) { zones = dedup; Program.Log("saneamento: " + zones.Count + " zona(s) unica(s) apos remover duplicatas"); }

            // Calibracoes orfas: chaves que NAO sao zona real sao removidas ao carregar.
            var ghosts = new List<int>();
            // The orphan IDs are collected first, because calibs cannot be changed while its keys
            // are being enumerated.
            foreach (int zid in calibs.Keys)
                if (ZoneById(zid) == null) ghosts.Add(zid);
            foreach (int zid in ghosts)
            {
                // Orphans are also removed from vigias, which is cleared only in this step.
                calibs.Remove(zid); vigias.Remove(zid);
                offsetPx.Remove(zid); anchorPx.Remove(zid); panoAnchorPx.Remove(zid);
                Program.Log("calibracao orfa da zona " + zid + " removida");
            }
            // If the active zone was dropped by deduplication, the first remaining zone becomes
            // active.
            if (zones.Count > 0 && ZoneById(activeZone) == null) activeZone = zones[0].Id;
            Program.Log(string.Format(Inv, "calibracao: {0} zona(s), {1} calibrada(s), ativa={2}",
                zones.Count, calibs.Count, activeZone));
        }
        catch (Exception ex) { Program.Log("calibration.json invalido: " + ex.Message); }
    }

    /// <summary>
    /// Solves the line through (p1, y1) and (p2, y2). For example, y1=100, p1=5000, y2=300, p2=4990
    /// gives scale -20 and intercept 100100, so price 4995 maps to y=200. It returns false with y=0
    /// when there is no calibration or the two prices are nearly equal.
    /// </summary>
    private bool MapY(int zoneId, double price, out double y)
    {
        y = 0; if (!calibs.TryGetValue(zoneId, out var c)) return false;
        if (Math.Abs(c[3] - c[1]) < 1e-9) return false;
        double scale = (c[2] - c[0]) / (c[3] - c[1]);
        double intercept = c[0] - scale * c[1];
        y = scale * price + intercept; return true;
    }

    // ----- por zona (override por zona = prioridade maxima; global = fallback) -----
    private string CoordinateFor(int zoneId)
    {
        var z = ZoneById(zoneId);
        // A non-empty zone Coordinate wins. Otherwise the global coordinateMode is used.
        return (z != null && z.Coordinate.Length > 0) ? z.Coordinate : coordinateMode;
    }
    /// <summary>
    /// The zone's string is passed, or "" when no zone has this ID, together with the global mode.
    /// Opcoes.Exp picks between them.
    /// </summary>
    private int ExpFor(int zoneId) { var z = ZoneById(zoneId); return Opcoes.Exp(z != null ? z.Expiracao : "", expiracaoModo); }
    private int FonteFor(int zoneId) { var z = ZoneById(zoneId); return Opcoes.Fonte(z != null ? z.Fonte : "", fonteGex); }
    /// <summary>
    /// The zg mode is resolved through Opcoes.Fonte, with zgModo as the global value.
    /// </summary>
    private int ZgFor(int zoneId) { var z = ZoneById(zoneId); return Opcoes.Fonte(z != null ? z.ZgModo : "", zgModo); }
    // Valor negativo na zona = sem valor customizado -> usa o global
    private double GexMinFor(int zoneId) { var z = ZoneById(zoneId); return (z != null && z.GexMin >= 0) ? z.GexMin : gexMinB; }
    /// <summary>
    /// As with GexMinFor, a negative zone value means it is unset and panoMinB is used.
    /// </summary>
    private double PanoMinFor(int zoneId) { var z = ZoneById(zoneId); return (z != null && z.PanoMin >= 0) ? z.PanoMin : panoMinB; }
    // filtro por zona. >0 = corte manual usado como esta; senao, corte automatico
    // de 5% da maior barra (em bilhoes), com minimo de 0,01.
    private double FiltroEfetivoB(List<BarRow> rows, int zoneId)
    {
        // A zone GexMin of 0 overrides the global value but then counts as automatic, because only
        // values above 0 are used directly.
        double gm = GexMinFor(zoneId);
        if (gm > 0) return gm;
        double maior = 0;
        if (rows != null) foreach (var r in rows) { double us = Math.Abs(r.Total); if (us > maior) maior = us; }
        if (maior <= 0) return 0;
        // The factor 1e-9 converts to billions, and 5% of the largest bar is taken. For example, a
        // largest |Total| of 3e9 gives 0.15, while 1e8 gives 0.005, which is raised to 0.01. Null
        // or empty rows return 0 earlier.
        return Math.Max(maior * 1e-9 * 0.05, 0.01);
    }
    private double FiltroEfetivoPanoB(List<BarRow> rows, int zoneId)
    {
        double pm = PanoMinFor(zoneId);
        if (pm > 0) return pm;
        // With no positive panorama minimum, the panorama uses the same cutoff as the bars.
        return FiltroEfetivoB(rows, zoneId); // padrao: usa o filtro automatico/manual das barras
    }
    private int BarScaleModoFor(int zoneId)
    {
        var z = ZoneById(zoneId);
        // A negative zone BarScale means it is unset, so barScaleModo is used.
        return (z != null && z.BarScale >= 0) ? z.BarScale : barScaleModo;
    }
    private bool ShowBarsFor(int zoneId)
    {
        var z = ZoneById(zoneId);
        // Only 1 turns bars on. Any other non-negative zone value turns them off, while a negative
        // value defers to showBars.
        return (z != null && z.MostraBarras >= 0) ? z.MostraBarras == 1 : showBars;
    }
    private bool ShowPanoFor(int zoneId)
    {
        var z = ZoneById(zoneId);
        return (z != null && z.MostraPano >= 0) ? z.MostraPano == 1 : showPanorama;
    }
    private bool ShowLiqFor(int zoneId)
    {
        var z = ZoneById(zoneId);
        return (z != null && z.MostraLiquidez >= 0) ? z.MostraLiquidez == 1 : showLiquidez;
    }
    private bool ShowSrFor(int zoneId)
    {
        var z = ZoneById(zoneId);
        return (z != null && z.MostraSr >= 0) ? z.MostraSr == 1 : showSr;
    }
    private int SrEstiloFor(int zoneId)
    {
        var z = ZoneById(zoneId);
        if (z != null && z.SrEstilo.Length > 0)
            return z.SrEstilo == "dashed" ? 1 : (z.SrEstilo == "dotted" ? 2 : 0);
        return srEstiloModo;  // 0 solida (padrao), 1 tracejada, 2 pontilhada
    }
    private bool ShowBiasFor(int zoneId)
    {
        var z = ZoneById(zoneId);
        return (z != null && z.MostraBias >= 0) ? z.MostraBias == 1 : showBiasBox;
    }
    // Cores do texto (barras e linhas), via hex da paleta
    private Color CorGexEtfPos { get { return CorDoTexto(gexCorEtfPos, Program.Pos); } }
    /// <summary>
    /// When a palette hex is empty or not valid RRGGBB, the matching Program color is used.
    /// </summary>
    private Color CorGexEtfNeg { get { return CorDoTexto(gexCorEtfNeg, Program.Neg); } }
    private Color CorGexIdxPos { get { return CorDoTexto(gexCorIdxPos, Program.IdxPos); } }
    private Color CorGexIdxNeg { get { return CorDoTexto(gexCorIdxNeg, Program.IdxNeg); } }

    private bool RotuloFundoFor(int zoneId)
    {
        var z = ZoneById(zoneId);
        // Same rule as the show flags: 1 means on, other non-negative values mean off, and
        // negative means use the global value.
        return (z != null && z.RotuloFundoZ >= 0) ? z.RotuloFundoZ == 1 : rotuloFundo;
    }

    private float RotuloFonteFor(int zoneId)
    {
        var z = ZoneById(zoneId);
        double v = (z != null && z.RotuloFonteZ > 0) ? z.RotuloFonteZ : rotuloFontePt;
        // Zone values of 0 or below use rotuloFontePt. Either value is clamped to the range 6 to
        // 26, so 30 becomes 26 and 4 becomes 6.
        if (v < 6) v = 6; if (v > 26) v = 26;
        return (float)v;
    }

    private Color CorDoTexto(string hex, Color padrao)
    {
        // Accepts RRGGBB with or without a leading "#" and always uses full alpha. For example,
        // "#FF8800" gives 255,136,0. Three- or eight-digit forms, or bad hex digits (whose parse
        // exception is caught), return padrao.
        if (string.IsNullOrWhiteSpace(hex)) return padrao;
        try
        {
            string h = hex.Trim(); if (h.StartsWith("#")) h = h.Substring(1);
            if (h.Length == 6)
            {
                int r = Convert.ToInt32(h.Substring(0, 2), 16);
                int g = Convert.ToInt32(h.Substring(2, 2), 16);
                int b = Convert.ToInt32(h.Substring(4, 2), 16);
                return Color.FromArgb(255, r, g, b);
            }
        }
        catch { }
        return padrao;
    }

    private Color RotuloCorFor(int zoneId)
    {
        var z = ZoneById(zoneId);
        string raw = (z != null && z.RotuloCorZ.Length > 0) ? z.RotuloCorZ : rotuloCor;
        // With no zone or global color set, labels use a fixed light default.
        return CorDoTexto(raw, Color.FromArgb(255, 238, 242, 248));
    }

    // espessura das barras — por zona (override) ou global
    private double BarEspFor(int zoneId)
    {
        var z = ZoneById(zoneId);
        // Unlike the width accessors, 0 counts as an override here, because only negative values
        // fall back to barEspessura.
        return (z != null && z.BarEspZ >= 0) ? z.BarEspZ : barEspessura;
    }

    private double PanoEspFor(int zoneId)
    {
        var z = ZoneById(zoneId);
        return (z != null && z.PanoEspZ >= 0) ? z.PanoEspZ : panoEspessura;
    }

    // largura da barra e do painel do panorama (fracao) — por zona ou global
    private double LargBarFor(int zoneId)
    {
        var z = ZoneById(zoneId);
        // Width uses > 0, so a zone value of 0 falls back to largBarFrac.
        return (z != null && z.LargBarZ > 0) ? z.LargBarZ : largBarFrac;
    }

    private double LargPanoFor(int zoneId)
    {
        var z = ZoneById(zoneId);
        return (z != null && z.LargPanoZ > 0) ? z.LargPanoZ : largPanoFrac;
    }

    // rotulos dos niveis do mapa de calor (independente dos da barra)
    private bool PanoRotFundoFor(int zoneId)
    {
        var z = ZoneById(zoneId);
        // Panorama label flags use the same 1/other/negative rule as the bar labels, with their
        // own global field.
        return (z != null && z.PanoRotFundoZ >= 0) ? z.PanoRotFundoZ == 1 : panoRotFundo;
    }

    private float PanoRotFonteFor(int zoneId)
    {
        var z = ZoneById(zoneId);
        double v = (z != null && z.PanoRotFonteZ > 0) ? z.PanoRotFonteZ : panoRotFontePt;
        // Clamped to the same 6–26 range as the bar label font.
        if (v < 6) v = 6; if (v > 26) v = 26;
        return (float)v;
    }

    private Color PanoRotCorFor(int zoneId)
    {
        var z = ZoneById(zoneId);
        string raw = (z != null && z.PanoRotCorZ.Length > 0) ? z.PanoRotCorZ : panoRotCor;
        // The default panorama label color differs from the bar label default, so the two stay
        // distinguishable.
        return CorDoTexto(raw, Color.FromArgb(255, 255, 224, 168));
    }

    // Extrai o simbolo do titulo da janela (corta em '|', ':' e ',').
    private static string SimboloDoTitulo(string titleText)
    {
        // Returns null when the title holds no usable symbol. For example, "XAUUSD.a M6 | 1h" is
        // cut at the pipe to "XAUUSD.a M6", its first token is kept, and the result is "XAUUSD.a".
        if (string.IsNullOrEmpty(titleText)) return null;
        string s = titleText;
        int pipe = s.IndexOf('|'); if (pipe >= 0) s = s.Substring(0, pipe);
        // The colon cut needs an index above 0, while the pipe cut also accepts index 0. A title
        // starting with "|" therefore becomes empty and returns null.
        int colon = s.IndexOf(':'); if (colon > 0) s = s.Substring(0, colon);
        int comma = s.IndexOf(','); if (comma > 0) s = s.Substring(0, comma);
        s = s.Trim();
        if (s.Length == 0) return null;

        // TradingView structured titles can include input diagnostics:
        // "ES1!, sl 16768 16768, sc 5438 5438, ql 5448 5448, ...".
        // The symbol must be the first title token, not "sl" or the first
        // OCR-looking numeric value from another Pine plot.
        string[] titleTokens = s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // A first token of three or more characters replaces the whole string. Shorter first
        // tokens keep the full text for the steps below.
        if (titleTokens.Length > 1 && titleTokens[0].Length >= 3)
            s = titleTokens[0];

        // Remove sufixo de vencimento no fim do simbolo: " M6", " CM07", "-Z5", etc.
        s = Regex.Replace(s, @"[\s\-_]+[A-Z]{1,2}\d{1,2}$", "");
        // The regex above first strips an expiry suffix, so "CL-Z5" becomes "CL". The trim then
        // removes surrounding punctuation before the length check.
        s = s.Trim(' ', '.', '-', '_', '/', '\\', '#', '*', '(', ')', '[', ']');
        // Cleaned symbols shorter than 5 or longer than 24 characters are rejected.
        if (s.Length < 5 || s.Length > 24) return null;

        // Depois da limpeza, aceita só ticker/símbolo de broker. Isso evita
        // reconhecer "INTRADAY"/"COMEX"/"CURSOR" como ativo e também impede
        // usar preço/label interno do livro como fonte de ativo.
        string comparavel = Regex.Replace(s.ToUpperInvariant(), @"[^A-Z0-9]", "");
        // Only uppercase letters and digits are compared. An exact match or a matching ending
        // rejects the symbol, so "EURUSD" returns null because it ends with "USD".
        foreach (string ruido in new[] { "USD", "USDT", "EUR", "GBP", "JPY", "BRL", "USDC", "CME", "COMEX", "NYMEX", "CBOT", "ICE", "CFD", "FUTURES", "FUTURE", "CONTINUOUS", "PERPETUAL", "PERP", "CURSOR", "CURSORS", "CHART", "CHARTS", "INDEX", "SPOT", "PREV", "OPEN", "HIGH", "LOW", "CLOSE", "VOLUME", "VOL", "TRADINGVIEW", "METATRADER", "NINJATRADER", "EXCHANGE" })
            if (comparavel == ruido || comparavel.EndsWith(ruido)) return null;
        if (comparavel.Length < 5) return null;
        // Text with a dot that starts with a digit, such as "5438.25", reads as a price and is
        // rejected.
        if (s.IndexOf('.') >= 0 && char.IsDigit(s[0])) return null;
        bool hasAlpha = false;
        foreach (char c in s) if (char.IsLetter(c)) { hasAlpha = true; break; }
        return hasAlpha ? s : null;
    }

    // Registra um apelido proprio no aliases.json (auto-resolucao futura). Sem duplicar.
    private void GravarAlias(string code, string alias)
    {
        // aliases.json is an object that maps each code to an array of aliases. An alias already
        // present, in any case, is not added again, and each code holds at most 60. Any failure is
        // only logged.
        try
        {
            string path = Path.Combine(Program.BaseDir, "aliases.json");
            JsonNode root = null;
            // arquivo com erro de sintaxe: a excecao vai ao catch de fora e o arquivo fica intacto
            if (File.Exists(path)) root = JsonNode.Parse(File.ReadAllText(path));
            // A root that is not a JSON object is replaced by an empty one, and the next write
            // then stores only this alias.
            var obj = root as JsonObject;
            if (obj == null) obj = new JsonObject();
            // When the entry for this code is missing or not an array, a new array takes its
            // place.
            JsonArray arr = obj[code] as JsonArray;
            if (arr == null) { arr = new JsonArray(); obj[code] = arr; }
            foreach (var node in arr)
                if (node != null && string.Equals(node.ToString(), alias, StringComparison.OrdinalIgnoreCase))
                    return; // ja existe
            if (arr.Count >= 60) { Program.Log("alias: limite de 60 apelidos atingido - \"" + alias + "\" nao gravado"); return; }
            arr.Add(alias);
            File.WriteAllText(path, obj.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            Program.Log("alias: aliases.json atualizado (" + code + " += " + alias + ")");
        }
        catch (Exception ex) { Program.Log("alias: falha ao gravar aliases.json: " + ex.Message); }
    }

    /// <summary>
    /// The basis comes from the first source that applies. The order is: the global manual value
    /// above 0.001, then the per-asset manual value keyed by the trimmed uppercase name, then
    /// d.Scroll, then Spot minus BasisSpot, and finally 0. For example, with no manual values and
    /// Scroll 0, Spot 5450 and BasisSpot 5400 give 50.
    /// </summary>
    private double BaseEfetiva(Inst d)
    {
        if (basisManualTodos > 0.001) return basisManualTodos;
        if (d != null && d.Name != null && basisManualPorAtivo.TryGetValue(d.Name.Trim().ToUpperInvariant(), out double manual) && manual > 0.001)
            return manual;
        if (d != null && d.Scroll > 0.001) return d.Scroll;
        // Base calculada pelo proprio app (spot menos referencia da base), usada
        // quando nao ha base manual nem base vinda do card.
        if (d != null && d.HasBasis && d.BasisSpot > 0) return d.Spot - d.BasisSpot;
        return 0;
    }

    // Quanto somar ao preco cru do calibrado para levar ao espaco da referencia
    // do instrumento: so a escala Spot soma a base; os demais modos usam o preco cru.
    private double PriceShiftForMode(Inst d, string mode)
    {
        if (d == null) return 0;
        // The comparison is exact and case-sensitive, so only "spot" adds the basis.
        if (mode != "spot") return 0; // futuro/instantaneo: preco cru do calibrado
        return BaseEfetiva(d);
    }

    // Price at a screen Y (inverse of MapY), in the calibrated-axis space.
    private bool PriceAtY(int zoneId, double y, out double price)
    {
        // Inverse of MapY using the same two points. With the MapY example, y=200 gives (200 -
        // 100100) / -20 = 4995. It returns false when there is no calibration, the prices are
        // nearly equal, or y1 and y2 make the scale nearly zero.
        price = 0;
        if (!calibs.TryGetValue(zoneId, out var c)) return false;
        if (Math.Abs(c[3] - c[1]) < 1e-9) return false;
        double scale = (c[2] - c[0]) / (c[3] - c[1]);
        if (Math.Abs(scale) < 1e-12) return false;
        double intercept = c[0] - scale * c[1];
        price = (y - intercept) / scale; return true;
    }
}
