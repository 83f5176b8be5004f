/*
 * Builds a plain-text diagnostic report in one StringBuilder, section by section, and writes it to
 * diagnostico.txt in baseDir. The report covers the screens, the registered hotkeys, the config,
 * the zones, the data file, the loaded instruments, the raw calibration bytes, two OCR files and
 * the tail of overview-native.log. L formats each key/value line and Section draws the headers.
 * Reads of the data file and of the log run inside try blocks, so a failure there becomes a line
 * in the report. The method returns either the written path or an error string, so it never throws
 * on a failed save.
 */
using System.Globalization;
using System.Drawing;
using System.Text;

namespace GammaOverlayNative;

/// Monta o arquivo diagnostico.txt, com o estado das telas, da configuracao,
/// dos dados e as ultimas linhas do log.
internal static class Diagnostics
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Convert.ToString with the invariant culture keeps decimals and dates in one format on any
    /// user locale. A null value prints as an empty string after the colon.
    /// </summary>
    private static void L(StringBuilder sb, string k, object? v)
    {
        sb.Append(k).Append(": ").Append(Convert.ToString(v, Inv)).AppendLine();
    }

    private static void Section(StringBuilder sb, string titulo)
    {
        // The blank line before each header keeps sections visually apart in the text file.
        sb.AppendLine();
        sb.AppendLine("=== " + titulo + " ===");
    }

    public static string Write(string baseDir,
        Rectangle vsBounds, List<Rectangle> monitors, int primaryIdx,
        byte[]? calibRaw, List<object[]> zoneInfo,
        Dictionary<string, string> config,
        string dataSource, string jsonPath,
        Dictionary<string, Inst> instruments, string feedLine, string[]? hotkeys)
    {
        var sb = new StringBuilder();
        sb.AppendLine("GammaOverlay - diagnostico");
        L(sb, "gerado em", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        L(sb, "versao do app", typeof(Diagnostics).Assembly.GetName().Version);
        L(sb, "compilado com", Environment.Version);
        L(sb, "SO", Environment.OSVersion);
        L(sb, "64 bits", Environment.Is64BitProcess);
        L(sb, "pasta do app", baseDir);

        Section(sb, "TELAS");
        L(sb, "area virtual", vsBounds);
        L(sb, "monitor primario (indice)", primaryIdx);
        for (int i = 0; i < monitors.Count; i++)
            L(sb, "monitor " + i, monitors[i]);

        Section(sb, "ATALHOS (os que realmente registraram)");
        if (hotkeys != null)
            foreach (var h in hotkeys) sb.AppendLine("  " + h);

        Section(sb, "CONFIG");
        if (config != null)
            foreach (var kv in config) L(sb, "  " + kv.Key, kv.Value);

        Section(sb, "ZONAS");
        // Each zone entry must hold at least five elements, because z[4] is indexed directly. A
        // shorter array throws outside any try here.
        if (zoneInfo == null || zoneInfo.Count == 0) sb.AppendLine("  (nenhuma)");
        else foreach (var z in zoneInfo)
            sb.AppendLine(string.Format(Inv, "  zona {0} | {1} | ativo {2} | calibrada {3} | a={4}",
                z[0], z[1], z[2], z[3], z[4]));

        Section(sb, "FONTE DE DADOS");
        L(sb, "  fonte", dataSource);
        L(sb, "  arquivo", jsonPath);
        try
        {
            if (File.Exists(jsonPath))
            {
                var fi = new FileInfo(jsonPath);
                L(sb, "  arquivo gravado em", fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
                // Integer division truncates: a 1500-byte file shows 1 KB, and anything under 1024
                // bytes shows 0 KB.
                L(sb, "  arquivo tamanho", (fi.Length / 1024) + " KB");
            }
            else L(sb, "  arquivo", "NAO EXISTE");
        }
        catch (Exception ex) { L(sb, "  erro ao ler arquivo", ex.Message); }
        L(sb, "  feed", feedLine);

        Section(sb, "INSTRUMENTOS CARREGADOS");
        if (instruments != null)
            foreach (var kv in instruments)
            {
                var it = kv.Value;
                // An instrument with a non-empty Error prints only that error. Otherwise the
                // alignment specifiers pad the key to 4 left-aligned chars and the prices to fixed
                // widths, so rows line up in columns.
                if (it.Error.Length > 0)
                    sb.AppendLine("  " + kv.Key + ": ERRO " + it.Error);
                else
                    sb.AppendLine(string.Format(Inv,
                        "  {0,-4} spot={1,10:0.00} ZG={2,10:0.00} DEX={3,8:0.00}B niveis={4} pano={5} S={6} R={7} ET={8}",
                        kv.Key, it.Spot, it.Zg, it.DexB, it.Levels.Count, it.Panorama.Count,
                        it.Sup.Count, it.Res.Count, it.Ts));
            }

        Section(sb, "CALIBRATION.JSON (bruto)");
        if (calibRaw == null || calibRaw.Length == 0) sb.AppendLine("  (nao existe)");
        else
        {
            // pula BOM se tiver
            int off = (calibRaw.Length >= 3 && calibRaw[0] == 0xEF && calibRaw[1] == 0xBB && calibRaw[2] == 0xBF) ? 3 : 0;
            sb.AppendLine(Encoding.UTF8.GetString(calibRaw, off, calibRaw.Length - off));
        }

        Section(sb, "ARQUIVOS DO OCR");
        foreach (var f in new[] { "ocr-debug.png", "machineid.txt" })
        {
            var p = Path.Combine(baseDir, f);
            if (File.Exists(p))
            {
                var fi = new FileInfo(p);
                sb.AppendLine(string.Format(Inv, "  {0}: {1} KB, {2}", f, fi.Length / 1024,
                    fi.LastWriteTime.ToString("HH:mm:ss")));
            }
            else sb.AppendLine("  " + f + ": ausente");
        }

        Section(sb, "ULTIMAS LINHAS DO LOG");
        try
        {
            var log = Path.Combine(baseDir, "overlay-native.log");
            if (File.Exists(log))
            {
                var lines = File.ReadAllLines(log);
                int from = Math.Max(0, lines.Length - 40);
                for (int i = from; i < lines.Length; i++) sb.AppendLine("  " + lines[i]);
            }
            else sb.AppendLine("  (sem log)");
        }
        catch (Exception ex) { L(sb, "  erro ao ler log", ex.Message); }

        var outPath = Path.Combine(baseDir, "diagnostico.txt");
        try
        {
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(outPath, sb.ToString(), new UTF8Encoding(false));
            return outPath;
        }
        catch (Exception ex) { return "ERRO ao gravar: " + ex.Message; }
    }
}
