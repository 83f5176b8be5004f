using System;
using System.Drawing;
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;

namespace GammaOverlayNative
{
    public partial class OverlayForm : Form
    {
        // painel de configurações — abre uma janelinha com colunas para ajustar
        // largura/altura/posição sem precisar mexer no JSON.

void AbrirConfig()
{
    // já aberto: traz para a frente em vez de empilhar janelinhas
    if (janelaPrincipal != null && !janelaPrincipal.IsDisposed)
    {
        if (janelaPrincipal.WindowState == FormWindowState.Minimized) janelaPrincipal.WindowState = FormWindowState.Normal;
        janelaPrincipal.Activate();
        return;
    }
    Form f = new Form();
    f.Text = I18n.T("win.painel");
    try { f.Icon = IconeDoProduto(); } catch { /* janela sem ícone em último caso */ }
    f.StartPosition = FormStartPosition.CenterScreen;
    var work = Screen.PrimaryScreen.WorkingArea;
    f.Size = new Size(Math.Min(940, work.Width - 40), Math.Min(860, work.Height - 60));
    f.MinimumSize = new Size(760, 480);
    // sem maximizar: minimizado fica na barra de tarefas, não no canto da tela
    f.MaximizeBox = false;
    f.ShowInTaskbar = true;       // dá para localizar/fechar pela barra de tarefas
    f.TopMost = true;             // painel fica na frente — não some atrás do gráfico
    // o mesmo desenho do overlay (não o padrão do Windows)
    f.Icon = this.Icon;
    janelaPrincipal = f;
    var h = new HandlersDoPainel { overlay = this, f = f };   // handlers do painel (Ocultar, Salvar em todas, Calibrar selecionada)

    // janela principal com ABAS — não a lista de um metro de comprimento de antes.
    // Cada aba tem preenchimento VERTICAL e centrado, como a
    // janela de licença: conteúdo + espaço mais distribuído.
    var tabs = new TabControl();
    tabs.Dock = DockStyle.Fill;
    var tabDados = new TabPage(I18n.T("tab.dados"));
    var tabLic = new TabPage(I18n.T("tab.licenca"));
    var tabDesenho = new TabPage(I18n.T("tab.desenho"));
    var tabZonas = new TabPage(I18n.T("tab.zonas"));
    var tabAparencia = new TabPage(I18n.T("tab.aparencia"));
    var tabPainel = new TabPage(I18n.T("tab.painel"));
    tabs.TabPages.AddRange(new TabPage[] { tabDados, tabLic, tabDesenho, tabAparencia, tabZonas, tabPainel });
    tabs.SelectedIndexChanged += (s, e) => { if (tabs.SelectedTab == tabZonas) PreencherGradeZonas(); };   // estado da calibração em dia

    var lados = PainelDaAba(tabDados, 900);
    var painelLic = PainelDaAba(tabLic, 900);
    try
    {
        // MARCA do produto no cabeçalho — o mesmo desenho do widget, escrito, não o logo
        // do Windows. Clicar no site abre o site do produto.
        var marca = DesenharMarca(300, System.Drawing.SystemColors.ControlText);
        lados.Controls.Add(new PictureBox { Image = marca, Size = new Size(300, 105),
            SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 0, 0, 10) });
        painelLic.Controls.Add(new PictureBox { Image = marca, Size = new Size(300, 105),
            SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 0, 0, 6) });
        var linkSite = new LinkLabel { Text = "overlay-vendor.example", AutoSize = true,
            Margin = new Padding(0, 0, 0, 12) };
        linkSite.LinkClicked += (s, e) => AbrirUrl("https://overlay-vendor.example");
        painelLic.Controls.Add(linkSite);
        // versão nova NA LICENÇA — mesmo raciocínio do site: fora do cabeçalho,
        // onde ninguém notaria e o que é ruim apagaria a propaganda do produto.
        lblVersaoNova = new LinkLabel { AutoSize = true, Margin = new Padding(0, 0, 0, 12),
            LinkColor = System.Drawing.Color.FromArgb(0, 160, 90),
            Text = versaoNova.Length > 0 ? I18n.T("aviso.versao").Replace("{v}", versaoNova) : "",
            Visible = versaoNova.Length > 0 };
        lblVersaoNova.LinkClicked += (s, e) => AbrirUrl("https://overlay-vendor.example");
        painelLic.Controls.Add(lblVersaoNova);
    }
    catch (Exception exMarca) { Program.Log("marca do produto falhou: " + exMarca.Message); }

    // ABA Desenho: tudo do que aparece no gráfico; ABA Zonas: as áreas de captura
    var painelDesenho = PainelDaAba(tabDesenho, 900);
    var painelAparencia = PainelDaAba(tabAparencia, 900);
    var painelZonas = PainelDaAba(tabZonas, 900);
    var painelPainel = PainelDaAba(tabPainel, 900);
    var tabAcoes = new TabPage(I18n.T("tab.acoes"));
    tabs.TabPages.Insert(4, tabAcoes);   // Dados, Licença, Desenho, Aparência, AÇÕES, Zonas, Painel
    var painelAcoes = PainelDaAba(tabAcoes, 900);

    // aba Licença: SITUAÇÃO primeiro (é o que importa no desktop — completar o pagamento).
    // Sem --dev some o caminho e o site, e sobe o aviso de que o Gamma desliga ao vencer.
    var gLic = Grupo(I18n.T("lic.situacao"), 880);
    gLic.Controls.Add(Rotulo(I18n.T("lic.estado"), 26));
    cfgLicEstado = new Label { Left = 200, Top = 23, Width = 640, Height = 26,
        Font = new System.Drawing.Font("Segoe UI", 12f, System.Drawing.FontStyle.Bold), Text = I18n.T("lic.verificando") };
    gLic.Controls.Add(cfgLicEstado);
    cfgLicDetalhe = new Label { Left = 200, Top = 54, Width = 640, Height = 44,
        ForeColor = System.Drawing.SystemColors.GrayText, Text = I18n.T("lic.dica_valida") };
    gLic.Controls.Add(cfgLicDetalhe);
    FechaAltura(gLic);
    painelLic.Controls.Add(gLic);

    // Email + id: a peça que faltava para assinar — campo vazio não casa o cadastro
    // prévio do site.
    var gId = Grupo(I18n.T("lic.computador"), 880);
    cfgEmail = Campo(gId, I18n.T("lic.email"), feedEmail, 26);
    cfgMachine = Campo(gId, I18n.T("lic.id"), feedMachineId, 56);
    cfgMachine.ReadOnly = true;
    var btCopyId = new Button { Text = I18n.T("lic.copiar"), Left = 585, Top = 55, Width = 80, Height = 24 };
    btCopyId.Click += (s, e) => { try { Clipboard.SetText(feedMachineId); AvisarCfg(I18n.T("aviso.id_copiado")); } catch { } };
    gId.Controls.Add(btCopyId);
    cfgAffil = Campo(gId, I18n.T("lic.afiliado"), feedAffiliate, 86);
    // Dica explicando o para que serve cada coisa: é o que faltava — campo vazio
    // ninguém adivinha que é isso que cria o cadastro no checkout do site.
    cfgDicaId = new Label { Left = 200, Top = 117, Width = 640, Height = 56,
        ForeColor = System.Drawing.SystemColors.GrayText,
        Text = I18n.T("lic.dica_id") + "\r\n" + I18n.T("lic.trial_dica") };
    gId.Controls.Add(cfgDicaId);
    FechaAltura(gId);
    painelLic.Controls.Add(gId);

