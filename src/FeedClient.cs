/*
 * Authorizes this computer against a remote API and loads a per-instrument market data JSON for
 * the overlay. FeedClient works out a machine ID, and Check calls /check to fill a FeedStatus with
 * authorization, session token and expiry. Fetch needs that status to be authorized and to carry a
 * token, then calls /data and returns the raw bytes. JsonIn turns those bytes, or a file on disk,
 * into one Inst per fixed symbol, and it also overwrites static announcement fields on each parse.
 * The HttpClient and the override strings are static and shared by every caller, and the remaining
 * classes are plain holders for options, zone settings and watcher state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace GammaOverlayNative
{
    //feed JSON: /check autentica, /data entrega o JSON
    internal static class FeedClient
    {
        // Base fixa da API; pode ser sobrescrita por BaseUrlOverride.
        public const string BaseUrl = "https://auth.feedhost.example";

        // Identidade desta copia da app, enviada no /check.
        public const string Platform = "overlay";
        public const string ClientVersion = "1.0.0";

        /// <summary>
        /// Read only by ResolveMachineId; a whitespace-only value counts as empty, and a set value
        /// is returned trimmed and uppercased without touching hardware or disk.
        /// </summary>
        public static string IdForcado = "";           //se preenchido, ignora tudo
        public static string BaseUrlOverride = "";     //URL da API (sem barra final) — sobrescreve BaseUrl
        /// <summary>
        /// Written as a side effect of ResolveMachineId; if the final write of a generated ID
        /// fails, it keeps whatever an earlier step set.
        /// </summary>
        public static string OrigemDispositivo = "";   //de onde veio o ID: hardware/arquivo/forcado/gerado

        /// <summary>
        /// Built lazily by the Http getter and then reused for every request.
        /// </summary>
        private static HttpClient http;

        // Base efetiva: override se houver; senao a fixa.
        public static string Base()
        {
            string o = (BaseUrlOverride ?? "").Trim();
            return (o.Length > 0 ? o : BaseUrl).TrimEnd('/');
        }

        // false: HttpClient sem proxy
        public static bool UsarProxy = true;

        /// <summary>
        /// The client is created on first use only, so changing UsarProxy afterwards has no effect
        /// on later requests.
        /// </summary>
        private static HttpClient Http
        {
            get
            {
                if (http == null) http = CreateClient();
                return http;
            }
        }

        private static HttpClient CreateClient()
        {
            var handler = new HttpClientHandler { AllowAutoRedirect = true };
            if (!UsarProxy) { handler.UseProxy = false; handler.Proxy = null; }
            var c = new HttpClient(handler);
            // This caps every request at 30 seconds, so a caller timeout of 60 still ends at 30;
            // the shorter of this and the per-call token wins.
            c.Timeout = TimeSpan.FromSeconds(30);
            // Wrapped so that a rejected header value cannot stop the client from being created.
            try { c.DefaultRequestHeaders.UserAgent.ParseAdd("GammaOverlay/1.0.0"); } catch { }
            return c;
        }

        //hostname legivel deste PC (ate 40 caracteres), enviado no /check
        public static string HostName()
        {
            try
            {
                string h = Environment.MachineName ?? "";
                // Example: a 45-character machine name is cut to its first 40 characters.
                return h.Length > 40 ? h.Substring(0, 40) : h;
            }
            catch { return ""; }
        }

        //monta a URL do /check
        // ref = codigo de afiliacao (opcional)
        public static string BuildCheckUrl(string machineId, string email, string affiliate)
        {
            // Fills in the fixed platform, this PC's host name and the client version.
            return BuildCheckUrl(machineId, email, affiliate, Platform, HostName(), ClientVersion);
        }

        public static string BuildCheckUrl(string machineId, string email, string affiliate,
            string platform, string host, string version)
        {
            string url = Base() + "/check?id=" + Uri.EscapeDataString((machineId ?? "").Trim().ToUpperInvariant())
                                + "&email=" + Uri.EscapeDataString((email ?? "").Trim().ToLowerInvariant())
                                + "&platform=" + Uri.EscapeDataString(
                                    (platform ?? Platform).Trim().ToLowerInvariant());

            // The optional parameters are appended only when non-blank, in the order host, v, ref.
            string h = (host ?? "").Trim();
            if (h.Length > 0) url += "&host=" + Uri.EscapeDataString(h);

            string v = (version ?? "").Trim();
            if (v.Length > 0) url += "&v=" + Uri.EscapeDataString(v);

            string a = (affiliate ?? "").Trim();
            if (a.Length > 0) url += "&ref=" + Uri.EscapeDataString(a);

            return url;
        }

        // id em MAIUSCULAS, email em minusculas
        public static string BuildDataUrl(string token, string machineId, string email)
        {
            // The token is escaped as given, without trimming, unlike id and email, which are
            // normalized the same way as in BuildCheckUrl.
            return Base() + "/data?token=" + Uri.EscapeDataString(token ?? "")
                          + "&id=" + Uri.EscapeDataString((machineId ?? "").Trim().ToUpperInvariant())
                          + "&email=" + Uri.EscapeDataString((email ?? "").Trim().ToLowerInvariant());
        }

        //checa autorizacao (sincrono, timeout proprio). sem rede -> Authorized=false+status
        public static FeedStatus Check(string machineId, string email, string affiliate, int timeoutSec)
        {
            return Check(machineId, email, affiliate, timeoutSec, Platform);
        }

        public static FeedStatus Check(string machineId, string email, string affiliate,
            int timeoutSec, string platform)
        {
            var st = new FeedStatus();
            // Returns without any network call, so Authorized keeps whatever FeedStatus starts
            // with.
            if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(email))
            {
                st.Status = "sem machineId/email";st.Message = "informe o e-mail e o identificador deste computador";return st;
            }
            try
            {
                string url = BuildCheckUrl(machineId, email, affiliate, platform, HostName(), ClientVersion);
                using (var ct = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec)))
                {
                    // Blocks the calling thread until the response arrives, the token expires or
                    // the client timeout fires.
                    using (var resp = Http.GetAsync(url, ct.Token).GetAwaiter().GetResult())
                    {
                        string body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        // On a non-2xx reply ParseAuth is skipped, so Authorized is not set from
                        // the body; Status becomes, for example, "http 503" and Message holds at
                        // most 200 characters of the body.
                        if (!resp.IsSuccessStatusCode)
                        {
                            st.Status = "http " + ((int)resp.StatusCode);
                            st.Message = Shorten(body, 200); //resposta inesperada
                        }
                        else ParseAuth(body, st);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a timeout cancellation, lands here; Authorized is not
                // changed in this branch.
                st.Status = "network_error"; st.Message = ex.GetType().Name + ": " + ex.Message;
            }
            return st;
        }

        //parseia {"authorized":bool,"status":str,"type":str,"message":str,"pay_url":str,...}
        //authorized so vale como bool nativo
        public static void ParseAuth(string json, FeedStatus st)
        {
            // A null target is ignored silently.
            if (st == null) return;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    JsonElement r = doc.RootElement;
                    JsonElement v;
                    if (r.TryGetProperty("authorized", out v))
                    {
                        // A string "true" or a number 1 leaves Authorized unchanged.
                        if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
                            st.Authorized = v.GetBoolean();                 //bool nativo
                    }
                    // Each text field is overwritten only when present as a JSON string; otherwise
                    // st keeps its previous value.
                    if (r.TryGetProperty("status", out v) && v.ValueKind == JsonValueKind.String) st.Status = v.GetString();
                    if (r.TryGetProperty("type", out v) && v.ValueKind == JsonValueKind.String) st.Type = v.GetString();
                    if (r.TryGetProperty("message", out v) && v.ValueKind == JsonValueKind.String) st.Message = v.GetString();
                    if (r.TryGetProperty("pay_url", out v) && v.ValueKind == JsonValueKind.String) st.PayUrl = v.GetString();
                    if (r.TryGetProperty("token", out v) && v.ValueKind == JsonValueKind.String) st.Token = v.GetString();
                    // unix timestamps -> long
                    st.Expires = LerLong(r, "expires", st.Expires);
                    st.TokenExpires = LerLong(r, "token_expires", st.TokenExpires);
                    st.EmUsoDesde = LerLong(r, "in_use_since", st.EmUsoDesde);
                    //quantos aparelhos o plano permite
                    int mx;
                    // A missing or unreadable "max" leaves MaxAparelhos untouched.
                    if (LerInt(r, "max", out mx)) st.MaxAparelhos = mx;
                    //plano vitalicio: neverExpires=true -> nunca expira no app
                    if (r.TryGetProperty("neverExpires", out v) && v.ValueKind == JsonValueKind.True) st.NeverExpires = true;
                    //aparelho em uso: in_use_host; fallback para host so se ainda vazio e nao autorizado
                    string s;
                    // A non-empty in_use_host always wins; plain "host" is used only when
                    // in_use_host is absent or empty, host is a string, AparelhoEmUso is still
                    // empty and the reply did not authorize.
                    if (LerTexto(r, "in_use_host", out s) && s.Length > 0) st.AparelhoEmUso = s;
                    else if (LerTexto(r, "host", out s) && st.AparelhoEmUso.Length == 0 && !st.Authorized)
                        st.AparelhoEmUso = s;
                }
            }
            catch (Exception pe) { st.Authorized = false; st.Status = "resposta_invalida"; st.Message = pe.GetType().Name + ": " + Shorten(pe.Message, 120); return; }
            //expiracao no app: usa o expires que a API manda; ausente (0) = autoriza
            if (st.Authorized && st.Expires > 0 && !st.NeverExpires)
            {
                // Example: with Expires = 1000 and a current time of 2000, the status becomes
                // unauthorized and "expired"; Expires = 0 skips this check entirely, and the
                // invalid-JSON path returns before reaching it.
                long tAgora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (st.Expires <= tAgora) { st.Authorized = false; st.Status = "expired"; }
            }
        }

        //le texto: so aceita string JSON
        private static bool LerTexto(JsonElement r, string nome, out string valor)
        {
            valor = "";
            JsonElement v;
            if (!r.TryGetProperty(nome, out v)) return false;
            // A number or any other kind returns false with valor set to "".
            if (v.ValueKind == JsonValueKind.String) { valor = v.GetString() ?? ""; return true; }
            return false;
        }

        //leitura tolerante: valor pode vir como numero JSON ou como string; invalido -> padrao
        private static long LerLong(JsonElement r, string nome, long padrao)
        {
            JsonElement v;
            // An absent key returns padrao, and so does a JSON null, boolean, object or array.
            if (!r.TryGetProperty(nome, out v)) return padrao;
            if (v.ValueKind == JsonValueKind.Number)
            {
                long n;
                if (v.TryGetInt64(out n)) return n;
                double d;
                // A fraction is truncated toward zero, so 12.9 becomes 12; TryGetInt64 rejects a
                // literal with a decimal point even when it is whole.
                if (v.TryGetDouble(out d)) return (long)d;   //ex.: 1974016142.0
                return padrao;
            }
            if (v.ValueKind == JsonValueKind.String)
            {
                long n;
                // Surrounding spaces are allowed, so "  42 " gives 42, while "4.2" or "abc" falls
                // through to padrao.
                if (long.TryParse((v.GetString() ?? "").Trim(), out n)) return n;
            }
            return padrao;
        }

        private static bool LerInt(JsonElement r, string nome, out int valor)
        {
            valor = 0;
            // long.MinValue serves as the "absent" marker, so a real value of long.MinValue is
            // also treated as missing.
            long n = LerLong(r, nome, long.MinValue);
            if (n == long.MinValue) return false;
            valor = (int)n;
            return true;
        }

        //puxa o JSON: GET /data com o token da sessao
        public static FeedResult Fetch(string machineId, string email, FeedStatus auth, int timeoutSec)
        {
            FeedResult res = new FeedResult();
            // When auth is given, res.Auth is the same object, so the Authorized changes below are
            // visible to the caller.
            res.Auth = auth ?? new FeedStatus();
            if (auth == null || !auth.Authorized)
            { res.Error = "nao autorizado (" + (auth == null ? "sem check" : auth.Status) + ")"; return res; }
            // Both checks run before any request, so an unauthorized or tokenless status never
            // reaches the network.
            if (string.IsNullOrWhiteSpace(auth.Token))
            { res.Error = "sem token de sessao"; return res; }
            try
            {
                using (var ct = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec)))
                {
                    using (var resp = Http.GetAsync(BuildDataUrl(auth.Token, machineId, email), ct.Token).GetAwaiter().GetResult())
                    {
                        // The body is read in full before the status check, even for error
                        // replies.
                        byte[] bytes = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                        if (!resp.IsSuccessStatusCode)
                        {
                            int code = (int)resp.StatusCode;
                            res.Error = "http " + code + " " + resp.ReasonPhrase;
                            // 409 sets EmUso and returns without clearing Authorized, unlike
                            // 401/403.
                            if (code == 409)
                            { res.EmUso = true; return res; } //mesmo id/email ja aberto em outro aparelho
                            if (code == 401 || code == 403)
                                res.Auth.Authorized = false; //sessao/licenca caiu -> re-checa
                            return res;
                        }
                        // Even a 2xx reply is rejected below 200 bytes; for example, a 150-byte
                        // body gives "resposta vazia/curta (150 bytes)" and Ok stays false.
                        if (bytes == null || bytes.Length < 200)
                        { res.Error = "resposta vazia/curta (" + (bytes==null?0:bytes.Length) + " bytes)"; return res; }
                        // The bytes are kept unparsed; Ok is true only on this path.
                        res.Json = bytes; res.Ok = true;
                    }
                }
            }
            catch (Exception ex)
            {
                res.Error = ex.GetType().Name + ": " + ex.Message;
                // Any exception, including cancellation by timeout, clears Authorized on the
                // shared status object, so the next cycle has to call Check again.
                res.Auth.Authorized = false; //timeout/falha de rede: nao manter a sessao antiga
            }
            return res;
        }

        //resolve o ID do computador:
        //forcado -> identidade derivada do hardware -> machineid.txt -> OVL-* gerado e gravado
        public static string ResolveMachineId(string fromConfig, string baseDir)
        {
            // This overload always tries the hardware-derived ID first.
            return ResolveMachineId(fromConfig, baseDir, true);
        }

        /// <summary>
        /// The order is: forced value, hardware-derived ID, machineid.txt, a second hardware
        /// attempt, then a newly generated ID; each path that returns an ID also sets
        /// OrigemDispositivo.
        /// </summary>
        public static string ResolveMachineId(string fromConfig, string baseDir, bool usarDispositivo)
        {
            // 0) override explicito
            if (!string.IsNullOrWhiteSpace(IdForcado))
            { OrigemDispositivo = "forcado"; return IdForcado.Trim().ToUpperInvariant(); }

            string arq;

            // 1) identidade derivada do hardware
            if (usarDispositivo)
            {
                string origem = "";
                string dev = DeviceId.Atual(out origem);
                if (!string.IsNullOrWhiteSpace(dev))
                {
                    // fromConfig is never returned; it only adds " (config ignorado)" to the
                    // origin label when it differs from the derived ID, ignoring case.
                    OrigemDispositivo = (!string.IsNullOrWhiteSpace(fromConfig)
                        && !string.Equals(fromConfig.Trim(), dev, StringComparison.OrdinalIgnoreCase))
                        ? origem + " (config ignorado)" : origem;
                    return dev.ToUpperInvariant();
                }
                OrigemDispositivo = "indisponivel";
            }

            // 2) arquivo (escrito por execucao anterior)
            arq = Path.Combine(baseDir ?? ".", "machineid.txt");
            // Read errors are swallowed, so an unreadable file falls through to the next step.
            try
            {
                if (File.Exists(arq))
                {
                    // The content is trimmed and uppercased; an empty or whitespace-only file
                    // counts as missing.
                    string lido = File.ReadAllText(arq).Trim();
                    if (lido.Length > 0)
                    {
                        OrigemDispositivo = "arquivo";
                        return lido.ToUpperInvariant();
                    }
                }
            }
            catch { }

            // 2b) nova tentativa do derivado
            if (usarDispositivo)
            {
                // Reached only when the file was missing, empty or unreadable, so the derived ID
                // gets a second try before a random one is generated.
                string origem = "";
                string dev = DeviceId.Atual(out origem);
                if (!string.IsNullOrWhiteSpace(dev))
                {
                    OrigemDispositivo = origem;
                    return dev.ToUpperInvariant();
                }
                OrigemDispositivo = "indisponivel";
            }

            // 3) ultimo recurso: ID random OVL-<hex12>, gravado em machineid.txt
            try
            {
                // Example shape: "OVL-" plus 12 uppercase hex characters from a new GUID, 16
                // characters in all.
                string novo = "OVL-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
                // Written as UTF-8 without a byte order mark, so step 2 reads it back on the next
                // run instead of generating a new ID.
                File.WriteAllText(arq, novo, new UTF8Encoding(false));
                OrigemDispositivo = "gerado";
                return novo;
            }
            catch { return ""; }
        }

        private static string Shorten(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Example: a 250-character string with n = 200 becomes its first 200 characters
            // followed by "...".
            return s.Length <= n ? s : s.Substring(0, n) + "...";
        }
    }

    /// <summary>
    /// When built by ParseLevels, Price is always greater than 0, and a missing value reads as 0.
    /// </summary>
    internal class Lvl { public double Price; public double Value; }
    /// <summary>
    /// ParseSr builds these without filtering, so Price and GexValue may be 0 when their keys are
    /// missing.
    /// </summary>
    internal class Sr { public string Label; public double Price; public double GexValue; }

    //uma linha do perfil de gamma: preco, parcelas Etf+Idx e o total
    internal class BarRow { public double Price; public double Etf; public double Idx; public double Total { get { return Etf + Idx; } } }
    /// <summary>
    /// Maps text settings to mode codes and back; "all" gives 2, which reads back as "todas", and
    /// "idx" gives 2, which reads back as "index".
    /// </summary>
    internal static class Opcoes
    {
        public static int Exp(string v, int padrao)
        {
            if (string.IsNullOrEmpty(v)) return padrao;
            switch (v.Trim().ToLowerInvariant())
            {
                // Input is trimmed and lowercased first, so " 0DTE " gives 1; unknown text returns
                // the caller's default.
                case "blended": return 0; case "0dte": return 1; case "todas": case "all": return 2;
                default: return padrao;
            }
        }
        public static int Fonte(string v, int padrao)
        {
            if (string.IsNullOrEmpty(v)) return padrao;
            switch (v.Trim().ToLowerInvariant())
            {
                case "combined": return 0; case "etf": return 1; case "index": case "idx": return 2;
                default: return padrao;
            }
        }
        public static string ExpNome(int modo)
        {
            // Any mode other than 0 or 1, including a negative one, is named "todas".
            switch (modo) { case 1: return "0dte"; case 0: return "blended"; default: return "todas"; }
        }
        public static string FonteNome(int modo)
        {
            // Any mode other than 0 or 1 is named "index".
            switch (modo) { case 1: return "etf"; case 0: return "combined"; default: return "index"; }
        }
    }

    /// <summary>
    /// Per-zone display and data settings; a value of -1 or "" means the zone inherits the global
    /// setting instead of overriding it.
    /// </summary>
    internal class Zone
    {
        public int Id;
        public string Instrument = "ES";
        public System.Drawing.Rectangle Rect;
        public bool CoordFixo;
        public bool AtivoIncerto;
        public string Coordinate = "";  //"" = usa o Chart Coordinate global
        public string Expiracao = "";   //"" = usa o fallback global
        public string Fonte = "";       //"" = usa o fallback global
        public string ZgModo = "";
        public double GexMin = -1;      //-1 = nao definido por zona
        public double PanoMin = -1;
        // overrides por zona: -1 / "" = nao definido por zona -> vale o global
        public int BarScale = -1;       //-1 = usa escala global
        public int MostraBarras = -1;   // -1 herda  | 0 oculta | 1 mostra
        public int MostraPano   = -1;
        public int MostraLiquidez = -1;
        public int MostraSr     = -1;
        public string SrEstilo  = "";   // "" herda
        public int MostraBias   = -1;
        public int RotuloFundoZ = -1;   //-1 herda
        public double RotuloFonteZ = -1;//-1 herda
        public string RotuloCorZ  = ""; //"" herda
        public double BarEspZ   = -1;   //-1 herda
        public double PanoEspZ  = -1;
        public double LargBarZ  = -1;   // largura da coluna (px)
        public double LargPanoZ = -1;   // largura do pilar (px)
        public int PanoRotFundoZ = -1;
        public double PanoRotFonteZ = -1;
        public string PanoRotCorZ   = ""; // "" herda
        /// <summary>
        /// Example output: "zona 3 (ES) " followed by the rectangle's own text form.
        /// </summary>
        public override string ToString() { return "zona " + Id + " (" + Instrument + ") " + Rect.ToString(); }
    }

    /// <summary>
    /// Per-zone watch state: a baseline and a latest reading, failure and give-up counters, and a
    /// pending scale change.
    /// </summary>
    internal class Vigia
    {
        public Leitura? Ref;
        public Leitura? Ult;
        public bool Stale;
        public int Fails;
        public int GiveUps;
        public bool Desistiu;
        public int Ruins;
        public DateTime LastProbe;
        public int ProbeDivergente;
        public bool UltimoGridOk;
        public MudancaEscala Pendente;
        public double PendenteZoom;
        public double PendenteDesloc;
        public void Zerar()
        {
            Ref = null; Ult = null;
            // Clears only the baseline and pending change; the counters and Stale are kept.
            Pendente = MudancaEscala.Nada;  //nova baseline, sem pendencia antiga
        }
        //Reiniciar: zera estado de falha/desistencia e a baseline
        public void Reiniciar()
        {
            // Ruins, LastProbe, ProbeDivergente, UltimoGridOk, the pending zoom and offset, and
            // the Last* timestamps are left as they were.
            Stale = false; StaleSince = DateTime.MinValue;
            Fails = 0; GiveUps = 0; Desistiu = false;
            Zerar();
        }
        public DateTime StaleSince = DateTime.MinValue;
        public DateTime LastOcr = DateTime.MinValue;
        public DateTime LastLog = DateTime.MinValue;
        public DateTime LastInfo = DateTime.MinValue;
    }

    /// <summary>
    /// One instrument's parsed snapshot; a non-empty Error marks an entry built without usable
    /// data, and numeric fields stay 0 when their keys are missing.
    /// </summary>
    internal class Inst
    {
        public string Name = "";
        public double Spot, Zg, ZgEtf, ZgIdx, DexB, MaxGexAbs, Vxx, Scroll;
        public double BasisSpot, BasisForward;
        public bool HasBasis;
        public int BiasScore, BiasRegime, BiasSlope, BiasVxx, BiasExh, BiasOi;
        public string BiasSignal = "";
        public string OiSide = "";
        public string Ts = "";
        public string Expiries = "";     // expirations_used
        public string BiasEntry = "";    // bias.entry
        public List<Lvl> Levels = new List<Lvl>(), EtfLevels = new List<Lvl>(), IdxLevels = new List<Lvl>();
        public List<Lvl> Levels0dte = new List<Lvl>(), Etf0dte = new List<Lvl>(), Idx0dte = new List<Lvl>();
        public List<Lvl> Panorama = new List<Lvl>(), Liquidez = new List<Lvl>();
        public List<Sr> Sup = new List<Sr>(), Res = new List<Sr>();
        public string Error = ""; //preenchido se o JSON deste instrumento nao pode ser lido
        public string MarketStatus = "";  // "" = campo ausente no JSON
        public bool CashSessionOpen = false;

        /// <summary>
        /// Replaced only by a positive tick_size from the JSON.
        /// </summary>
        public double TickSize = 0.25;
        public DateTime LoadedAt = DateTime.MinValue;
    }

    //le o JSON de dados do feed (System.Text.Json)
    internal static class JsonIn
    {
        /// <summary>
        /// Accepts a JSON number or an invariant-culture numeric string, so "1.5e3" gives 1500 and
        /// "1,5" gives def; def is also used when d is not an object.
        /// </summary>
        public static double Num(JsonElement d, string key, double def = 0)
        {
            JsonElement v;
            if (d.ValueKind != JsonValueKind.Object || !d.TryGetProperty(key, out v)) return def;
            if (v.ValueKind == JsonValueKind.Number) { double n; return v.TryGetDouble(out n) ? n : def; }
            if (v.ValueKind == JsonValueKind.String) { double n; return double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out n) ? n : def; }
            return def;
        }
        /// <summary>
        /// Non-string values come back as their raw JSON text, so 42 gives "42"; only null or a
        /// missing key gives def.
        /// </summary>
        public static string Str(JsonElement d, string key, string def = "")
        {
            JsonElement v;
            if (d.ValueKind != JsonValueKind.Object || !d.TryGetProperty(key, out v)) return def;
            if (v.ValueKind == JsonValueKind.String) return v.GetString();
            if (v.ValueKind == JsonValueKind.Null || v.ValueKind == JsonValueKind.Undefined) return def;
            return v.ToString();
        }

        //anuncios lidos da raiz do JSON do feed
        public static string Anuncio = "";      //chave "announcement"
        public static string AnuncioWeb = "";   //"announcement_web"
        public static string AnuncioMt = "";    //"announcement_mt"

        //tem conteudo real? (ao menos uma letra ou digito)
        public static bool TemTexto(string s)
        {
            // Example: "---" or "  " returns false, while "a." returns true.
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s)
                if (char.IsLetterOrDigit(c)) return true;
            return false;
        }
        //o texto que vale: o primeiro com conteudo entre AnuncioWeb, Anuncio e AnuncioMt; senao ""
        public static string AnuncioTexto()
        {
            // The web text takes priority over the general one, and the general over the mt one;
            // the winner is returned trimmed.
            string[] cand = { AnuncioWeb, Anuncio, AnuncioMt };
            foreach (string c in cand)
                if (TemTexto(c)) return c.Trim();
            return "";
        }

        static bool Obj(JsonElement parent, string key, out JsonElement child)
        {
            child = default(JsonElement);
            // True only when the key exists and holds an object; a key holding an array or a
            // string counts as absent.
            return parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(key, out child) && child.ValueKind == JsonValueKind.Object;
        }

        static void ParseLevels(JsonElement d, string key, List<Lvl> dest)
        {
            JsonElement arr;
            // A missing key or a non-array value leaves dest unchanged.
            if (d.ValueKind != JsonValueKind.Object || !d.TryGetProperty(key, out arr) || arr.ValueKind != JsonValueKind.Array) return;
            foreach (JsonElement it in arr.EnumerateArray())
            {
                if (it.ValueKind != JsonValueKind.Object) continue;
                double p = Num(it, "price"), v = Num(it, "value");
                // Entries with price 0, a negative price or a missing price are dropped;
                // non-object entries are skipped before this.
                if (p > 0) dest.Add(new Lvl { Price = p, Value = v });
            }
        }

        static void ParseSr(JsonElement d, string key, List<Sr> dest)
        {
            JsonElement arr;
            if (d.ValueKind != JsonValueKind.Object || !d.TryGetProperty(key, out arr) || arr.ValueKind != JsonValueKind.Array) return;
            foreach (JsonElement it in arr.EnumerateArray())
            {
                if (it.ValueKind != JsonValueKind.Object) continue;
                // Every object entry is kept, with missing fields becoming "" or 0.
                dest.Add(new Sr { Label = Str(it, "label"), Price = Num(it, "price"), GexValue = Num(it, "gex_value") });
            }
        }

        //compat com chamadores antigos: um instrumento por chamada (relê o JSON)
        public static Inst Load(string jsonPath, string instrument)
        {
            Inst z;
            // Re-reads and re-parses the whole file on each call; the lookup is case-sensitive, so
            // "es" misses and gets "instrumento ausente".
            if (LoadAll(jsonPath).TryGetValue(instrument, out z)) return z;
            return new Inst { Name = instrument, LoadedAt = DateTime.Now, Error = "instrumento ausente" };
        }

        //mesmo parse do disco, a partir dos bytes ja em memoria
        public static Dictionary<string, Inst> LoadAllFromBytes(byte[] bytes)
        {
            var map = new Dictionary<string, Inst>();
            // Cleared before parsing, so invalid bytes leave all three announcements empty.
            Anuncio = ""; AnuncioWeb = ""; AnuncioMt = "";
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(bytes))
                {
                    Anuncio = Str(doc.RootElement, "announcement", "").Trim();
                    AnuncioWeb = Str(doc.RootElement, "announcement_web", "").Trim();
                    AnuncioMt = Str(doc.RootElement, "announcement_mt", "").Trim();
                    // The map always ends up with every name in InstNames; a symbol missing from
                    // the JSON or not an object gets an Error entry instead of data.
                    foreach (string n in InstNames)
                    {
                        JsonElement child;
                        if (Obj(doc.RootElement, n, out child))
                            map[n] = ParseOne(child, n);
                        else
                            map[n] = new Inst { Name = n, LoadedAt = DateTime.Now, Error = "nao esta no JSON" };
                    }
                }
            }
            catch (Exception ex)
            {
                // A parse failure gives every instrument the same error message.
                string msg = ex.GetType().Name + ": " + ex.Message;
                foreach (string n in InstNames)
                    map[n] = new Inst { Name = n, LoadedAt = DateTime.Now, Error = msg };
            }
            return map;
        }
        /// <summary>
        /// Fixed symbol list; top-level JSON keys outside it are ignored.
        /// </summary>
        static readonly string[] InstNames = { "ES", "NQ", "RTY", "GC", "BTC", "ETH" };
        public static Dictionary<string, Inst> LoadAll(string jsonPath)
        {
            var map = new Dictionary<string, Inst>();
            try
            {
                //nunca trava o overlay: arquivo ausente ou bloqueado -> todos os instrumentos viram "sem dados"
                if (!File.Exists(jsonPath))
                {
                    foreach (string n in InstNames)
                        map[n] = new Inst { Name = n, LoadedAt = DateTime.Now, Error = "JSON nao encontrado: " + jsonPath };
                    return map;
                }
                // A missing file returns before this call, so the announcement fields keep their
                // old values and are not cleared.
                return LoadAllFromBytes(File.ReadAllBytes(jsonPath));
            }
            catch (Exception ex)
            {
                // Covers read errors such as a locked file, so the caller still gets one entry per
                // symbol.
                string msg = ex.GetType().Name + ": " + ex.Message;
                foreach (string n in InstNames)
                    map[n] = new Inst { Name = n, LoadedAt = DateTime.Now, Error = msg };
                return map;
            }
        }

        static Inst ParseOne(JsonElement d, string instrument)
        {
            // Error stays "", since d is already known to be an object and every missing field
            // falls back to its default.
            Inst z = new Inst { Name = instrument, LoadedAt = DateTime.Now };
            z.Spot = Num(d, "current_price_est");
            z.Zg = Num(d, "zero_gamma");
            z.ZgEtf = Num(d, "zero_gamma_etf");
            z.ZgIdx = Num(d, "zero_gamma_index");
            z.DexB = Num(d, "dex_billions");
            z.MaxGexAbs = Num(d, "max_gex_abs");
            z.Vxx = Num(d, "vxx_change_pct");
            z.Scroll = Num(d, "scroll");
            z.Ts = Str(d, "timestamp_et");
            JsonElement exp;
            // Each element is converted with ToString, so ["a","b"] becomes "a, b"; when the key
            // is absent, Expiries stays "".
            if (d.TryGetProperty("expirations_used", out exp) && exp.ValueKind == JsonValueKind.Array)
            {
                List<string> es = new List<string>();
                foreach (JsonElement e in exp.EnumerateArray()) es.Add(e.ToString());
                z.Expiries = string.Join(", ", es.ToArray());
            }
            JsonElement b;
            if (Obj(d, "bias", out b))
            {
                // Casting truncates toward zero, so 2.7 gives 2 and -1.5 gives -1.
                z.BiasScore = (int)Num(b, "score");
                z.BiasSignal = Str(b, "signal");
                z.OiSide = Str(b, "oi_side");
                z.BiasEntry = Str(b, "entry");
                z.BiasRegime = (int)Num(b, "regime_component");
                z.BiasSlope = (int)Num(b, "slope_component");
                z.BiasVxx = (int)Num(b, "vxx_component");
                z.BiasExh = (int)Num(b, "exhaustion_component");
                z.BiasOi = (int)Num(b, "oi_component");
            }
            JsonElement bif;
            if (Obj(d, "basis_info", out bif))
            {
                z.BasisSpot = Num(bif, "spot");
                z.BasisForward = Num(bif, "forward");
                // HasBasis is true only when spot is positive; a forward alone does not set it.
                z.HasBasis = z.BasisSpot > 0;
            }
            ParseLevels(d, "gex_levels", z.Levels);
            ParseLevels(d, "gex_levels_etf", z.EtfLevels);
            ParseLevels(d, "gex_levels_index", z.IdxLevels);
            ParseLevels(d, "gex_levels_0dte", z.Levels0dte);
            ParseLevels(d, "gex_levels_etf_0dte", z.Etf0dte);
            ParseLevels(d, "gex_levels_index_0dte", z.Idx0dte);
            ParseLevels(d, "panorama_v4", z.Panorama);
            ParseLevels(d, "liquidity_zones", z.Liquidez);
            ParseSr(d, "support", z.Sup);
            ParseSr(d, "resistance", z.Res);
            //market_status (open|closed|early_close|unknown). Ausente -> "".
            z.MarketStatus = Str(d, "market_status");
            JsonElement cso;
            // Only a native JSON boolean is read; "true" as a string leaves the default false.
            if (d.TryGetProperty("cash_session_open", out cso) && (cso.ValueKind == JsonValueKind.True || cso.ValueKind == JsonValueKind.False))
                z.CashSessionOpen = cso.GetBoolean();
            double ts = Num(d, "tick_size");
            if (ts > 0) z.TickSize = ts;
            return z;
        }
    }
}
