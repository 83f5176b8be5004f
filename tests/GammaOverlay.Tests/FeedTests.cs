/*
 * Tests the licence and feed rules through the public surface of FeedClient and FeedStatus, plus
 * two private members of OverlayForm. Some cases only parse or classify a /check answer. Others
 * run Fetch against a dead loopback port, or against a one-shot HttpListener that answers with a
 * chosen status. FeedClient's static settings BaseUrlOverride and IdForcado are shared by every
 * test, so each test that sets one puts it back to empty in a finally block. The form test builds
 * OverlayForm without its constructor and injects the private fields the code under test reads.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GammaOverlayNative;

namespace GammaOverlay.Tests;

// Licence and feed rules: the /check answer, its classification and the /data refusals.
public class FeedTests
{
    /// <summary>
    /// Each row gives the raw /check body, then the expected Authorized, Status and AparelhoEmUso;
    /// expires 1000000000 is a Unix time in the past, and text that is not JSON yields status
    /// "resposta_invalida".
    /// </summary>
    [Theory]
    // only a native JSON bool authorizes
    [InlineData("{\"authorized\":\"true\",\"status\":\"active\"}", false, "active", "")]
    [InlineData("{\"authorized\":1,\"status\":\"active\"}", false, "active", "")]
    [InlineData("{\"authorized\":true,\"status\":\"active\",\"token\":\"t\"}", true, "active", "")]
    // an expiry in the past withdraws the authorization
    [InlineData("{\"authorized\":true,\"status\":\"active\",\"expires\":1000000000}", false, "expired", "")]
    [InlineData("{\"authorized\":true,\"status\":\"lifetime\",\"expires\":1000000000,\"neverExpires\":true}", true, "lifetime", "")]
    // in_use_host wins; host only when refused and nothing else named the machine
    [InlineData("{\"authorized\":false,\"status\":\"in_use\",\"in_use_host\":\"PC-A\",\"host\":\"PC-B\"}", false, "in_use", "PC-A")]
    [InlineData("{\"authorized\":false,\"status\":\"in_use\",\"host\":\"PC-B\"}", false, "in_use", "PC-B")]
    [InlineData("{\"authorized\":true,\"status\":\"active\",\"host\":\"PC-B\"}", true, "active", "")]
    [InlineData("not json", false, "resposta_invalida", "")]
    public void ParseAuth_le_a_resposta_do_check(string json, bool autorizado, string status, string aparelho)
    {
        // A fresh FeedStatus is filled in place by ParseAuth, so any field the JSON does not set
        // keeps its default (empty AparelhoEmUso).
        var st = new FeedStatus();
        FeedClient.ParseAuth(json, st);
        Assert.Equal(autorizado, st.Authorized);
        Assert.Equal(status, st.Status);
        Assert.Equal(aparelho, st.AparelhoEmUso);
    }

    /// <summary>
    /// Status matching ignores case ("No_License" gives SemLicenca); blank or "active" text gives
    /// Desconhecido; any unknown status with authorized true gives Ok, and only "trial_created"
    /// gives TrialNovo.
    /// </summary>
    [Theory]
    [InlineData("trial_created", true, nameof(FeedKind.TrialNovo))]
    [InlineData("qualquer", true, nameof(FeedKind.Ok))]
    [InlineData("  ", true, nameof(FeedKind.Desconhecido))]
    [InlineData("No_License", false, nameof(FeedKind.SemLicenca))]
    [InlineData("active", false, nameof(FeedKind.Desconhecido))]
    [InlineData("trial_expired", false, nameof(FeedKind.Expirado))]
    [InlineData("http 503", false, nameof(FeedKind.ErroRede))]
    [InlineData("sem machineId/email", false, nameof(FeedKind.EmailAusente))]
    [InlineData("pay_gate", false, nameof(FeedKind.PayGate))]
    [InlineData("wrong_activation", false, nameof(FeedKind.WrongActivation))]
    public void Classificar_mapeia_o_status(string status, bool autorizado, string esperado)
    {
        // The expected kinds come as nameof strings because attribute data is compile-time, so the
        // result is compared through ToString.
        Assert.Equal(esperado, FeedStatus.Classificar(status, autorizado).ToString());
    }

    [Theory]
    [InlineData(1.5, false, 2)]     // dia parcial arredonda para cima
    [InlineData(-0.5, false, 0)]    // venceu ha meio dia
    [InlineData(10, true, -1)]      // vitalicia
    [InlineData(0, false, -1)]      // sem data (Expires = 0)
    public void Dias_restantes(double emDias, bool vitalicia, int esperado)
    {
        // Expiry is set relative to the current clock: 1.5 days is 129600 s ahead and must round
        // up to 2; half a day in the past gives 0; a lifetime licence or Expires 0 gives -1.
        long agora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var st = new FeedStatus { NeverExpires = vitalicia, Expires = emDias == 0 ? 0 : agora + (long)(emDias * 86400) };
        Assert.Equal(esperado, st.Dias);
    }

    [Theory]
    [InlineData(false, "tok", "nao autorizado")]
    [InlineData(true, "", "sem token de sessao")]
    public void Fetch_recusa_sem_autorizacao_ou_token_sem_rede(bool autorizado, string token, string erro)
    {
        // Port 9 on loopback has no listener, so if Fetch sent a request the error would be a
        // network error and would not start with the refusal text.
        FeedClient.BaseUrlOverride = "http://127.0.0.1:9";   // nada escuta: uma requisicao falharia com outro erro
        try
        {
            // The session is either not authorized or has an empty token, and Fetch must refuse
            // before any request.
            var r = FeedClient.Fetch("ID", "a@b.c", new FeedStatus { Authorized = autorizado, Status = "active", Token = token }, 5);
            Assert.False(r.Ok);
            Assert.StartsWith(erro, r.Error);
        }
        finally { FeedClient.BaseUrlOverride = ""; }
    }

    [Theory]
    [InlineData(401, false, false)]   // sessao/licenca caiu: re-checa
    [InlineData(409, true, true)]     // em uso em outro aparelho: mantem a autorizacao
    public async Task Fetch_recusa_http(int codigo, bool emUso, bool segueAutorizado)
    {
        // Binding a TcpListener to port 0 makes the OS pick a free port; the listener is stopped
        // right away so HttpListener can bind that port.
        var tl = new TcpListener(IPAddress.Loopback, 0); tl.Start();
        int porta = ((IPEndPoint)tl.LocalEndpoint).Port; tl.Stop();
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + porta + "/");
        http.Start();
        string pedido = null;
        // The server task serves exactly one request: it records the path and answers with the
        // status under test and an empty body.
        var servidor = Task.Run(() =>
        {
            var ctx = http.GetContext();
            pedido = ctx.Request.Url.AbsolutePath;
            ctx.Response.StatusCode = codigo;
            ctx.Response.Close();
        });
        FeedClient.UsarProxy = false;
        FeedClient.BaseUrlOverride = "http://127.0.0.1:" + porta;
        try
        {
            var auth = new FeedStatus { Authorized = true, Status = "active", Token = "tok" };
            var r = FeedClient.Fetch("ID", "a@b.c", auth, 10);
            // Fetch returns synchronously, so by this point the single request has been served and
            // pedido is set.
            await servidor;   // o servidor ja respondeu: a Fetch voltou com o codigo dele
            Assert.Equal("/data", pedido);
            Assert.False(r.Ok);
            Assert.StartsWith("http " + codigo, r.Error);
            Assert.Equal(emUso, r.EmUso);
            // The same FeedStatus object is passed in, so the test checks Fetch's side effect: 401
            // clears Authorized, while 409 keeps it and sets EmUso on the result.
            Assert.Equal(segueAutorizado, auth.Authorized);
        }
        finally { FeedClient.BaseUrlOverride = ""; http.Close(); }
    }

    // aba e titulo dizem o estado recusado: so a licenca vencida vira "vencida" no titulo (ui.s4);
    // o e-mail vazio nao vai ao servidor e a aba nao mostra o texto interno do Check
    [Fact]
    public void Aba_e_titulo_da_licenca_dizem_o_estado_recusado()
    {
        // The form is created without running its constructor, so no window or controls exist;
        // suppressing finalization keeps the finalizer from running on this half-built object.
        var f = (OverlayForm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(OverlayForm));
        GC.SuppressFinalize(f);
        void Por(string nome, object valor) => typeof(OverlayForm).GetField(nome, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(f, valor);
        // Vencida sets feedAuth to a status and returns what OverlayFormTests.Chamar gives back
        // for ExibeAvisoInline; only "expired" must return true.
        bool Vencida(string status) { Por("feedAuth", new FeedStatus { Status = status }); return (bool)OverlayFormTests.Chamar(f, "ExibeAvisoInline"); }
        Assert.False(Vencida("no_license"));
        Assert.True(Vencida("expired"));
        // These two labels stand in for the controls the skipped constructor would have made, so
        // REavisarEmbutido has fields to write into.
        var estado = new System.Windows.Forms.Label(); var detalhe = new System.Windows.Forms.Label();
        Por("cfgLicEstado", estado); Por("cfgLicDetalhe", detalhe);
        // An empty email gives the EmailAusente kind, and the test then checks that the state
        // label shows Frase and the detail label never shows Message.
        var st = FeedClient.Check("ID", "", "", 5);
        OverlayFormTests.Chamar(f, "REavisarEmbutido", st, "");
        Assert.Equal(FeedKind.EmailAusente, st.Kind);
        Assert.Equal(st.Frase, estado.Text);
        Assert.DoesNotContain(st.Message, detalhe.Text);
    }

    [Fact]
    public void ResolveMachineId_forcado_arquivo_gerado()
    {
        // A unique temp directory per run keeps machineid.txt from leaking between runs.
        string dir = Path.Combine(Path.GetTempPath(), "gob-mid-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string arq = Path.Combine(dir, "machineid.txt");
        try
        {
            // nada gravado: gera OVL-<hex12> e grava; a proxima leitura vem do arquivo
            string novo = FeedClient.ResolveMachineId("DO-CONFIG", dir, false);
            // On the first call no file exists, so the id is generated as OVL plus 12 uppercase
            // hex digits, even though "DO-CONFIG" was passed.
            Assert.Matches("^OVL-[0-9A-F]{12}$", novo);
            Assert.Equal("gerado", FeedClient.OrigemDispositivo);
            Assert.Equal(novo, File.ReadAllText(arq));
            // The file content is padded and lowercase; the read result is trimmed and uppercased
            // to "ABC-123".
            File.WriteAllText(arq, " abc-123 \n");
            Assert.Equal("ABC-123", FeedClient.ResolveMachineId("", dir, false));
            Assert.Equal("arquivo", FeedClient.OrigemDispositivo);
            // o forcado vence o arquivo
            FeedClient.IdForcado = " xyz ";
            Assert.Equal("XYZ", FeedClient.ResolveMachineId("", dir, false));
            Assert.Equal("forcado", FeedClient.OrigemDispositivo);
        }
        finally { FeedClient.IdForcado = ""; Directory.Delete(dir, true); }
    }
}