    // Ações: assinar (abre o site) + revalidar. "Tenho uma chave" some — não há chave.
    var gLicAct = Grupo(I18n.T("lic.acoes"), 880);
    cfgLicAssinar = new Button { Text = I18n.T("lic.assinar"), Left = 14, Top = 26, Width = 420, Height = 30 };
    cfgLicAssinar.Click += (s, e) => AbrirCheckout();
    gLicAct.Controls.Add(cfgLicAssinar);
    cfgLicValidar = new Button { Text = I18n.T("lic.validar"), Left = 444, Top = 26, Width = 200, Height = 30 };
    cfgLicValidar.Click += (s, e) => ForcarValidacao();
    gLicAct.Controls.Add(cfgLicValidar);
    cfgLicAjuda = new Label { Left = 14, Top = 66, Width = 840, Height = 42,
        ForeColor = System.Drawing.SystemColors.GrayText, Text = I18n.T("lic.dica_plano") };
    gLicAct.Controls.Add(cfgLicAjuda);
    FechaAltura(gLicAct);
    painelLic.Controls.Add(gLicAct);

    var gZonas = Grupo(I18n.T("g.zonas_calib"), 880);   // coordenadas e trocar zona
    var gEx = Grupo(I18n.T("g.exibicao"), 880);         // escopo..larguras das barras
    var gApp = Grupo(I18n.T("g.programa"), 880);
    int byA = 26; int col = 0; int lin = 0;
    Action<GroupBox, string, int, bool> btn = (gp, txt, idx, compCfg) =>
    {
        var bt = new Button
        {
            Text = txt,
            Left = 14 + col * 430,
            Top = byA + lin * 34, Width = 420, Height = 28
        };
        bt.Click += (s, e) =>
        {
            RunMini(() => ExecutarAcao(idx), f);
            if (compCfg) AvisarCfg(I18n.T("aviso.calib_concluida"));
        };
        gp.Controls.Add(bt);
        col++; if (col >= 2) { col = 0; lin++; }
    };
    // "Nova zona (Ctrl+Alt+Q)" ensinando JÁ a área ativa — e depois ". Clique numa zona
    // para trocar o ativo" (fora dos () porque o mecanismo antigo troca o último par).
    // Coordenadas e trocar zona: o que mexe com a parte FINA da GEX (vizinhos, gamma flip).
    btn(gZonas, I18n.T("b.nova_zona") + "   " + Hk(11), 11, true);
    btn(gZonas, I18n.T("b.calib_ocr")   + "   " + Hk(13), 13, true);
    btn(gZonas, I18n.T("b.calib_mao")   + "   " + Hk(6), 6, true);
    btn(gZonas, I18n.T("b.alinhar")     + "   " + Hk(7), 7, true);
    btn(gZonas, I18n.T("b.ancoras")     + "   " + Hk(9), 9, true);
    btn(gZonas, I18n.T("b.trocar_zona") + "   " + Hk(12), 12, false);
    btn(gZonas, I18n.T("b.trocar_ativo")     + "   " + Hk(3), 3, false);  // sem (): troca o ATIVO da área ativa (vai pelo nome); antes troava o par de calibração
    btn(gZonas, I18n.T("b.remover")      + "   " + Hk(15), 15, false);
    btn(gZonas, I18n.T("b.limpar")   + "   " + Hk(17), 17, false);
    lin++; col = 0;     // próximo grupo em NOVA LINHA (antes colava ao lado)
    FechaAltura(gZonas);

    lin = 0;
    btn(gEx, I18n.T("b.coord")      + "   " + Hk(8), 8, false);
    btn(gEx, I18n.T("b.exp")  + "   " + Hk(18), 18, false);
    btn(gEx, I18n.T("b.fonte_gex")      + "   " + Hk(19), 19, false);
    btn(gEx, I18n.T("b.zg")             + "   " + Hk(20), 20, false);
    btn(gEx, I18n.T("b.filtro")         + "   " + Hk(10), 10, false);
    btn(gEx, I18n.T("b.reload")  + "   " + Hk(4), 4, false);
    lin++;
    FechaAltura(gEx);

    lin = 0; col = 0;   // "Limpar todas as áreas" foi PARA O GRUPO ZONAS, onde estão
    // as outras ações de área (nova, calibrar...). Estava solto depois de Programa.
    btn(gApp, I18n.T("b.interativo") + "   " + Hk(1), 1, false);
    btn(gApp, I18n.T("b.mover")         + "   " + Hk(5), 5, false);
    btn(gApp, I18n.T("b.reset")         + "   " + Hk(16), 16, false);
    btn(gApp, I18n.T("b.diag")     + "   " + Hk(14), 14, false);
    btn(gApp, I18n.T("lic.assinar_ajuda") + "                    ", 22, false);   // o que faz quando não tem trial NEM chave
    var btDiagZip = new Button { Text = I18n.T("b.diag_zip"), Left = 14 + col * 430, Top = byA + lin * 34, Width = 420, Height = 28 };
    btDiagZip.Click += (s, e) => { Program.Log("painel: diagnóstico zip"); RunMini(() => ExportarDiagnostico(), f); };
    gApp.Controls.Add(btDiagZip);
    col++; if (col >= 2) { col = 0; lin++; }   // grade de 2 colunas — ficava longo
    btn(gApp, I18n.T("b.encerrar")   + "   " + Hk(2), 2, false);
    lin++;
    FechaAltura(gApp);

    // ── ABA AÇÕES ────────────────────────────────────────────────────────
    // Tudo que É uma ação a executar, num só lugar: zonas/calibração, exibição
    // e programa. Antes estavam espalhadas; agora têm aba própria.
    var aAcoes = new Label { Text = I18n.T("t.dica_acoes") + "Nos que pedem clique no gráfico, a janela é minimizada automaticamente.",
        Left = 14, Top = 8, Width = 850, Height = 34, ForeColor = System.Drawing.SystemColors.GrayText };
    painelAcoes.Controls.Add(aAcoes);
    painelAcoes.Controls.Add(gZonas);
    painelAcoes.Controls.Add(gEx);     // espaco..largura das barras sao ACAO (abrem a selecao)
    painelAcoes.Controls.Add(gApp);    // mover area, reset, diagnóstico, sair

    // ── ABA DADOS ────────────────────────────────────────────────────────
    var gEstado = Grupo(I18n.T("l.estado"), 880);
    cfgStatus = new Label { Left = 12, Top = 22, Width = 850, Height = 80,
        Font = new System.Drawing.Font("Consolas", 9f) };
    gEstado.Controls.Add(cfgStatus);
    gEstado.Height = 110;
    FechaAltura(gEstado);
    lados.Controls.Add(gEstado);

