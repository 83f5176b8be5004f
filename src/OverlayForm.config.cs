/*
 * Loads startup settings from config.json and user preferences from the prefs file into the form's
 * fields, saves those preferences back, picks which live JSON file to read, reloads it when it
 * changes, and registers extra instrument aliases. LoadConfig first sets defaults, then overrides
 * a field only when its key is present with the expected JSON kind, clamping numbers into fixed
 * ranges. CarregarPrefs passes each field's current value as the fallback, so running it after
 * LoadConfig lets saved preferences take over the keys SalvarPrefs writes. EscolherArquivo chooses
 * between the primary path, the alternate path and a search of terminal folders by modification
 * time. LoadConfig, CarregarPrefs, SalvarPrefs and CarregarAliases catch any exception and log it
 * instead of throwing.
 */
using System.Text.Json;

namespace GammaOverlayNative;

public partial class OverlayForm : Form
{
    /// <summary>
    /// Paths from config are resolved against Program.BaseDir. Because Path.Combine returns its
    /// second argument when that argument is rooted, absolute paths pass through unchanged. There
    /// is no rollback: if a key throws partway through, every field assigned before it keeps its
    /// new value and the rest keep their defaults.
    /// </summary>
    void LoadConfig()
    {
        // The primary monitor is the default. The monitors list must already be filled before this
        // runs, because the hudMonitor rules below compare against monitors.Count.
        hudSel = primaryIdx;
        // The default file sits one directory above BaseDir. GetFullPath collapses the "..", so
        // the logged path is absolute.
        jsonPath = Path.GetFullPath(Path.Combine(Program.BaseDir, "..\\gex_live_raw.json"));
        // An empty string means there is no alternate source. EscolherArquivo tests Length > 0
        // before touching this path.
        jsonPathAlt = "";

        string cfg = Path.Combine(Program.BaseDir, "config.json");
        try
        {
            if (File.Exists(cfg))
            {
                // File.ReadAllText mantém o BOM na primeira linha do
                // JsonDocument (PS 5.1 sempre grava UTF8 com BOM) e quebra
                // o parse silenciosamente — ler bytes descarta o BOM.
                using var doc = JsonDocument.Parse(File.ReadAllBytes(cfg));
                var root = doc.RootElement;
                // The ValueKind check guarantees a non-null string, which is why the
                // null-forgiving operator is used. For example, "data\\x.json" with BaseDir C:\app
                // resolves to C:\app\data\x.json.
                if (root.TryGetProperty("jsonPath", out var p) && p.ValueKind == JsonValueKind.String)
                    jsonPath = Path.GetFullPath(Path.Combine(Program.BaseDir, p.GetString()!));
                if (root.TryGetProperty("jsonPathAlt", out var pa) && pa.ValueKind == JsonValueKind.String)
                {
                    var s = pa.GetString();
                    // A blank or whitespace-only value leaves jsonPathAlt empty, which keeps the
                    // alternate source switched off.
                    if (!string.IsNullOrWhiteSpace(s))
                        jsonPathAlt = Path.GetFullPath(Path.Combine(Program.BaseDir, s));
                }
                if (root.TryGetProperty("instrument", out var i) && i.ValueKind == JsonValueKind.String)
                {
                    // The name is trimmed and upper-cased before the lookup, so " nq " matches
                    // "NQ". A name not found in Instruments gives -1 and leaves instrumentIdx
                    // unchanged.
                    var k = i.GetString()!.Trim().ToUpperInvariant();
                    int ix = Array.IndexOf(Instruments, k);
                    if (ix >= 0) instrumentIdx = ix;
                }
                if (root.TryGetProperty("refreshSeconds", out var r) && r.ValueKind == JsonValueKind.Number)
                    refreshSeconds = Math.Max(1, (int)Math.Round(r.GetDouble()));
                if (root.TryGetProperty("aprenderAliases", out var al) && (al.ValueKind == JsonValueKind.True || al.ValueKind == JsonValueKind.False))
                    aprenderAliases = al.GetBoolean();
                // "basisManual" escalar = aplica a todos (legado, T).
                if (root.TryGetProperty("basisManual", out var bm))
                {
                    // A number fills basisManualTodos. An object fills the per-asset map, with
                    // keys trimmed and upper-cased, so "es" and "ES" land on one entry and the
                    // later one wins. Non-numeric entries inside the object are skipped.
                    if (bm.ValueKind == JsonValueKind.Number)
                        basisManualTodos = bm.GetDouble();
                    else if (bm.ValueKind == JsonValueKind.Object)
                        foreach (var prop in bm.EnumerateObject())
                            if (prop.Value.ValueKind == JsonValueKind.Number)
                                basisManualPorAtivo[prop.Name.Trim().ToUpperInvariant()] = prop.Value.GetDouble();
                }
                if (root.TryGetProperty("reloadOnFileChange", out var ro) && (ro.ValueKind == JsonValueKind.True || ro.ValueKind == JsonValueKind.False))
                    reloadOnFileChange = ro.GetBoolean();
                if (root.TryGetProperty("hudMonitor", out var hm))
                {
                    if (hm.ValueKind == JsonValueKind.String)
                    {
                        // The text is trimmed here, but int.TryParse below uses the original case.
                        // Only the keyword comparisons use the lower-cased copy.
                        string s = hm.GetString()!.Trim();
                        string sl = s.ToLowerInvariant();
                        // "all" is stored as monitors.Count, one past the last valid index.
                        // Monitor numbers are 1-based, so "2" with three monitors gives hudSel 1,
                        // while "0" or "4" is ignored and the default stays.
                        if (sl == "all" || sl == "todos") hudSel = monitors.Count;
                        else if (sl == "primary" || sl == "primario") hudSel = primaryIdx;
                        else if (int.TryParse(s, out int n) && n >= 1 && n <= monitors.Count) hudSel = n - 1;
                    }
                    else if (hm.ValueKind == JsonValueKind.Number)
                    {
                        // TryGetInt32 fails for fractional values such as 1.5, so those are
                        // ignored just like out-of-range numbers.
                        if (hm.TryGetInt32(out int n) && n >= 1 && n <= monitors.Count) hudSel = n - 1;
                    }
                }
                if (root.TryGetProperty("coordinate", out var co) && co.ValueKind == JsonValueKind.String)
                {
                    string m = co.GetString()!.Trim().ToLowerInvariant();
                    // Any value other than the three accepted modes leaves coordinateMode at its
                    // current value.
                    if (m == "spot" || m == "futures" || m == "manual") coordinateMode = m;
                }
                if (root.TryGetProperty("barAnchor", out var ba) && ba.ValueKind == JsonValueKind.Number)
                    barAnchorFrac = Math.Max(0.20, Math.Min(0.98, ba.GetDouble()));
                if (root.TryGetProperty("showBars", out var sb) && (sb.ValueKind == JsonValueKind.True || sb.ValueKind == JsonValueKind.False))
                    showBars = sb.GetBoolean();
                if (root.TryGetProperty("showPanorama", out var sp) && (sp.ValueKind == JsonValueKind.True || sp.ValueKind == JsonValueKind.False))
                    showPanorama = sp.GetBoolean();
                if (root.TryGetProperty("gexMinB", out var gm) && gm.ValueKind == JsonValueKind.Number)
                    gexMinB = Math.Max(0.0, gm.GetDouble());
                if (root.TryGetProperty("panoMinB", out var pnm) && pnm.ValueKind == JsonValueKind.Number)
                    panoMinB = Math.Max(0.0, pnm.GetDouble());
                if (root.TryGetProperty("barWidthMax", out var bw) && bw.ValueKind == JsonValueKind.Number)
                    largBarFrac = Math.Max(0.05, Math.Min(0.48, bw.GetDouble()));
                if (root.TryGetProperty("panoWidthMax", out var pw) && pw.ValueKind == JsonValueKind.Number)
                    largPanoFrac = Math.Max(0.05, Math.Min(0.48, pw.GetDouble()));
                if (root.TryGetProperty("panoAnchor", out var pa2) && pa2.ValueKind == JsonValueKind.Number)
                    panoAnchorFrac = Math.Max(0.01, Math.Min(0.80, pa2.GetDouble()));
                if (root.TryGetProperty("barScale", out var bsc) && bsc.ValueKind == JsonValueKind.String)
                {
                    string m = bsc.GetString()!.Trim().ToLowerInvariant();
                    // Unlike the other string options, unknown text does not keep the previous
                    // value. Anything other than max, p98 or p90, including "auto", resets
                    // barScaleModo to 0.
                    barScaleModo = m == "max" ? 3 : m == "p98" ? 2 : m == "p90" ? 1 : 0;
                }
                if (root.TryGetProperty("hudNaJanela", out var hnj) && (hnj.ValueKind == JsonValueKind.True || hnj.ValueKind == JsonValueKind.False))
                    hudNaJanela = hnj.GetBoolean();
                if (root.TryGetProperty("autoRecalibrate", out var ar) && (ar.ValueKind == JsonValueKind.True || ar.ValueKind == JsonValueKind.False))
                    autoRecalibrate = ar.GetBoolean();
                // useFeed is read from config only when Program.ModoDev is set. Otherwise the
                // field keeps whatever value it already had.
                if (Program.ModoDev && root.TryGetProperty("useFeed", out var uf) && (uf.ValueKind == JsonValueKind.True || uf.ValueKind == JsonValueKind.False))
                    useFeed = uf.GetBoolean();
                if (root.TryGetProperty("feedEmail", out var fe) && fe.ValueKind == JsonValueKind.String)
                    feedEmail = fe.GetString()!.Trim().ToLowerInvariant();
                if (root.TryGetProperty("machineId", out var fm) && fm.ValueKind == JsonValueKind.String)
                    feedMachineId = fm.GetString()!.Trim();
                if (root.TryGetProperty("affiliate", out var fa) && fa.ValueKind == JsonValueKind.String)
                    feedAffiliate = fa.GetString()!.Trim();
                // endereco da API do feed (sem barra final); ausente = o servidor fixo de FeedClient
                if (root.TryGetProperty("feedUrl", out var fu) && fu.ValueKind == JsonValueKind.String)
                    FeedClient.BaseUrlOverride = fu.GetString()!.Trim();
                if (root.TryGetProperty("language", out var lg) && lg.ValueKind == JsonValueKind.String)
                    idiomaPedido = lg.GetString()!.Trim().ToLowerInvariant();
                if (root.TryGetProperty("expiracao", out var exp) && exp.ValueKind == JsonValueKind.String)
                {
                    string m = exp.GetString()!.Trim().ToLowerInvariant();
                    // "0dte" maps to 1, "blended" to 0, and "todas" or "all" to 2. Other text
                    // leaves expiracaoModo unchanged.
                    if (m == "0dte") expiracaoModo = 1;
                    else if (m == "blended") expiracaoModo = 0;
                    else if (m == "todas" || m == "all") expiracaoModo = 2;
                }
                if (root.TryGetProperty("gexFonte", out var gf) && gf.ValueKind == JsonValueKind.String)
                {
                    string m = gf.GetString()!.Trim().ToLowerInvariant();
                    // gexFonte and zgModo (below) share one mapping: combined is 0, etf is 1,
                    // index or idx is 2. Unknown text leaves each field unchanged.
                    if (m == "combined") fonteGex = 0;
                    else if (m == "etf") fonteGex = 1;
                    else if (m == "index" || m == "idx") fonteGex = 2;
                }
                if (root.TryGetProperty("zgModo", out var zg) && zg.ValueKind == JsonValueKind.String)
                {
                    string m = zg.GetString()!.Trim().ToLowerInvariant();
                    if (m == "combined") zgModo = 0;
                    else if (m == "etf") zgModo = 1;
                    else if (m == "index" || m == "idx") zgModo = 2;
                }
                if (root.TryGetProperty("showSR", out var sr) && (sr.ValueKind == JsonValueKind.True || sr.ValueKind == JsonValueKind.False))
                    showSr = sr.GetBoolean();
                if (root.TryGetProperty("srStyle", out var srs) && srs.ValueKind == JsonValueKind.String)
                {
                    string m = srs.GetString()!.Trim().ToLowerInvariant();
                    // Unknown text, including "solid", maps to 0. SalvarPrefs writes 0 back as
                    // "solid".
                    srEstiloModo = m == "dashed" ? 1 : m == "dotted" ? 2 : 0;
                }
                if (root.TryGetProperty("showBiasBox", out var bb) && (bb.ValueKind == JsonValueKind.True || bb.ValueKind == JsonValueKind.False))
                    showBiasBox = bb.GetBoolean();
                if (root.TryGetProperty("labelBackground", out var rf) && (rf.ValueKind == JsonValueKind.True || rf.ValueKind == JsonValueKind.False))
                    rotuloFundo = rf.GetBoolean();
                if (root.TryGetProperty("labelFontPt", out var rp) && rp.ValueKind == JsonValueKind.Number)
                    rotuloFontePt = (float)Math.Max(6, Math.Min(26, rp.GetDouble()));
                if (root.TryGetProperty("labelColor", out var rc) && rc.ValueKind == JsonValueKind.String)
                    rotuloCor = rc.GetString()!;
                // The same ce variable is reused for all four colour keys. Each string is stored
                // exactly as given.
                if (root.TryGetProperty("gexColorEtfPos", out var ce) && ce.ValueKind == JsonValueKind.String) gexCorEtfPos = ce.GetString()!;
                if (root.TryGetProperty("gexColorEtfNeg", out      ce) && ce.ValueKind == JsonValueKind.String) gexCorEtfNeg = ce.GetString()!;
                if (root.TryGetProperty("gexColorIdxPos", out      ce) && ce.ValueKind == JsonValueKind.String) gexCorIdxPos = ce.GetString()!;
                if (root.TryGetProperty("gexColorIdxNeg", out      ce) && ce.ValueKind == JsonValueKind.String) gexCorIdxNeg = ce.GetString()!;
                if (root.TryGetProperty("barThickness", out var bt) && bt.ValueKind == JsonValueKind.Number)
                    barEspessura = Math.Max(0, Math.Min(24, bt.GetDouble()));
                if (root.TryGetProperty("barOpacity", out var bo) && bo.ValueKind == JsonValueKind.Number)
                    barOpacidade = (int)Math.Max(10, Math.Min(100, bo.GetDouble()));
                if (root.TryGetProperty("panoThickness", out var pt) && pt.ValueKind == JsonValueKind.Number)
                    panoEspessura = Math.Max(0, Math.Min(24, pt.GetDouble()));
                if (root.TryGetProperty("panoLabelBackground", out var pf) && (pf.ValueKind == JsonValueKind.True || pf.ValueKind == JsonValueKind.False))
                    panoRotFundo = pf.GetBoolean();
                if (root.TryGetProperty("panoLabelFontPt", out var pp) && pp.ValueKind == JsonValueKind.Number)
                    panoRotFontePt = (float)Math.Max(6, Math.Min(26, pp.GetDouble()));
                if (root.TryGetProperty("panoLabelColor", out var pc) && pc.ValueKind == JsonValueKind.String)
                    panoRotCor = pc.GetString()!;
                if (root.TryGetProperty("showLiquidez", out var lq) && (lq.ValueKind == JsonValueKind.True || lq.ValueKind == JsonValueKind.False))
                    showLiquidez = lq.GetBoolean();
                // This line runs only if every key above was read without an exception. It reads
                // the file a second time, as text, so the raw content ends up in the log.
                Program.Log("config.json carregado: " + File.ReadAllText(cfg));
            }
        }
        catch (Exception ex) { Program.Log("config.json invalido: " + ex.Message); }

        // This step sits outside the try, so the machine id is still resolved when config.json is
        // missing or invalid, as long as useFeed is on.
        if (useFeed)
        {
            feedMachineId = FeedClient.ResolveMachineId(feedMachineId, Program.BaseDir);
            Program.Log("feed: machineId=" + feedMachineId + " email=" + feedEmail + " origem=" + FeedClient.OrigemDispositivo);
        }

        // If the configured path does not exist, the default path is used instead. If neither
        // exists, jsonPath keeps the configured value and EscolherArquivo later falls back to
        // searching the terminal folders.
        if (!File.Exists(jsonPath))
        {
            string fb = Path.GetFullPath(Path.Combine(Program.BaseDir, "..\\gex_live_raw.json"));
            if (File.Exists(fb)) { Program.Log("json configurado nao existe; usando fallback " + fb); jsonPath = fb; }
        }

        // In non-dev mode the log shows "fonte=HTTP" instead of the file path.
        // Instruments[instrumentIdx] relies on instrumentIdx having been set only from a
        // successful IndexOf.
        Program.Log((Program.ModoDev ? "jsonPath=" + jsonPath + " " : "fonte=HTTP ") + "instrumento=" + Instruments[instrumentIdx] +
                 " refresh=" + refreshSeconds + "s hudSel=" + hudSel +
                 " (de " + monitors.Count + " monitores) | feed=" + (useFeed ? "ligado (" + feedEmail + ")" : "desligado"));
    }
    /// <summary>
    /// Escolhe qual fonte de JSON usar. Sem "jsonPathAlt"
    /// ou com ela inexistente, preserva o comportamento original: só usa se o
    /// caminho configurado existir, caso contrário tenta o MT5 instalado. Com
    /// as duas existindo (op recebe o arquivo de outra operação), escolhe o
    /// MAIS NOVO por mtime — a fonte viva atualiza a cada poucos segundos,
    /// então "mais novo" reflete diretamente quem está vivo agora.
    /// </summary>
    string EscolherArquivo()
    {
        bool temPrincipal = File.Exists(jsonPath);
        // An empty jsonPathAlt short-circuits before File.Exists is called, so no check is made
        // against BaseDir itself.
        bool temAlt = jsonPathAlt.Length > 0 && File.Exists(jsonPathAlt);

        if (temPrincipal && temAlt)
        {
            try
            {
                var mPrincipal = File.GetLastWriteTime(jsonPath);
                var mAlt = File.GetLastWriteTime(jsonPathAlt);
                // The comparison is strict, so when both files have the same modification time the
                // primary file wins. If reading either timestamp fails, the primary path is
                // returned.
                return mAlt > mPrincipal ? jsonPathAlt : jsonPath;
            }
            catch { return jsonPath; }
        }
        if (temAlt) return jsonPathAlt;
        // This point is reached only when neither file exists. If the terminal search also finds
        // nothing, the nonexistent primary path is returned, so callers must cope with a missing
        // file.
        if (!temPrincipal && !temAlt)
        {
            string? achado = AcharLiveJsonDoMt5();
            if (achado != null) return achado;
        }
        return jsonPath;
    }

