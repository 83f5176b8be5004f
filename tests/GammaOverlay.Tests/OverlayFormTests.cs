using System.Reflection;
using System.Windows.Forms;
using GammaOverlayNative;

namespace GammaOverlay.Tests;

// O overlay criado como o programa o cria (--dev, dados de exemplo/), dirigido pelas acoes de
// ExecutarAcao e pelos eventos de mouse. Precisa de X (xvfb-run) e do stubs/winapi.c.
public class OverlayFormTests
{
    internal static readonly string Raiz = AcharRaiz();

    internal static string AcharRaiz()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (dir != null && !Directory.Exists(Path.Combine(dir, "exemplo"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    // pasta de trabalho limpa (config.json aponta para o exemplo) e o overlay na tela
    internal static OverlayForm NovoOverlay(string calibracao = null, bool dev = true)
    {
        // Removes files left by an earlier test so stored zones and preferences don't carry over;
        // File.Delete does not throw when the file is absent.
        foreach (var arq in new[] { "calibration.json", "prefs.json" }) File.Delete(Path.Combine(Program.BaseDir, arq));
        // Backslashes become slashes because a backslash inside a JSON string would be read as an
        // escape.
        File.WriteAllText(Path.Combine(Program.BaseDir, "config.json"),
            "{\"jsonPath\":\"" + Path.Combine(Raiz, "exemplo", "gex_live_raw.json").Replace("\\", "/") + "\",\"language\":\"en\"}");
        if (calibracao != null) File.WriteAllText(Path.Combine(Program.BaseDir, "calibration.json"), calibracao);
        // Set before the form is constructed so the new instance runs in the requested mode.
        Program.ModoDev = dev;
        var f = new OverlayForm(false);
        f.Show();
        // o painel abre sozinho 600 ms depois de a janela aparecer; fechado aqui, nao cobre as zonas
        for (int i = 0; i < 40 && Campo(f, "janelaPrincipal") == null; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
        ((Form)Campo(f, "janelaPrincipal"))?.Dispose();
        return f;
    }

    /// <summary>
    /// Only private instance fields; a wrong name makes GetField return null and the call fails
    /// with NullReferenceException.
    /// </summary>
    internal static object Campo(object o, string nome) =>
        o.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    /// <summary>
    /// The overload is picked from the runtime types of the arguments, so a null argument or an out
    /// parameter cannot be matched here.
    /// </summary>
    internal static object Chamar(object o, string nome, params object[] args) =>
        o.GetType().GetMethod(nome, BindingFlags.NonPublic | BindingFlags.Instance, null,
            args.Select(a => a.GetType()).ToArray(), null).Invoke(o, args);

    internal static List<Zone> Zonas(OverlayForm f) => (List<Zone>)Campo(f, "zones");
    internal static Dictionary<int, double[]> Calibs(OverlayForm f) => (Dictionary<int, double[]>)Campo(f, "calibs");

    // acao 11 e um arraste do mouse, como o usuario faz
    internal static void Arrastar(OverlayForm f, Point de, Point ate)
    {
        Chamar(f, "ExecutarAcao", 11);
        // Only down and up are sent, with no move events in between, so the zone comes from these
        // two points.
        Chamar(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, de.X, de.Y, 0));
        Chamar(f, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, ate.X, ate.Y, 0));
        Chamar(f, "ExecutarAcao", 16);   // sai da calibracao manual que o OCR sem eixo deixa ligada
    }

    [Fact]
    public void Quadro_de_zona_calibrada_tem_barras_no_preco()
    {
        using var f = NovoOverlay();
        Arrastar(f, new Point(100, 100), new Point(700, 600));
        int id = Zonas(f).Single().Id;
        // Read as y 150 at 5040 and y 550 at 4990: 400 px over 50 points.
        Calibs(f)[id] = new[] { 150.0, 5040, 550, 4990 };   // 8 px por ponto
        Chamar(f, "Redraw");
        // Lets the window paint before the screen is captured.
        Application.DoEvents(); System.Threading.Thread.Sleep(300);

        // a barra do maior GEX 0DTE (5015 no exemplo) sai da ancora para a esquerda, na altura do preco
        var args = new object[] { id, 5015.0, 0.0 };
        Assert.True((bool)f.GetType().GetMethod("MapYPx", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, args));
        int y = (int)Math.Round((double)args[2]);
        double ancora = (double)Chamar(f, "AnchorXFor", id);
        using var tela = new Bitmap(800, 700);
        // The 800x700 capture from the screen origin covers the zone dragged up to (700,600).
        using (var g = Graphics.FromImage(tela)) g.CopyFromScreen(0, 0, 0, 0, tela.Size);
        // Looks at 13 rows around y and 150 px left of the anchor; Max means one row alone must
        // hold more than 20 bar pixels.
        int coloridos = Enumerable.Range(y - 6, 13).Max(yy => Enumerable.Range((int)ancora - 150, 150).Count(x =>
        {
            var c = tela.GetPixel(x, yy);
            return c.G > 100 && c.G > c.R;   // verde/azul das barras GEX
        }));
        Assert.True(coloridos > 20, "pixels de barra na linha " + y + ": " + coloridos);

        // linha mista: ETF negativo, indice positivo maior; a parte ETF sai na cor do ETF negativo
        var es = ((Dictionary<string, Inst>)Campo(f, "instruments"))["ES"];
        foreach (var l in es.Etf0dte.Where(l => l.Price == 5015)) l.Value = -5000;
        foreach (var l in es.Idx0dte.Where(l => l.Price == 5015)) l.Value = 40000;
        // Magenta cannot be confused with the green bars, so the filter below only matches the ETF
        // part.
        f.GetType().GetField("gexCorEtfNeg", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, "#FF00FF");
        Chamar(f, "Redraw");
        Application.DoEvents(); System.Threading.Thread.Sleep(300);
        using (var g = Graphics.FromImage(tela)) g.CopyFromScreen(0, 0, 0, 0, tela.Size);
        // Here rows are summed over 300 px, so any magenta pixel near the price line passes.
        int magenta = Enumerable.Range(y - 6, 13).Sum(yy => Enumerable.Range((int)ancora - 300, 300).Count(x =>
        {
            var c = tela.GetPixel(x, yy);
            return c.R > 120 && c.B > 120 && c.G < 80;
        }));
        Assert.True(magenta > 0, "parte ETF negativa na linha " + y);
    }

    [Fact]
    public void Zona_nova_engole_a_que_ela_contem_e_arraste_pequeno_nao_cria()
    {
        using var f = NovoOverlay();
        Arrastar(f, new Point(200, 200), new Point(500, 450));
        int primeira = Zonas(f).Single().Id;
        Arrastar(f, new Point(10, 10), new Point(100, 100));          // menor que 220x160
        Assert.Single(Zonas(f));
        // The newest zone replaces the one it contains and becomes the active zone.
        Arrastar(f, new Point(100, 100), new Point(700, 600));        // contem a primeira
        Assert.NotEqual(primeira, Zonas(f).Single().Id);
        Assert.Equal(Zonas(f).Single().Id, (int)Campo(f, "activeZone"));
    }

    [Fact]
    public void Opcao_da_zona_ativa_nao_muda_o_global_nem_a_outra_zona()
    {
        using var f = NovoOverlay();
        Arrastar(f, new Point(10, 10), new Point(400, 300));
        Arrastar(f, new Point(500, 10), new Point(900, 300));
        var zs = Zonas(f);
        // The zone dragged last is the active one.
        Assert.Equal(zs[1].Id, (int)Campo(f, "activeZone"));
        int global = (int)Campo(f, "expiracaoModo");
        Chamar(f, "ExecutarAcao", 18);                                   // expiracao da zona ativa
        // The expiration mode cycles through three values and wraps with % 3.
        Assert.Equal((global + 1) % 3, (int)Chamar(f, "ExpFor", zs[1].Id));
        Assert.Equal(global, (int)Chamar(f, "ExpFor", zs[0].Id));
        Assert.Equal(global, (int)Campo(f, "expiracaoModo"));
        Chamar(f, "ExecutarAcao", 12);                                   // troca de zona
        Assert.Equal(zs[0].Id, (int)Campo(f, "activeZone"));
        Chamar(f, "ExecutarAcao", 3);                                    // ativo da zona ativa
        Assert.Equal("NQ", zs[0].Instrument);
        Assert.Equal("ES", zs[1].Instrument);

        // monitor a esquerda do primario: x de tela 350 e o x 550 do form, na segunda zona
        f.GetType().GetField("vsBounds", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, new Rectangle(-200, 0, 1480, 800));
        Cursor.Position = new Point(350, 100);
        Assert.Equal(zs[1].Id, ((Zone)Chamar(f, "ZoneAlvo")).Id);
    }

    [Fact]
    public void Calibracao_carregada_descarta_duplicatas_e_precos_iguais()
    {
        // 102 overlaps 101 almost completely and is dropped; 103 has p1 equal to p2, so its
        // calibration is dropped while the zone stays.
        using var f = NovoOverlay("{\"version\":3,\"zones\":[" +
            "{\"id\":101,\"x\":0,\"y\":0,\"w\":800,\"h\":600,\"instrument\":\"NQ\",\"opts\":{\"expiracao\":\"todas\"}}," +
            "{\"id\":102,\"x\":30,\"y\":10,\"w\":820,\"h\":590,\"instrument\":\"ES\"}," +
            "{\"id\":103,\"x\":900,\"y\":0,\"w\":300,\"h\":300,\"instrument\":\"ES\"}]," +
            "\"calibrations\":[{\"zone\":101,\"y1\":100,\"p1\":5000,\"y2\":300,\"p2\":4990}," +
            "{\"zone\":102,\"y1\":100,\"p1\":5000,\"y2\":300,\"p2\":4990}," +
            "{\"zone\":103,\"y1\":100,\"p1\":5000,\"y2\":300,\"p2\":5000}]}");
        Assert.Equal(new[] { 101, 103 }, Zonas(f).Select(z => z.Id));
        Assert.Equal(new[] { 101 }, Calibs(f).Keys);
        Assert.Equal(2, (int)Chamar(f, "ExpFor", 101));
        // One past the highest loaded id, 103 + 1, so new zones don't reuse an id.
        Assert.Equal(104, (int)Campo(f, "nextZoneId"));
    }

    [Fact]
    public void Escopo_de_zona_grava_so_o_que_difere_do_global_e_volta_ao_carregar()
    {
        using var f = NovoOverlay();
        Arrastar(f, new Point(10, 10), new Point(400, 300));
        Chamar(f, "AbrirConfig");
        var escopo = (ComboBox)Campo(f, "cfgEscopo");
        var exp = (ComboBox)Campo(f, "cfgExp");
        var barras = (CheckBox)Campo(f, "cfgBarras");
        var z = Zonas(f).Single();
        int global = (int)Campo(f, "expiracaoModo");
        escopo.SelectedIndex = 1;                                       // a zona
        exp.SelectedIndex = (global + 1) % 3;
        Assert.Equal(0, (int)Chamar(f, "AplicarNaZona", (object)z));
        Assert.Equal(Opcoes.ExpNome((global + 1) % 3), z.Expiracao);
        Assert.Equal(-1, z.MostraBarras);                               // igual ao global: herda
        Assert.Equal(-1, z.LargBarZ);                                   // 33 % do campo = 1/3 global
        Assert.Equal(global, (int)Campo(f, "expiracaoModo"));
        escopo.SelectedIndex = 0;                                       // Global mostra o global
        Assert.Equal(global, exp.SelectedIndex);
        escopo.SelectedIndex = 1;
        Assert.Equal((global + 1) % 3, exp.SelectedIndex);
        Assert.True(barras.Checked);
        ((Form)Campo(f, "janelaPrincipal")).Dispose();
    }

    [Fact]
    public void Acao_sem_zona_leva_o_painel_junto_e_config_volta_ao_reabrir()
    {
        using var f = NovoOverlay();
        Chamar(f, "AbrirConfig");
        Chamar(f, "ExecutarAcao", 19);                                   // fonte GEX global
        Chamar(f, "ExecutarAcao", 8);                                    // coordenada global
        Chamar(f, "ExecutarAcao", 5);                                    // HUD em todos os monitores
        f.GetType().GetField("gexCorEtfPos", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, "#FFFF00");
        Assert.True((bool)Chamar(f, "SalvarConfig", true));             // grava o que esta nos campos
        ((Form)Campo(f, "janelaPrincipal")).Dispose();
        Assert.Equal(1, (int)Campo(f, "fonteGex"));
        Assert.Equal("spot", (string)Campo(f, "coordinateMode"));

        using var g = new OverlayForm(false);                            // le config.json e prefs.json
        Assert.Equal(1, (int)Campo(g, "fonteGex"));
        Assert.Equal("#FFFF00", (string)Campo(g, "gexCorEtfPos"));
        // After action 5 the index is one past the last single screen.
        Assert.Equal(Screen.AllScreens.Length, (int)Campo(g, "hudSel"));

        // config.json com refresh fracionario e outra cor: as chaves seguintes valem, e o prefs.json por cima
        File.WriteAllText(Path.Combine(Program.BaseDir, "config.json"),
            "{\"refreshSeconds\":2.5,\"coordinate\":\"spot\",\"gexColorEtfPos\":\"#00FF00\"}");
        using var h = new OverlayForm(false);
        Assert.Equal("spot", (string)Campo(h, "coordinateMode"));
        Assert.Equal("#FFFF00", (string)Campo(h, "gexCorEtfPos"));
    }

    [Fact]
    public void Linha_de_diagnostico_do_zg_so_quando_muda_em_cada_zona()
    {
        using var f = NovoOverlay("{\"version\":3,\"zones\":[" +
            "{\"id\":101,\"x\":0,\"y\":0,\"w\":600,\"h\":600,\"instrument\":\"ES\"}," +
            "{\"id\":102,\"x\":600,\"y\":0,\"w\":600,\"h\":600,\"instrument\":\"ES\"}]," +
            "\"calibrations\":[{\"zone\":101,\"y1\":100,\"p1\":5040,\"y2\":500,\"p2\":4960}," +
            "{\"zone\":102,\"y1\":100,\"p1\":5040,\"y2\":500,\"p2\":4960}]}");
        // The first Redraw may log each zone once; later redraws with nothing changed must add no
        // lines.
        int Linhas() => File.ReadAllLines(Program.LogPath).Count(l => l.Contains("desenho: zona"));
        Chamar(f, "Redraw");
        int antes = Linhas();
        for (int i = 0; i < 3; i++) Chamar(f, "Redraw");
        Assert.Equal(antes, Linhas());
    }

    [Fact]
    public void Recusa_da_licenca_tira_o_dado_do_feed_e_erro_de_rede_nao()
    {
        // dev false so ReloadData goes down the feed path.
        using var f = NovoOverlay(dev: false);
        // Loads sample data so the test can check whether a reply clears it.
        f.GetType().GetField("instruments", BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(f, JsonIn.LoadAll(Path.Combine(Raiz, "exemplo", "gex_live_raw.json")));
        var campoResposta = f.GetType().GetField("respostaFeed", BindingFlags.NonPublic | BindingFlags.Instance);
        var tipoResposta = campoResposta.FieldType;
        void Responder(string status)
        {
            // The reply type has a non-public constructor, hence the true flag.
            var r = Activator.CreateInstance(tipoResposta, true);
            tipoResposta.GetField("FezCheck").SetValue(r, true);
            tipoResposta.GetField("Auth").SetValue(r, new FeedStatus { Status = status });
            campoResposta.SetValue(f, r);
            // Reset on every call because a refused license changes dataSource.
            f.GetType().GetField("dataSource", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, "feed");
            Chamar(f, "ReloadData");
        }
        Responder("network_error");
        Assert.Equal("feed", (string)Campo(f, "dataSource"));
        Assert.NotEmpty((Dictionary<string, Inst>)Campo(f, "instruments"));
        Responder("no_license");
        Assert.Equal("sem licenca", (string)Campo(f, "dataSource"));
        Assert.Empty((Dictionary<string, Inst>)Campo(f, "instruments"));
    }
}