    var gSeg = Grupo(I18n.T("g.fonte"), 880);
    if (Program.ModoDev)
    {
        // Caminhos e intervalo de refresh: ferramenta de DESENVOLVEDOR. Para o usuário a
        // leitura é AUTOMÁTICA (acompanha o arquivo enquanto o Gamma roda) — antes esta
        // página era, inteira, seis caixas que ele nunca devia tocar.
        cfgJson = Campo(gSeg, I18n.T("l.arq_json"), jsonPath, 26);
        cfgJsonAlt = Campo(gSeg, I18n.T("l.arq_alt"), jsonPathAlt, 56);
        // Procurar... ao lado do campo
        var bP1 = new Button { Text = I18n.T("btn.procurar"), Left = 760, Top = 24, Width = 100, Height = 24 };
        bP1.Click += (s, e) => { string p = SelecionarArquivo(jsonPath, "json"); if (p != null) cfgJson.Text = p; };
        gSeg.Controls.Add(bP1);
        var bP2 = new Button { Text = I18n.T("btn.procurar"), Left = 760, Top = 54, Width = 100, Height = 24 };
        bP2.Click += (s, e) => { string p = SelecionarArquivo(jsonPathAlt, "json"); if (p != null) cfgJsonAlt.Text = p; };
        gSeg.Controls.Add(bP2);
        FechaAltura(gSeg);
        cfgRefresh = Numero(gSeg, I18n.T("n.refresh"), refreshSeconds, 1, 3600, 86);
        cfgReload = Caixa(gSeg, I18n.T("c.reload"), reloadOnFileChange, 116);
        cfgFeed = Caixa(gSeg, I18n.T("c.usar_feed"), useFeed, 142);
        var gsLocal = new Label { Left = 200, Top = 174, Width = 640, Height = 34,
            ForeColor = System.Drawing.SystemColors.GrayText,
            Text = I18n.T("dados.dev") };
        gSeg.Controls.Add(gsLocal);
    }
    else
    {
        // Usuário normal: sem caminho nenhum. O software lê o dado automaticamente.
        var gsOk = new Label { Left = 14, Top = 28, Width = 850, Height = 62,
            Text = I18n.T("dados.ok") };
        gSeg.Controls.Add(gsOk);
        var gsLocal = new Label { Left = 14, Top = 96, Width = 850, Height = 18,
            ForeColor = System.Drawing.SystemColors.GrayText,
            Text = I18n.T("t.onde_lic") };
        gSeg.Controls.Add(gsLocal);
    }
    FechaAltura(gSeg);
    lados.Controls.Add(gSeg);

    // ESCOPO: Global ou o ativo de UMA zona. Fica na aba Desenho — antes, mudar de ativo
    // exigia ir à aba Zonas, e uma janela aberta mostrava o escopo antigo (a mudança
    // funcionava, só a tela não atualizava).
    var gEsc = Grupo(I18n.T("g.escopo"), 880);
    gEsc.Controls.Add(Rotulo(I18n.T("l.editando"), 26));
    cfgEscopo = new ComboBox { Left = 200, Top = 26, Width = 340, DropDownStyle = ComboBoxStyle.DropDownList };
    gEsc.Controls.Add(cfgEscopo);
    gEsc.Height = 62;     // cabe a dica embaixo do combo — sem ela "Global" parecia um ativo
    FechaAltura(gEsc);
    cfgDicaEscopo = new Label { Left = 560, Top = 29, Width = 310, Height = 18,
        Text = I18n.T("t.dica_escopo"),
        ForeColor = System.Drawing.SystemColors.GrayText };
    gEsc.Controls.Add(cfgDicaEscopo);
    painelDesenho.Controls.Add(gEsc);
    PreencherEscopo();
    cfgEscopo.SelectedIndexChanged += (s, e) =>
    {
        Program.Log("painel(desenho): escopo " + cfgEscopo.SelectedItem);
        CarregarEscopo(); AtualizarPainelJanela();
    };

    var gDesenho = Grupo(I18n.T("g.desenho"), 880);
    cfgGrupoDesenho = gDesenho;
    cfgAtivoPadrao = Lista(gDesenho, I18n.T("ls.ativo"), Instruments, instrumentIdx, 26);
    cfgCoordPadrao = Lista(gDesenho, I18n.T("ls.coord"), new string[] { "futures", "spot", "manual" },
        coordinateMode == "spot" ? 1 : (coordinateMode == "manual" ? 2 : 0), 56);
    cfgExp = Lista(gDesenho, I18n.T("ls.exp"), new string[] { "Blended", "0DTE", I18n.T("opt.all") },
                                 expiracaoModo, 86);
    cfgFonte = Lista(gDesenho, I18n.T("ls.fonte_gex"), new string[] { "Combined", "ETF", "Index" },
                                 fonteGex, 116);
    cfgZg    = Lista(gDesenho, I18n.T("ls.zg"), new string[] { "Combined", "ETF", "Index" },
                                 zgModo, 146);
    cfgEscala = Lista(gDesenho, I18n.T("ls.escala"), new string[] { "auto", "p90", "p98", "max" },
                                 barScaleModo, 176);
    cfgGexMin = Numero(gDesenho, I18n.T("n.filtro"), (int)Math.Round(gexMinB), 0, 5000, 206);
    cfgLargGex  = Numero(gDesenho, I18n.T("n.larg_gex"), (int)Math.Round(largBarFrac*100), 5, 48, 236);
    cfgLargPano = Numero(gDesenho, I18n.T("n.larg_pano"), (int)Math.Round(largPanoFrac*100), 5, 48, 266);
    cfgBarras        = Caixa(gDesenho, I18n.T("c.barras"),     showBars, 296);
    cfgPano          = Caixa(gDesenho, I18n.T("c.pano"), showPanorama, 322);
    cfgLiquidez      = Caixa(gDesenho, I18n.T("c.liq"),    showLiquidez, 348);
    cfgHudGrafico    = Caixa(gDesenho, I18n.T("c.hud"), !hudNaJanela, 374);   // marcado = painel no gráfico
    cfgHudGrafico.CheckedChanged += (s, e) => { Program.Log("painel(desenho): painel do gráfico = " + cfgHudGrafico.Checked); AtualizarPainelJanela(); };
    cfgMostraSr      = Caixa(gDesenho, I18n.T("c.sr"),  showSr, 400);
    // opacidade e fonte do painel saíram para a aba Aparência
    cfgEstiloSr = Lista(gDesenho, I18n.T("ls.sr_estilo"), new string[] { I18n.T("opt.solid"), I18n.T("opt.dashed"), I18n.T("opt.dotted") },
                                   srEstiloModo, 430);
    cfgMostraBias    = Caixa(gDesenho, I18n.T("c.bias"),   showBiasBox, 460);
    cfgBarAlpha      = Numero(gDesenho, I18n.T("n.bar_alpha"), barOpacidade, 10, 100, 490);
    FechaAltura(gDesenho);
    painelDesenho.Controls.Add(gDesenho);