    /// <summary>
    /// Procura live.json no terminal MetaTrader 5 instalado nesta máquina:
    /// varre cada terminal em %APPDATA%\MetaQuotes\Terminal\&lt;id&gt;\
    /// MQL5\Files e devolve o arquivo mais recente encontrado. Qualquer erro
    /// de acesso retorna null em silêncio.
    /// </summary>
    static string? AcharLiveJsonDoMt5()
    {
        try
        {
            string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                          "MetaQuotes", "Terminal");
            if (!Directory.Exists(baseDir)) return null;

            // Starting from DateTime.MinValue means the first live.json found always wins the
            // first comparison.
            string? melhor = null;
            DateTime melhorData = DateTime.MinValue;
            foreach (var diretorioTerminal in Directory.GetDirectories(baseDir))
            {
                string candidato = Path.Combine(diretorioTerminal, "MQL5", "Files", "live.json");
                if (!File.Exists(candidato)) continue;
                var data = File.GetLastWriteTime(candidato);
                // The comparison is strict, so among files with equal timestamps the one
                // enumerated first is kept.
                if (data > melhorData) { melhorData = data; melhor = candidato; }
            }
            return melhor;
        }
        catch { return null; }
    }

    /// <summary>true se o dict está vazio ou todas as entradas têm erro (sem dado utilizável).</summary>
    static bool TodosComErro(Dictionary<string, Inst>? d)
    {
        // Null and an empty dictionary both count as "all in error". The loop returns false at the
        // first entry whose Error string is empty.
        if (d == null || d.Count == 0) return true;
        foreach (var kv in d) if (kv.Value.Error.Length == 0) return false;
        return true;
    }

    /// <summary>true se houver pelo menos um instrumento sem erro com dados carregados.</summary>
    bool TemDadosBons()
        => instruments != null && instruments.Values.Any(i => i.Error.Length == 0);
    /// <summary>
    /// Applies the saved preferences on top of the current fields. Each numeric and colour read
    /// passes the field's current value as the fallback, and each boolean changes only on the exact
    /// text "true" or "false".
    /// </summary>
    void CarregarPrefs()
    {
        try
        {
            string p = Path.Combine(Program.BaseDir, PrefsFile);
            if (!File.Exists(p)) return;
            // File.ReadAllText mantém o BOM na primeira linha do JsonDocument
            // (PS 5.1 sempre grava UTF8 com BOM) e quebra o parse
            // silenciosamente; ler bytes descarta o BOM.
            using var doc = JsonDocument.Parse(File.ReadAllBytes(p));
            var root = doc.RootElement;
            // The three mode values are truncated by the int cast and are range-checked only after
            // every key has been read.
            expiracaoModo    = (int)JsonIn.Num(root, "expiracao", expiracaoModo);
            fonteGex         = (int)JsonIn.Num(root, "fonteGex", fonteGex);
            zgModo           = (int)JsonIn.Num(root, "zgModo", zgModo);
            gexMinB          = JsonIn.Num(root, "gexMinB", gexMinB);
            panoMinB         = JsonIn.Num(root, "panoMinB", panoMinB);
            // barScale is read four times, once per accepted name. Missing or unknown text leaves
            // barScaleModo unchanged, unlike LoadConfig, which resets it to 0.
            if (JsonIn.Str(root, "barScale", "") == "max") barScaleModo = 3;
            if (JsonIn.Str(root, "barScale", "") == "p98") barScaleModo = 2;
            if (JsonIn.Str(root, "barScale", "") == "p90") barScaleModo = 1;
            if (JsonIn.Str(root, "barScale", "") == "auto") barScaleModo = 0;
            // "" (padrão) quando o campo não existe no prefs antigo: mantém o valor do config.json.
            string? sb = JsonIn.Str(root, "showBars", ""); if (sb == "true" || sb == "false") showBars = sb == "true";
            string? sp = JsonIn.Str(root, "showPanorama", ""); if (sp == "true" || sp == "false") showPanorama = sp == "true";
            string? sl = JsonIn.Str(root, "showLiquidez", ""); if (sl == "true" || sl == "false") showLiquidez = sl == "true";
            // as demais chaves que SalvarPrefs grava, com as mesmas faixas do LoadConfig
            string? ss = JsonIn.Str(root, "showSR", ""); if (ss == "true" || ss == "false") showSr = ss == "true";
            string? sbb = JsonIn.Str(root, "showBiasBox", ""); if (sbb == "true" || sbb == "false") showBiasBox = sbb == "true";
            string? rf = JsonIn.Str(root, "labelBackground", ""); if (rf == "true" || rf == "false") rotuloFundo = rf == "true";
            string? pf = JsonIn.Str(root, "panoLabelBackground", ""); if (pf == "true" || pf == "false") panoRotFundo = pf == "true";
            // An empty string leaves srEstiloModo unchanged. Any other unknown text maps to 0.
            string? est = JsonIn.Str(root, "srStyle", ""); if (est.Length > 0) srEstiloModo = est == "dashed" ? 1 : est == "dotted" ? 2 : 0;
            // These reads use the same clamps as LoadConfig: font sizes 6–26 and thickness 0–24.
            rotuloFontePt    = (float)Math.Max(6, Math.Min(26, JsonIn.Num(root, "labelFontPt", rotuloFontePt)));
            panoRotFontePt   = (float)Math.Max(6, Math.Min(26, JsonIn.Num(root, "panoLabelFontPt", panoRotFontePt)));
            barEspessura     = Math.Max(0, Math.Min(24, JsonIn.Num(root, "barThickness", barEspessura)));
            panoEspessura    = Math.Max(0, Math.Min(24, JsonIn.Num(root, "panoThickness", panoEspessura)));
            // Colour strings are copied exactly as stored, with no check on their format.
            rotuloCor        = JsonIn.Str(root, "labelColor", rotuloCor);
            panoRotCor       = JsonIn.Str(root, "panoLabelColor", panoRotCor);
            gexCorEtfPos     = JsonIn.Str(root, "gexColorEtfPos", gexCorEtfPos);
            gexCorEtfNeg     = JsonIn.Str(root, "gexColorEtfNeg", gexCorEtfNeg);
            gexCorIdxPos     = JsonIn.Str(root, "gexColorIdxPos", gexCorIdxPos);
            gexCorIdxNeg     = JsonIn.Str(root, "gexColorIdxNeg", gexCorIdxNeg);
            // Out-of-range values fall back to 1 for expiration (the "0dte" mode) and to 0 for
            // both source fields. This check must run before the log line below, which uses these
            // values to index ExpNomes and FonteNomes.
            if (expiracaoModo < 0 || expiracaoModo > 2) expiracaoModo = 1;
            if (fonteGex < 0 || fonteGex > 2) fonteGex = 0;
            if (zgModo < 0 || zgModo > 2) zgModo = 0;
            Program.Log("prefs.json aplicado: expiracao=" + ExpNomes[expiracaoModo] + " fonte=" + FonteNomes[fonteGex] +
                     " zg=" + FonteNomes[zgModo] + " filtro=" + gexMinB + "B liquidez=" + showLiquidez);
        }
        catch (Exception ex) { Program.Log("prefs.json invalido: " + ex.Message); }
    }

    /// <summary>
    /// Builds the preferences JSON by hand, using the same key names CarregarPrefs reads. Each save
    /// replaces the whole file.
    /// </summary>
    void SalvarPrefs()
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("{\n");
            // The mode fields are written as plain integers, and CarregarPrefs reads them back as
            // numbers.
            sb.Append("  \"expiracao\": ").Append(expiracaoModo).Append(",\n");
            sb.Append("  \"fonteGex\": ").Append(fonteGex).Append(",\n");
            sb.Append("  \"zgModo\": ").Append(zgModo).Append(",\n");
            // Numbers are formatted with Inv, as in every numeric entry here, so the text can be
            // read back as JSON numbers.
            sb.Append("  \"gexMinB\": ").Append(gexMinB.ToString(Inv)).Append(",\n");
            sb.Append("  \"panoMinB\": ").Append(panoMinB.ToString(Inv)).Append(",\n");
            sb.Append("  \"barScale\": \"").Append(NomeEscala(barScaleModo)).Append("\",\n");
            sb.Append("  \"showBars\": ").Append(showBars ? "true" : "false").Append(",\n");
            sb.Append("  \"showPanorama\": ").Append(showPanorama ? "true" : "false").Append(",\n");
            sb.Append("  \"showLiquidez\": ").Append(showLiquidez ? "true" : "false").Append(",\n");
            sb.Append("  \"showSR\": ").Append(showSr ? "true" : "false").Append(",\n");
            // Mode 0 is written as "solid". CarregarPrefs turns that back into 0 through its
            // default branch.
            sb.Append("  \"srStyle\": \"").Append(srEstiloModo == 1 ? "dashed" : srEstiloModo == 2 ? "dotted" : "solid").Append("\",\n");
            sb.Append("  \"showBiasBox\": ").Append(showBiasBox ? "true" : "false").Append(",\n");
            sb.Append("  \"labelBackground\": ").Append(rotuloFundo ? "true" : "false").Append(",\n");
            // The "0.#" format drops a zero fraction and keeps at most one decimal, so 12.0 is
            // written as 12 and 9.5 as 9.5.
            sb.Append("  \"labelFontPt\": ").Append(rotuloFontePt.ToString("0.#", Inv)).Append(",\n");
            sb.Append("  \"labelColor\": \"").Append(rotuloCor).Append("\",\n");
            sb.Append("  \"barThickness\": ").Append(barEspessura.ToString(Inv)).Append(",\n");
            sb.Append("  \"panoThickness\": ").Append(panoEspessura.ToString(Inv)).Append(",\n");
            sb.Append("  \"panoLabelBackground\": ").Append(panoRotFundo ? "true" : "false").Append(",\n");
            sb.Append("  \"panoLabelFontPt\": ").Append(panoRotFontePt.ToString("0.#", Inv)).Append(",\n");
            sb.Append("  \"gexColorEtfPos\": \"").Append(gexCorEtfPos).Append("\",\n");
            sb.Append("  \"gexColorEtfNeg\": \"").Append(gexCorEtfNeg).Append("\",\n");
            sb.Append("  \"gexColorIdxPos\": \"").Append(gexCorIdxPos).Append("\",\n");
            sb.Append("  \"gexColorIdxNeg\": \"").Append(gexCorIdxNeg).Append("\",\n");
            // This is the last entry, so it has no trailing comma; adding a key after it means
            // adding a comma here.
            sb.Append("  \"panoLabelColor\": \"").Append(panoRotCor).Append("\"\n");
            sb.Append("}\n");
            // UTF8Encoding(false) writes the file without a BOM.
            File.WriteAllText(Path.Combine(Program.BaseDir, PrefsFile), sb.ToString(), new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) { Program.Log("prefs: nao consegui salvar: " + ex.Message); }
    }

    /// <summary>
    /// Compara o mtime do JSON com o do carregamento e recarrega só quando
    /// mudou. Só age com reloadOnFileChange ligado e fonte "arquivo".
    /// </summary>
    void VerificarArquivo()
    {
        if (!reloadOnFileChange) return;
        if (dataSource != "arquivo") return;
        // An empty jsonPathUsado means nothing has been loaded from a file yet, so there is no
        // modification time to compare against.
        if (jsonPathUsado.Length == 0) return;
        try
        {
            var mtime = File.GetLastWriteTime(jsonPathUsado);
            // The check is equality, not "newer than", so a file replaced by an older copy still
            // triggers a reload.
            if (mtime == mtimeCarregado) return;
            // ReloadData runs before Redraw, so the redraw shows the newly loaded data.
            ReloadData();
            Redraw();
        }
        catch { /* arquivo indisponível transitoriamente: tenta no próximo tick */ }
    }
    void CarregarAliases()
    {
        try
        {
            // A missing aliases.json is not an error. The method returns without logging anything.
            string p = Path.Combine(Program.BaseDir, "aliases.json");
            if (!File.Exists(p)) return;
            // File.ReadAllText mantém o BOM na primeira linha do JsonDocument
            // (PS 5.1 sempre grava UTF8 com BOM) e quebra o parse
            // silenciosamente; ler bytes descarta o BOM.
            using var doc = JsonDocument.Parse(File.ReadAllBytes(p));
            int n = 0;
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Each top-level key must be a valid instrument code. Invalid keys are logged and
                // skipped, and the other keys are still processed.
                if (!InstrumentMatcher.CodigoValido(prop.Name))
                {
                    Program.Log("aliases.json: ativo desconhecido '" + prop.Name + "' (use ES, NQ, RTY, GC, BTC, ETH)");
                    continue;
                }
                // A value can be either an array of strings or a single string. Non-string array
                // items are skipped, and n counts only the aliases AddAlias accepted.
                if (prop.Value.ValueKind == JsonValueKind.Array)
                    foreach (var item in prop.Value.EnumerateArray())
                    { if (item.ValueKind == JsonValueKind.String && InstrumentMatcher.AddAlias(prop.Name, item.GetString()!)) n++; }
                else if (prop.Value.ValueKind == JsonValueKind.String && InstrumentMatcher.AddAlias(prop.Name, prop.Value.GetString()!)) n++;
            }
            // The count covers every asset in the file combined.
            Program.Log("aliases.json: " + n + " apelido(s) extra(s) carregado(s)");
        }
        catch (Exception ex) { Program.Log("aliases.json invalido: " + ex.Message); }
    }
}