    // ── TELA: APARÊNCIA ───────────────────────────────────────────────────────
    // Os dois grupos de cor-de-cada-linha (e o de texto) tinham espaço de um e não
    // de dois — Aparência é uma aba própria, com a barra inteira.
    var gApar = Grupo(I18n.T("g.gex_bars"), 880);
    cfgRotFundo = Caixa(gApar, I18n.T("c.fundo"), rotuloFundo, 26);
    cfgRotFonte = Numero(gApar, I18n.T("n.fonte_num"), (int)Math.Round(rotuloFontePt), 6, 26, 56);
    cfgRotCor = new Button { Text = I18n.T("b.cor"), Left = 200, Top = 85, Width = 140, Height = 24 };
    cfgRotCorPreview = new Panel { Left = 350, Top = 85, Width = 40, Height = 24,
        BackColor = CorDoTexto(rotuloCor, System.Drawing.Color.White), BorderStyle = BorderStyle.FixedSingle };
    cfgRotCor.Click += (s, e) => EditarCorTexto(rotuloCor, c => { rotuloCor = c; cfgRotCorPreview.BackColor = CorDoTexto(c, System.Drawing.Color.White); });
    gApar.Controls.Add(cfgRotCor);
    gApar.Controls.Add(cfgRotCorPreview);
    cfgBarEsp = Numero(gApar, I18n.T("n.bar_thick"), (int)Math.Round(barEspessura), 0, 24, 115);
    cfgPanoEsp = Numero(gApar, I18n.T("n.pano_thick"), (int)Math.Round(panoEspessura), 0, 24, 145);
    var paineisCorGex = new System.Collections.Generic.List<Panel>();
    Func<string, string, Action<string>, int, Panel> colCor = (rot, atual, ao, yy) =>
    {
        var pn = new Panel { Left = 350, Top = yy, Width = 40, Height = 24,
            BackColor = CorDoTexto(atual, System.Drawing.Color.White), BorderStyle = BorderStyle.FixedSingle };
        var bt = new Button { Text = rot, Left = 200, Top = yy, Width = 140, Height = 24 };
        bt.Click += (s, e) => EditarCorTexto(atual, c => { ao(c); pn.BackColor = CorDoTexto(c, System.Drawing.Color.White); });
        gApar.Controls.Add(bt); gApar.Controls.Add(pn);
        paineisCorGex.Add(pn);
        return pn;
    };
    colCor("GEX  ETF  +", gexCorEtfPos, c => gexCorEtfPos = c, 175);
    colCor("GEX  ETF  -", gexCorEtfNeg, c => gexCorEtfNeg = c, 205);
    colCor("GEX  IDX  +", gexCorIdxPos, c => gexCorIdxPos = c, 235);
    colCor("GEX  IDX  -", gexCorIdxNeg, c => gexCorIdxNeg = c, 265);
    var bDG = new Button { Text = I18n.T("status.default"), Left = 380, Top = 175, Width = 140, Height = 24 };
    bDG.Click += (s, e) => { gexCorEtfPos = GEX_ETF_POS; gexCorEtfNeg = GEX_ETF_NEG;
        gexCorIdxPos = GEX_IDX_POS; gexCorIdxNeg = GEX_IDX_NEG;
        paineisCorGex[0].BackColor = CorDoTexto(GEX_ETF_POS, System.Drawing.Color.White);
        paineisCorGex[1].BackColor = CorDoTexto(GEX_ETF_NEG, System.Drawing.Color.White);
        paineisCorGex[2].BackColor = CorDoTexto(GEX_IDX_POS, System.Drawing.Color.White);
        paineisCorGex[3].BackColor = CorDoTexto(GEX_IDX_NEG, System.Drawing.Color.White);
        AvisarCfg(I18n.T("aviso.cores_ok")); };
    gApar.Controls.Add(bDG);

    var gPano = Grupo(I18n.T("g.pano"), 880);
    cfgPanoFundo = Caixa(gPano, I18n.T("c.fundo"), panoRotFundo, 26);
    // antes os rótulos do Pano eram fixos em verde (MBO)/laranja; agora têm
    // cor e fonte próprias, como as das barras.
    cfgPanoFonte = Numero(gPano, I18n.T("n.fonte"), (int)Math.Round(panoRotFontePt), 6, 26, 56);
    cfgPanoCor = new Button { Text = I18n.T("b.cor"), Left = 200, Top = 85, Width = 140, Height = 24 };
    cfgPanoCorPreview = new Panel { Left = 350, Top = 85, Width = 40, Height = 24,
        BackColor = CorDoTexto(panoRotCor, System.Drawing.Color.White), BorderStyle = BorderStyle.FixedSingle };
    // Textos padrão do WinForms pintados um a um (SystemColors.ControlText) — sem passar o rolo.
    foreach (Control ce in gDesenho.Controls) ce.ForeColor = SystemColors.ControlText;
    cfgPanoCor.Click += (s, e) => EditarCorTexto(panoRotCor, c => { panoRotCor = c; cfgPanoCorPreview.BackColor = CorDoTexto(c, System.Drawing.Color.White); });
    gPano.Controls.Add(cfgPanoCor);
    gPano.Controls.Add(cfgPanoCorPreview);
    cfgTroca = Caixa(gPano, I18n.T("c.mesma_cor"), false, 120);
    cfgTroca.CheckedChanged += (s, e) => { bool m = cfgTroca.Checked;
        cfgPanoCor.Visible = !m; cfgPanoCorPreview.Visible = !m;
        if (m) cfgPanoCorPreview.Visible = false; else AtualizarPrevTroca(); };
    foreach (Control c in gApar.Controls) c.ForeColor = SystemColors.ControlText;
    foreach (Control c in gPano.Controls) c.ForeColor = SystemColors.ControlText;
    FechaAltura(gApar);
    FechaAltura(gPano);
    painelAparencia.Controls.Add(gApar);
    painelAparencia.Controls.Add(gPano);

    // grupo Idioma — senão ninguém encontrava como trocar
    var gLang = Grupo(I18n.T("cfg.idioma"), 880);
    cfgIdioma = new ComboBox { Left = 14, Top = 26, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
    cfgIdioma.Items.AddRange(I18n.NomesDosIdiomas());
    cfgIdioma.SelectedIndex = I18n.IndiceAtual();
    gLang.Controls.Add(cfgIdioma);
    var cfgDicaIdioma = new Label { Left = 230, Top = 29, Width = 620, Height = 18,
        ForeColor = System.Drawing.SystemColors.GrayText, Text = I18n.T("cfg.idioma_dica") };
    gLang.Controls.Add(cfgDicaIdioma);
    cfgIdioma.SelectedIndexChanged += (s, e) =>
    {
        int ix = cfgIdioma.SelectedIndex;
        if (ix >= 0 && I18n.CodigoDoIndice(ix) != I18n.TagAtual)
        { // reinicia o software e abre já no idioma novo
            Program.Log("painel: trocou idioma para " + I18n.CodigoDoIndice(ix));
            EncerrarParaReiniciar(cfgIdioma.Items[ix].ToString());
        }
    };
    FechaAltura(gLang);
    painelPainel.Controls.Add(gLang);

    // ── Texto do painel, só leitura, em fundo escuro (aba Painel) ──
    var gPainelTxt = Grupo(I18n.T("g.painel"), 880);
    cfgPainel = new RichTextBox { Left = 12, Top = 22, Width = 852, Height = 230,
        ReadOnly = true,
        BackColor = System.Drawing.Color.FromArgb(14, 16, 22),
        ForeColor = System.Drawing.Color.FromArgb(230, 236, 245),
        BorderStyle = BorderStyle.FixedSingle,
        WordWrap = false,
        ScrollBars = RichTextBoxScrollBars.Both,
        DetectUrls = false };
    gPainelTxt.Controls.Add(cfgPainel);
    gPainelTxt.Height = 262;
    FechaAltura(gPainelTxt);
    painelPainel.Controls.Add(gPainelTxt);

    var gEspBox = Grupo(I18n.T("g.zonas"), 880);
    cfgZonas = new DataGridView { Left = 12, Top = 22, Width = 852, Height = 190,
        AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        MultiSelect = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    // A linha inteira é um clique de selecionar: com ela selecionada, Remover /
    // Selecionar / Calibrar atuam sobre ELA. RowHeadersVisible=false apaga a seta
    // do cabeçalho de linha.
    cfgZonas.Columns.Add(Coluna("id", I18n.T("zonas.col_id"), true));   // tecnico aqui (diag/JSON)
    cfgZonas.Columns.Add(Coluna("rect", I18n.T("zonas.col_rect"), true));
    cfgZonas.Columns.Add(new DataGridViewComboBoxColumn { Name = "ativo", HeaderText = I18n.T("ls.ativo"), FlatStyle = FlatStyle.Flat, DataSource = new System.Collections.Generic.List<string>(Instruments), FillWeight = 60f });
    cfgZonas.Columns.Add(new DataGridViewComboBoxColumn { Name = "coord", HeaderText = I18n.T("ls.coord"), FlatStyle = FlatStyle.Flat, DataSource = new System.Collections.Generic.List<string>(new[] { "auto", "futures", "spot", "manual" }), FillWeight = 70f });
    cfgZonas.Columns.Add(Coluna("exp", I18n.T("zonas.col_exp"), true));
    cfgZonas.Columns.Add(Coluna("escala", I18n.T("zonas.col_escala"), true));
    cfgZonas.Columns.Add(Coluna("filtro", I18n.T("zonas.col_filtro"), true));
    cfgZonas.Columns.Add(Coluna("estado", I18n.T("zonas.col_estado"), true));
    // Valor fora da LISTA da coluna (p.ex. coord "auto" num arquivo antigo)
    // derrubava a aba inteira com InvalidCast. No evento DataError o erro é
    // engolido + log.
    cfgZonas.DataError += (s, e) => { e.ThrowException = false; e.Cancel = true;
        Program.Log("painel: DataError na grade (" + e.Context + ")"); };
    PreencherGradeZonas();
    gEspBox.Controls.Add(cfgZonas);
    var btNew = new Button { Text = I18n.T("b.nova_zona") + "   ", Left = 12, Top = 220, Width = 240, Height = 26 };
    btNew.Click += (s, e) => RunMini(() => IniciarNovaZona(), f); gEspBox.Controls.Add(btNew);
    var btSel = new Button { Text = I18n.T("btn.ativa"), Left = 258, Top = 220, Width = 120, Height = 26 };
    btSel.Click += (s, e) =>
    {
        var idZ = SelIdZona(); if (string.IsNullOrEmpty(idZ)) { return; }
        activeZone = int.Parse(idZ);
        Program.Log("painel: zona ativa = " + idZ);
        Redraw();
        AvisarCfg("Zona ativa: " + idZ);
    };
    gEspBox.Controls.Add(btSel);
    var btDel = new Button { Text = I18n.T("btn.excluir"), Left = 384, Top = 220, Width = 120, Height = 26 };
    btDel.Click += (s, e) =>
    {
        var idZ = SelIdZona(); if (string.IsNullOrEmpty(idZ)) { return; }
        // RemoveActiveZone pede a confirmação (com o id e o ativo da zona)
        activeZone = int.Parse(idZ);
        int antes = zones.Count;
        RemoveActiveZone();
        if (zones.Count < antes) AvisarCfg(I18n.T("aviso.zona_removida") + ": " + idZ);
    };
    gEspBox.Controls.Add(btDel);
    var btCalSel = new Button { Text = I18n.T("b.calibrar_sel"), Left = 510, Top = 220, Width = 240, Height = 26 };
    btCalSel.Click += (s, e) =>
    {
        var idZ = SelIdZona(); if (string.IsNullOrEmpty(idZ)) { return; }
        AvisarCfg(I18n.T("aviso.calibrando_zona") + ": " + idZ + " — siga as instruções na tela do gráfico");
        h.CalibrarZonaSelecionada(s, e);
    };
    gEspBox.Controls.Add(btCalSel);
    FechaAltura(gEspBox);
    painelZonas.Controls.Add(gEspBox);

    // MONTAGEM — barra de botões em LINHA, presa embaixo da janela.
    var barra = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, Height = 46,
                                      Width = 720, Padding = new Padding(0, 10, 0, 0) };
    // Salvar JÁ atualizou o gráfico: cada escolha grava na ZONA ATIVA (porta --apply),
    // sem relançar o processo. As linhas antigas --multi salvavam só no arquivo.
    var btSalvarJ = new Button { Text = I18n.T("bar.salvar"), Width = 130, Height = 32 };
    // feedback FIEL: o botão DIZ quando não salvou — antes engolia o -2 e ninguém via erro de gravar
    btSalvarJ.Click += (s, e) =>
    {
        int rc = AplicarNaZona(null);
        AvisarCfg(rc == 0 ? I18n.T("aviso.salvo") : I18n.T("aviso.falha_salvar") + " (" + rc + ")");
    };
    var btSalvarTudo = new Button { Text = I18n.T("bar.todas"), Width = 180, Height = 32 };
    // Confirmação expressa do que replica PARA AS OUTRAS ÁREAS.
    btSalvarTudo.Click += (s, e) =>
    {
        if (MessageBox.Show(
                I18n.T("bar.todas_pergunta"),
                I18n.T("bar.todas_titulo"),
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) { return; }
        h.AplicarEmTodasAsZonas(s, e);   // aplica o escopo em cada zona e grava
    };
    var btDiag = new Button { Text = I18n.T("bar.diag"), Width = 110, Height = 32 };
    btDiag.Click += (s, e) => { Program.Log("painel: diagnóstico"); RunMini(() => ExecutarAcao(14), f); };
    // O painel morre na OCULTAÇÃO e reabre do ZERO: com o foco fora do app o SO
    // NÃO chama Tick nem Deactivate, então N aberturas numa sessão empilham N
    // timers 1 Hz + N hooks. A janela em si é a mesma de sempre — AbrirConfig acha a
    // viva, restaura e traz para frente; o botão Painel (bandeja) faz a mesma coisa.
    // Opacidade do GRÁFICO saiu da barra: vai para o Desenho — nesta barra
    // ficava fora das abas todas e ninguém sabia onde mexer.
    var bOcultar = new Button { Text = I18n.T("bar.ocultar"), Width = 130, Height = 32 };
    h.bOcultar = bOcultar;
    bOcultar.Click += h.OcultarOuMostrar;
    var btMinimizar = new Button { Text = I18n.T("bar.minimizar"), Width = 170, Height = 32 };
    btMinimizar.Click += (s, e) => f.WindowState = FormWindowState.Minimized;
    // Sair = fechar a janela (não "Encerrar!"): cada desmarque fora da caixa grava o
    // campo na hora (Autosalvamento), e fechar pela bandeja fica pelo botão X do Windows.
    var btSair = new Button { Text = I18n.T("bar.sair"), Width = 140, Height = 32 };
    btSair.Click += (s, e) => f.Close();
    if (tooltips == null) tooltips = new ToolTip();
    tooltips.SetToolTip(btSalvarJ, I18n.T("bar.autosave"));
    tooltips.SetToolTip(btSair, I18n.T("bar.autosave"));
    // Ordem = a de USO: Salvar aplica a zona ativa, os outros botões salvam de
    // verdade, e EM ÚLTIMO Ocultar e Sair — eram os primeiros e ficavam perto demais,
    // quase causando casualmente de apagar o software.
    barra.Controls.Add(btSalvarJ);
    barra.Controls.Add(btSalvarTudo);
    barra.Controls.Add(btDiag);
    barra.Controls.Add(bOcultar);
    barra.Controls.Add(btMinimizar);
    barra.Controls.Add(btSair);
    barra.Dock = DockStyle.Bottom; barra.Height = 52;
    barra.AutoSize = false;     // sem isso o FlowLayout estronda e esconde os botões

    tabs.Dock = DockStyle.Fill;
    f.Controls.Add(tabs);
    f.Controls.Add(barra);

    bool configAberto = f.Visible;
    var stat = new System.Windows.Forms.Timer { Interval = 1000 };
    h.stat = stat;
    // Uma instância por janela: antes, cada AbrirConfig empilhava um Timer 1 Hz que
    // o Dispose da janela SEguinte nunca parava — uns morriam no 1º tick (objeto
    // liberado) e o outro batia a cada segundo para sempre. Agora cada timer mora na SUA janela.
    stat.Tick += (s, e) => { if (!f.IsHandleCreated || f.IsDisposed) { ((System.Windows.Forms.Timer)s).Stop(); return; }
        // Reentrância: VerificarAoVivo abre uma CAIXA DE MENSAGEM (blocante) e o Tick
        // de 1 s voltava A caixa de mensagem: centenas delas empilhadas no histórico
        // do Windows e a interface grudada de novo. Um tick por vez.
        if (stat.Tag is int ocupado && ocupado != 0) return; stat.Tag = 1;
        try {
        VerificarQuedaComEncerrar();
        // FOMO: dia do vencimento — vale mais uma notificação que o trial inteiro.
        if (ExibeAlvaraFomo()) NotificarFomoVencimento();
        // Aviso de ASSINATURA: com o motor do trial no ar, mostrar o que ele diz;
        // senão (modo assinatura) a licença lastreada.
        // A FLAG é a trava real: com a sessão no ar o motor não roda na rajada.
        bool modoTrial = TrialEstaLigado() || sessaoAoVivo;
        if (modoTrial) REavisarEmbutido(feedAuth, dataSource);
        else REavisarEmbutido(TrialMostrarComoLicenca() ? feedAuth : null, dataSource);
        AtualizarTituloDesenho();
        AtualizarPainelJanela();
        // Com a licença VENCIDA o Gamma fica parado e NINGUÉM via o cartão — o usuário vê
        // o DESENHO congelado dias atrás como se o dado fosse de agora.
        if (indicadorInline && ExibeAvisoInline()) StatusTitulo = I18n.T("ui.s4");
        else if (indicadorInline && ExibeAlvara()) StatusTitulo = InlineDiasNum();
        else if (indicadorInline && ExibeInlineConsulta()) StatusTitulo = I18n.T("ui.s3");
        else if (indicadorInline && ProblemaLicencaAssinatura() != null)
            StatusTitulo = I18n.Tf("st.off", new { m = StatusMotivo(alvaraLiberado) });
        else if (!sessaoAoVivo) StatusTitulo = "";    // sem assinatura → sem texto azul no cartão
        cfgStatus.Text = StatusLines();
        if (ModoDeCliqueLigado())
        {
            bool algumPreso = janelaPresa != null && !janelaPresa.IsDisposed;
            try { if (algumPreso) Opacity = 0; } catch { }
            if (configAberto && f.Visible && janelaPrincipal != null && !janelaPrincipal.IsDisposed)
            { janelaPrincipal.WindowState = FormWindowState.Minimized; configAberto = false; }
        }
        else if (!configAberto && janelaPrincipal != null && !janelaPrincipal.IsDisposed
            && f.Visible && janelaPrincipal.WindowState == FormWindowState.Minimized)
            configAberto = true;
        if ((DateTime.Now - UltimaRodadaAvisos).TotalSeconds > 30)
            RodadaDeAvisos();
        AcompanharExpiracao();
        }
        finally { stat.Tag = 0; }
    };
    stat.Start();
    f.FormClosing += (s, e) => { stat.Stop(); stat.Dispose(); SalvarAoFecharPainel(); configAberto = false; };
    f.FormClosed += (s, e) => { janelaPrincipal = null; statusTitulo = ""; };
    // Carrega os campos ao abrir — fechar e abrir de novo não pode mostrar
    // campos em branco ao lado dos dados novos.
    AtualizarStatusJanela();
    CarregarEscopo();
    AtualizarTituloDesenho();
    AtualizarPainelJanela();
    // abre centrado na tela onde está o mouse
    try
    {
        var tela = Screen.FromPoint(Cursor.Position).WorkingArea;
        f.StartPosition = FormStartPosition.Manual;
        f.Location = new Point(tela.Left + (tela.Width - f.Width) / 2, tela.Top + Math.Max(0, (tela.Height - f.Height) / 2));
    }
    catch { }
    f.Show();
    f.Activate();
    f.BringToFront();
    Program.Log("painel: aberto em " + f.Bounds + " TopMost=" + f.TopMost + " Visible=" + f.Visible
        + " Taskbar=" + f.ShowInTaskbar);
}

// cores padrão das barras GEX (botão "padrão" da aba Aparência)
const string GEX_ETF_POS = "#3CDC82", GEX_ETF_NEG = "#EB5A5A", GEX_IDX_POS = "#50A0FF", GEX_IDX_NEG = "#FFA528";

// aviso curto no título do painel (e no log)
void AvisarCfg(string msg)
{
    Program.Log("painel: " + msg);
    if (janelaPrincipal != null && !janelaPrincipal.IsDisposed)
        janelaPrincipal.Text = I18n.T("win.painel") + "  —  " + msg;
}

// ação que pode pedir cliques no gráfico: roda com o painel minimizado; se ela não
// deixou nenhum modo de clique ligado, o painel volta na hora
void RunMini(Action acao, Form jan)
{
    if (jan != null && !jan.IsDisposed) jan.WindowState = FormWindowState.Minimized;
    try { acao(); }
    catch (Exception ex) { Program.Log("painel: ação falhou: " + ex); }
    if (!ModoDeCliqueLigado()) RestaurarPainel();
}

void RestaurarPainel()
{
    if (janelaPrincipal == null || janelaPrincipal.IsDisposed) return;
    if (janelaPrincipal.WindowState == FormWindowState.Minimized) janelaPrincipal.WindowState = FormWindowState.Normal;
    janelaPrincipal.Activate();
}

void Comando(int id, bool minimizar)
{
    if (minimizar) RunMini(() => ExecutarAcao(id), janelaPrincipal);
    else ExecutarAcao(id);
}

// id da zona selecionada na grade, como texto ("" sem seleção)
string SelIdZona()
{
    int id = ZonaSelecionada();
    return id > 0 ? id.ToString() : "";
}

// grade da aba Zonas: uma linha por zona, a ativa selecionada
void PreencherGradeZonas()
{
    if (cfgZonas == null || cfgZonas.IsDisposed) return;
    cfgZonas.Rows.Clear();
    foreach (Zone z in zones)
    {
        string estado = !calibs.ContainsKey(z.Id) ? I18n.T("zonas.sem_calib") : V(z.Id).Stale ? I18n.T("zonas.escala_mudou") : "ok";
        int i = cfgZonas.Rows.Add(z.Id.ToString(), z.Rect.X + "," + z.Rect.Y + "  " + z.Rect.Width + "x" + z.Rect.Height,
            z.Instrument, z.CoordFixo && z.Coordinate.Length > 0 ? z.Coordinate : "auto", ExpNomes[ExpFor(z.Id)],
            NomeEscala(BarScaleModoFor(z.Id)), GexMinFor(z.Id).ToString("0.##", Inv) + "B", estado);
        if (z.Id == activeZone) cfgZonas.CurrentCell = cfgZonas.Rows[i].Cells[0];
    }
}

// depois de criar/remover zonas: grade e combo de escopo
void AtualizarListasDeZonas()
{
    PreencherGradeZonas();
    PreencherEscopo();
}

// combo de escopo: "Global" + uma entrada por zona; cfgEscopoIds guarda o id de cada item (-1 = global)
void PreencherEscopo()
{
    if (cfgEscopo == null || cfgEscopo.IsDisposed) return;
    int antes = EscopoId();
    cfgEscopo.Items.Clear(); cfgEscopoIds.Clear();
    cfgEscopo.Items.Add(I18n.T("escopo.global")); cfgEscopoIds.Add(-1);
    foreach (Zone z in zones) { cfgEscopo.Items.Add(I18n.T("escopo.zona") + z.Id + "  (" + z.Instrument + ")"); cfgEscopoIds.Add(z.Id); }
    cfgEscopo.SelectedIndex = Math.Max(0, cfgEscopoIds.IndexOf(antes));
}

// id da zona do escopo (-1 = global)
int EscopoId()
{
    int ix = cfgEscopo == null || cfgEscopo.IsDisposed ? -1 : cfgEscopo.SelectedIndex;
    return ix >= 0 && ix < cfgEscopoIds.Count ? cfgEscopoIds[ix] : -1;
}

// carrega os campos de Desenho/Aparência do escopo: valores da zona (o que ela não
// redefine vem do global) ou os globais
void CarregarEscopo()
{
    if (cfgExp == null || cfgExp.IsDisposed) return;
    int id = EscopoId();   // zona sem valor próprio (ou id -1) devolve o global
    cfgExp.SelectedIndex = ExpFor(id);
    cfgFonte.SelectedIndex = FonteFor(id);
    cfgZg.SelectedIndex = ZgFor(id);
    cfgEscala.SelectedIndex = BarScaleModoFor(id);
    cfgGexMin.Value = Math.Max(cfgGexMin.Minimum, Math.Min(cfgGexMin.Maximum, (decimal)Math.Round(GexMinFor(id))));
    cfgLargGex.Value = Math.Max(cfgLargGex.Minimum, Math.Min(cfgLargGex.Maximum, (decimal)Math.Round(LargBarFor(id) * 100)));
    cfgLargPano.Value = Math.Max(cfgLargPano.Minimum, Math.Min(cfgLargPano.Maximum, (decimal)Math.Round(LargPanoFor(id) * 100)));
    cfgBarras.Checked = ShowBarsFor(id);
    cfgPano.Checked = ShowPanoFor(id);
    cfgLiquidez.Checked = ShowLiqFor(id);
    cfgMostraSr.Checked = ShowSrFor(id);
    cfgEstiloSr.SelectedIndex = SrEstiloFor(id);
    cfgMostraBias.Checked = ShowBiasFor(id);
    cfgRotFundo.Checked = RotuloFundoFor(id);
    cfgRotFonte.Value = Math.Max(cfgRotFonte.Minimum, Math.Min(cfgRotFonte.Maximum, (decimal)Math.Round(RotuloFonteFor(id))));
    cfgBarEsp.Value = Math.Max(cfgBarEsp.Minimum, Math.Min(cfgBarEsp.Maximum, (decimal)Math.Round(BarEspFor(id))));
    cfgPanoEsp.Value = Math.Max(cfgPanoEsp.Minimum, Math.Min(cfgPanoEsp.Maximum, (decimal)Math.Round(PanoEspFor(id))));
    cfgPanoFundo.Checked = PanoRotFundoFor(id);
    cfgPanoFonte.Value = Math.Max(cfgPanoFonte.Minimum, Math.Min(cfgPanoFonte.Maximum, (decimal)Math.Round(PanoRotFonteFor(id))));
    cfgRotCorPreview.BackColor = RotuloCorFor(id);
    cfgPanoCorPreview.BackColor = PanoRotCorFor(id);
}

// grava os campos no escopo escolhido: nos globais ou nos valores próprios da zona
void AplicarEscopo()
{
    var z = ZoneById(EscopoId());
    if (z != null) AplicarEscopoEm(z);
    else
    {
        expiracaoModo = cfgExp.SelectedIndex; fonteGex = cfgFonte.SelectedIndex; zgModo = cfgZg.SelectedIndex;
        barScaleModo = cfgEscala.SelectedIndex; gexMinB = (double)cfgGexMin.Value;
        largBarFrac = (double)cfgLargGex.Value / 100.0; largPanoFrac = (double)cfgLargPano.Value / 100.0;
        showBars = cfgBarras.Checked; showPanorama = cfgPano.Checked; showLiquidez = cfgLiquidez.Checked;
        showSr = cfgMostraSr.Checked; srEstiloModo = cfgEstiloSr.SelectedIndex; showBiasBox = cfgMostraBias.Checked;
        rotuloFundo = cfgRotFundo.Checked; rotuloFontePt = (float)cfgRotFonte.Value; barEspessura = (double)cfgBarEsp.Value;
        panoEspessura = (double)cfgPanoEsp.Value; panoRotFundo = cfgPanoFundo.Checked; panoRotFontePt = (float)cfgPanoFonte.Value;
    }
    barOpacidade = (int)cfgBarAlpha.Value;
    ultimoSave = DateTime.Now;
    ultimoEscopo = z != null ? I18n.T("escopo.zona") + z.Id : I18n.T("escopo.global");
}

// valores próprios da zona: o que fica igual ao global volta a herdar (-1 / ""); as cores
// dos botões de cor são sempre globais
void AplicarEscopoEm(Zone z)
{
    Func<int, int, int> sn = (v, g) => v == g ? -1 : v;
    Func<double, double, double> dn = (v, g) => Math.Abs(v - g) < 1e-9 ? -1 : v;
    Func<bool, bool, int> bn = (v, g) => v == g ? -1 : (v ? 1 : 0);
    z.Expiracao = cfgExp.SelectedIndex == expiracaoModo ? "" : Opcoes.ExpNome(cfgExp.SelectedIndex);
    z.Fonte = cfgFonte.SelectedIndex == fonteGex ? "" : Opcoes.FonteNome(cfgFonte.SelectedIndex);
    z.ZgModo = cfgZg.SelectedIndex == zgModo ? "" : Opcoes.FonteNome(cfgZg.SelectedIndex);
    z.BarScale = sn(cfgEscala.SelectedIndex, barScaleModo);
    z.GexMin = dn((double)cfgGexMin.Value, gexMinB);
    z.LargBarZ = dn((double)cfgLargGex.Value / 100.0, Math.Round(largBarFrac * 100) / 100.0);
    z.LargPanoZ = dn((double)cfgLargPano.Value / 100.0, Math.Round(largPanoFrac * 100) / 100.0);
    z.MostraBarras = bn(cfgBarras.Checked, showBars);
    z.MostraPano = bn(cfgPano.Checked, showPanorama);
    z.MostraLiquidez = bn(cfgLiquidez.Checked, showLiquidez);
    z.MostraSr = bn(cfgMostraSr.Checked, showSr);
    z.SrEstilo = cfgEstiloSr.SelectedIndex == srEstiloModo ? "" : (cfgEstiloSr.SelectedIndex == 1 ? "dashed" : cfgEstiloSr.SelectedIndex == 2 ? "dotted" : "solid");
    z.MostraBias = bn(cfgMostraBias.Checked, showBiasBox);
    z.RotuloFundoZ = bn(cfgRotFundo.Checked, rotuloFundo);
    z.RotuloFonteZ = dn((double)cfgRotFonte.Value, Math.Round(rotuloFontePt));
    z.BarEspZ = dn((double)cfgBarEsp.Value, barEspessura);
    z.PanoEspZ = dn((double)cfgPanoEsp.Value, panoEspessura);
    z.PanoRotFundoZ = bn(cfgPanoFundo.Checked, panoRotFundo);
    z.PanoRotFonteZ = dn((double)cfgPanoFonte.Value, Math.Round(panoRotFontePt));
    V(z.Id).Reiniciar();
    Program.Log("config: escopo aplicado na zona " + z.Id + " (" + OpcoesDaZona(z) + ")");
}

// botão Salvar: grava o escopo escolhido (ou a zona dada); 0 = salvo, -1 = zona não existe mais, -2 = falhou ao gravar
int AplicarNaZona(Zone? z)
{
    if (z != null && ZoneById(z.Id) == null) return -1;
    if (z != null) AplicarEscopoEm(z);
    return SalvarConfig() ? 0 : -2;
}

// título do grupo Desenho: diz o escopo; fora do Global o grupo fica escurecido
void AtualizarTituloDesenho()
{
    if (cfgGrupoDesenho == null || cfgGrupoDesenho.IsDisposed) return;
    var z = ZoneById(EscopoId());
    string titulo = I18n.T("g.desenho") + (z != null ? "  —  " + I18n.T("escopo.zona") + z.Id + " (" + z.Instrument + ")" : "");
    if (cfgGrupoDesenho.Text != titulo) cfgGrupoDesenho.Text = titulo;
    cfgGrupoDesenho.BackColor = z != null ? SystemColors.ControlLight : SystemColors.Control;
}

// aba Dados (estado) e rótulos da licença
void AtualizarStatusJanela()
{
    if (cfgStatus == null || cfgStatus.IsDisposed) return;
    cfgStatus.Text = StatusLines();
    REavisarEmbutido(feedAuth, dataSource);
}

// texto da caixa Estado: fonte, ativo, spot, idade do dado, último salvar e escopo
string StatusLines()
{
    var d = data;
    DateTime quando = dataSource == "feed" ? ultimoFeedOk : mtimeCarregado;
    string idade = quando > DateTime.MinValue ? quando.ToString("HH:mm:ss") + " (" + (int)(DateTime.Now - quando).TotalMinutes + " min)" : "-";
    return I18n.T("st.fonte") + NomeFonte() + (Program.ModoDev && jsonPathUsado.Length > 0 ? "  [" + jsonPathUsado + "]" : "") + "\r\n"
        + I18n.T("st.ativo") + Instruments[instrumentIdx] + "   spot " + d.Spot.ToString("0.00", Inv) + "   ZG " + d.Zg.ToString("0.00", Inv)
        + (d.Error.Length > 0 ? "   " + I18n.T("hud.erro") + (d.Error == "loading..." ? I18n.T("hud.carregando") : d.Error) : "") + "\r\n"
        + I18n.T("st.idade") + idade + "   " + I18n.T("st.zonas") + zones.Count + "\r\n"
        + I18n.T("st.salvo") + (ultimoSave > DateTime.MinValue ? ultimoSave.ToString("HH:mm:ss") + " (" + ultimoEscopo + ")" : "-");
}

// aba Painel: as linhas do HUD (DrawHud em modo coleta), cada uma na sua cor
void AtualizarPainelJanela()
{
    if (cfgPainel == null || cfgPainel.IsDisposed) return;
    bool naJanela = cfgHudGrafico == null || cfgHudGrafico.IsDisposed ? hudNaJanela : !cfgHudGrafico.Checked;
    var linhas = new List<object[]>();
    if (naJanela)
    {
        hudColetado = linhas;
        try { DrawHud(null, cfgPainel.Font, cfgPainel.Font, Rectangle.Empty); }
        finally { hudColetado = null; }
    }
    else linhas.Add(new object[] { I18n.T("painel.no_grafico"), cfgPainel.Font, Program.Dim });
    string texto = string.Join("\n", linhas.Select(l => (string)l[0]));
    if (cfgPainel.Text == texto) return;     // sem mudança: não pisca nem perde a rolagem
    cfgPainel.Clear();
    foreach (object[] l in linhas)
    {
        cfgPainel.SelectionColor = (Color)l[2];
        cfgPainel.AppendText((cfgPainel.TextLength > 0 ? "\n" : "") + (string)l[0]);
    }
}

// seletor de cor (classe SeletorDeCor): devolve "#RRGGBB"
void EditarCorTexto(string atual, Action<string> aplicar)
{
    var seletor = new SeletorDeCor { amostra = new Panel { BackColor = CorDoTexto(atual, Color.White) }, aplicar = aplicar,
        handlers = new HandlersDoPainel { overlay = this, f = janelaPrincipal } };
    seletor.Escolher(this, EventArgs.Empty);
}

// volta a mostrar a amostra da cor do Panorama
void AtualizarPrevTroca()
{
    if (cfgPanoCorPreview == null || cfgPanoCorPreview.IsDisposed) return;
    cfgPanoCorPreview.BackColor = CorDoTexto(panoRotCor, Color.White);
    cfgPanoCorPreview.Visible = true;
}

// escolhe um arquivo (modo dev); null quando cancelado
string SelecionarArquivo(string atual, string ext)
{
    using (var dlg = new OpenFileDialog())
    {
        dlg.Filter = ext.ToUpperInvariant() + " (*." + ext + ")|*." + ext + "|*.*|*.*";
        try
        {
            if (!string.IsNullOrEmpty(atual))
            {
                dlg.InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(atual));
                dlg.FileName = Path.GetFileName(atual);
            }
        }
        catch { }
        return dlg.ShowDialog(janelaPrincipal) == DialogResult.OK ? dlg.FileName : null;
    }
}

// abre um link no navegador; sem navegador, mostra o link
void AbrirUrl(string url)
{
    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
    catch (Exception ex)
    {
        Program.Log("link: nao consegui abrir " + url + ": " + ex.Message);
        MessageBox.Show(url, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}

// marca do produto: o nome escrito (não há arquivo de logo)
Image DesenharMarca(int largura, Color cor)
{
    int altura = largura * 105 / 300;
    var bmp = new Bitmap(largura, altura);
    using (Graphics g = Graphics.FromImage(bmp))
    using (var fonte = new Font("Segoe UI", altura / 4f, FontStyle.Bold, GraphicsUnit.Pixel))
    using (var fonteSub = new Font("Segoe UI", altura / 7f, FontStyle.Regular, GraphicsUnit.Pixel))
    using (var pincel = new SolidBrush(cor))
    using (var pincelAcento = new SolidBrush(Program.Accent))
    {
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        g.FillRectangle(pincelAcento, 0, altura / 8, altura / 12, altura * 3 / 4);
        g.DrawString("GammaOrderBook", fonte, pincel, altura / 6f, altura / 8f);
        g.DrawString("Overlay", fonteSub, pincelAcento, altura / 6f, altura / 8f + fonte.Height);
    }
    return bmp;
}

// modo "nova zona": arraste um retângulo sobre o gráfico (o overlay passa a receber o mouse)
void IniciarNovaZona()
{
    zoneDragMode = true;
    zoneDragging = false;
    long st = GetStyle(Handle).ToInt64();
    SetStyle(Handle, (IntPtr)(st & ~WS_EX_TRANSPARENT));
    interactive = true;
    Program.Log("nova zona: arraste um retangulo sobre o grafico (" + Hk(16) + " cancela)");
    Redraw();
}

// troca de idioma: grava a escolha, salva e abre o programa de novo já no idioma novo
void EncerrarParaReiniciar(string nomeDoIdioma)
{
    int ix = Array.IndexOf(I18n.NomesDosIdiomas(), nomeDoIdioma);
    idiomaPedido = I18n.CodigoDoIndice(ix);
    SairDoPrograma(true);
    if (!Program.Encerrando) return;
    // a trava de instância única é solta antes, para a nova instância não ser recusada
    try { Program.travaInstancia?.ReleaseMutex(); Program.travaInstancia?.Dispose(); Program.travaInstancia = null; } catch { }
    var args = Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\"");
    try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, string.Join(" ", args)) { UseShellExecute = false }); }
    catch (Exception ex) { Program.Log("idioma: nao consegui reabrir o programa: " + ex.Message); }
    Program.Log("idioma: reiniciando em " + idiomaPedido);
}
    }
}
