using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GammaOverlayNative {
public partial class OverlayForm : Form {
 void VerificarVersao() {
  if (checandoVersao) return;
  // Checks run at most once every 6 hours, and the time is stored before the request, so a failed
  // check also waits 6 hours.
  if ((DateTime.Now - ultimaChecagemVersao).TotalHours < 6) return;
  ultimaChecagemVersao = DateTime.Now;
  checandoVersao = true;
  string cUrl = "https://updates.example/version";
  Task.Run(() => { try {
   string json = httpVersao.GetStringAsync(cUrl).GetAwaiter().GetResult();
   using (var doc = System.Text.Json.JsonDocument.Parse(json)) {
    string latest = JsonIn.Str(doc.RootElement, "latest", "");
    string dl = JsonIn.Str(doc.RootElement, "url", "");
    string atual = VersaoAtual();
    if (latest.Length > 0 && EhMaisNova(latest, atual)) {
     versaoNova = latest;
     if (dl.Length > 0) versaoNovaUrl = dl;
     Program.Log("versao: " + latest + " disponivel (esta: " + atual + ")");
     // The label is touched only on the UI thread; BeginInvoke throws when the form handle is
     // gone, and that case is ignored.
     try { BeginInvoke(new Action(AtualizarAvisoVersao)); } catch { }
    } else Program.Log("versao: em dia (" + atual + ")");
   }
  } catch (Exception ex) { Program.Log("versao: checagem falhou (silencioso): " + ex.Message); }
  finally { checandoVersao = false; } });
}

// versao deste build: a do assembly (Version do csproj); sem ela, a de desenvolvimento
static string VersaoAtual() {
 var v = typeof(OverlayForm).Assembly.GetName().Version;
 return v == null || v == new Version(0, 0, 0, 0) ? VersaoDesenvolvimento : v.ToString(3);
}

// "1.2.10" > "1.2.9": compara parte a parte como numero; parte ausente ou sem digitos = 0
static bool EhMaisNova(string nova, string atual) {
 string[] a = (nova ?? "").Trim().TrimStart('v', 'V').Split('.'), b = (atual ?? "").Trim().TrimStart('v', 'V').Split('.');
 Func<string[], int, int> parte = (p, i) => { int n = 0;
  if (i < p.Length) int.TryParse(new string(p[i].Trim().TakeWhile(char.IsDigit).ToArray()), out n); return n; };
 for (int i = 0; i < Math.Max(a.Length, b.Length); i++) {
  int x = parte(a, i), y = parte(b, i);
  if (x != y) return x > y;
 }
 return false;
}

void AtualizarAvisoVersao() {
 try {
  if (lblVersaoNova == null || lblVersaoNova.IsDisposed) return;
  lblVersaoNova.Text = versaoNova.Length > 0 ? I18n.T("aviso.versao").Replace("{v}", versaoNova) : "";
  lblVersaoNova.Visible = versaoNova.Length > 0;
 } catch { }
}

// versao nova: faixa discreta no topo da zona ativa (o link fica na aba Licenca)
void DrawAvisoVersao(Graphics g) {
 if (versaoNova.Length == 0 || hideForCapture || ocrWorking) return;
 Rectangle area = activeZone >= 0 ? ZoneRect(activeZone) : primary;
 if (area.Width < 200) return;
 string texto = I18n.T("aviso.versao").Replace("{v}", versaoNova);
 using (var fonte = new Font("Consolas", 10f, FontStyle.Bold))
 using (var fundo = new SolidBrush(Color.FromArgb(225, 8, 40, 24)))
 using (var pincel = new SolidBrush(Program.Accent)) {
  SizeF med = g.MeasureString(texto, fonte);
  float x = area.Right - med.Width - 16, y = area.Top + 8;
  g.FillRectangle(fundo, x - 6, y - 3, med.Width + 12, med.Height + 6);
  g.DrawString(texto, fonte, pincel, x, y);
 }
}

// painel vertical com rolagem propria; a aba em si nao rola
static FlowLayoutPanel PainelDaAba(TabPage pg, int larguraConteudo) {
 var pn = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
  WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
 pg.Controls.Add(pn);
 pg.AutoScroll = false;
 return pn;
}

int ZonaSelecionada() {
 if (cfgZonas == null || cfgZonas.CurrentRow == null) return -1;
 // When the id cell cannot be parsed TryParse leaves 0, so a row without an id returns 0, not -1.
 int id; int.TryParse(Convert.ToString(cfgZonas.CurrentRow.Cells["id"].Value), out id); return id;
}

// ---------- helpers de montagem dos grupos ----------
static GroupBox Grupo(string titulo, int largura) {
 return new GroupBox { Text = titulo, Width = largura, Height = 10, Margin = new Padding(0, 0, 0, 10) };
}
static Label Rotulo(string txt, int top) {
 return new Label { Text = txt, Left = 12, Top = top + 3, Width = 185, Height = 18 };
}
static TextBox Campo(GroupBox g, string rotulo, string valor, int top) {
 g.Controls.Add(Rotulo(rotulo, top));
 var tb = new TextBox { Left = 200, Top = top, Width = 375, Text = valor ?? "" };
 g.Controls.Add(tb);
 AjustaAltura(g, top); return tb;
}
static NumericUpDown Numero(GroupBox g, string rotulo, int valor, int min, int max, int top) {
 g.Controls.Add(Rotulo(rotulo, top));
 var nud = new NumericUpDown { Left = 200, Top = top, Width = 90,
  Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, valor)) };
 g.Controls.Add(nud);
 AjustaAltura(g, top); return nud;
}
static CheckBox Caixa(GroupBox g, string rotulo, bool valor, int top) {
 var cb = new CheckBox { Text = rotulo, Left = 200, Top = top, Width = 460, Checked = valor };
 g.Controls.Add(cb);
 AjustaAltura(g, top); return cb;
}
static ComboBox Lista(GroupBox g, string rotulo, string[] opcoes, int sel, int top) {
 g.Controls.Add(Rotulo(rotulo, top));
 var cb = new ComboBox { Left = 200, Top = top, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
 cb.Items.AddRange(opcoes);
 // An out-of-range index falls back to the first option, so an empty option list throws here.
 if (sel >= 0 && sel < opcoes.Length) cb.SelectedIndex = sel; else cb.SelectedIndex = 0;
 g.Controls.Add(cb);
 AjustaAltura(g, top); return cb;
}
/// <summary>
/// Each row gives 34 px below its top: a row at top=60 makes the group at least 94 px high.
/// </summary>
static void AjustaAltura(GroupBox g, int top) { if (top + 34 > g.Height) g.Height = top + 34; }
static void FechaAltura(GroupBox g) {   // chamado depois de montar o grupo inteiro
 int max = 10;
 // The height covers the lowest control plus 8 px, and the group only grows, never shrinks.
 foreach (Control c in g.Controls) { int e = c.Top + c.Height + 8; if (e > max) max = e; }
 if (max > g.Height) g.Height = max;
}
static DataGridViewTextBoxColumn Coluna(string nome, string titulo, bool soLeitura) {
 return new DataGridViewTextBoxColumn { Name = nome, HeaderText = titulo, ReadOnly = soLeitura,
  FillWeight = soLeitura ? 60 : 80 };
}

// ---------- gravacao ----------
bool SalvarConfig(bool calado = false) {
 try {
  // zonas: aplica o ativo e a coordenada escolhidos na grade
  foreach (DataGridViewRow row in cfgZonas.Rows) {
   int id; if (!int.TryParse(Convert.ToString(row.Cells["id"].Value), out id)) continue;
   var z = ZoneById(id); if (z == null) continue;
   string ativo = Convert.ToString(row.Cells["ativo"].Value);
   string coord = Convert.ToString(row.Cells["coord"].Value);
   // Only names in Instruments are accepted, so a free value typed in the grid cannot set an
   // unknown instrument.
   if (ativo != null && Array.IndexOf(Instruments, ativo) >= 0 && ativo != z.Instrument) {
    z.Instrument = ativo; z.AtivoIncerto = false;
    Program.Log("config: zona " + id + " -> ativo " + ativo);
   }
   // Any other value in the grid leaves the zone's coordinate as it was.
   if (coord == "futures" || coord == "spot" || coord == "manual") { z.Coordinate = coord; z.CoordFixo = true; }
   else if (coord == "auto" || coord == null || coord.Length == 0) { z.Coordinate = ""; z.CoordFixo = false; }
  }
  if (cfgRefresh != null) refreshSeconds = (int)cfgRefresh.Value;
  if (cfgReload != null) reloadOnFileChange = cfgReload.Checked;
  if (cfgFeed != null) useFeed = cfgFeed.Checked;
  // The old address is captured before the fields are overwritten; validation is forced only for a
  // plausible address that differs from the last one validated.
  var mailAntes = ultimoEmailValidado;
  feedEmail = cfgEmail.Text.Trim().ToLowerInvariant();
  feedMachineId = cfgMachine.Text.Trim();
  feedAffiliate = cfgAffil.Text.Trim();
  // trocou o e-mail -> valida agora
  if (feedEmail.Length >= 5 && feedEmail.IndexOf("@") > 0 && feedEmail.IndexOf(".") > 0
   && !string.Equals(feedEmail, mailAntes, StringComparison.Ordinal)) {
   ultimoEmailValidado = feedEmail;
   Program.Log("licenca: e-mail salvo (" + feedEmail + ") - validando agora");
   ForcarValidacao();
  }
  // When nothing is selected SelectedIndex is -1; clamping to 0 keeps Instruments[instrumentIdx]
  // inside the array.
  instrumentIdx = Math.Max(0, cfgAtivoPadrao.SelectedIndex);
  coordinateMode = cfgCoordPadrao.SelectedIndex == 1 ? "spot" : cfgCoordPadrao.SelectedIndex == 2 ? "manual" : "futures";
  AplicarEscopo();
  hudNaJanela = !cfgHudGrafico.Checked;
  SalvarPrefs();
  SaveCalib();
  if (cfgJson != null) GravarConfigJson(cfgJson.Text.Trim(), cfgJsonAlt.Text.Trim()); // grava os caminhos digitados
  else GravarConfigJson(jsonPath, jsonPathAlt);   // sem campos de caminho: regrava os atuais
  if (cfgJson != null) { if (cfgJson.Text.Trim().Length > 0) jsonPath = Path.GetFullPath(cfgJson.Text.Trim());   // vazio: fica o atual
   jsonPathAlt = cfgJsonAlt.Text.Trim().Length > 0 ? Path.GetFullPath(cfgJsonAlt.Text.Trim()) : ""; }
  // A minimum timestamp makes the next cycle treat the file as changed and read it again, even
  // when it was not touched.
  mtimeCarregado = DateTime.MinValue;            // forca releitura no proximo ciclo
  // A zero refresh value would give a zero timer interval, so one second is the floor.
  if (dataTimer != null) dataTimer.Interval = Math.Max(1, refreshSeconds) * 1000;
  ReloadData();
  Redraw();
  AtualizarStatusJanela();
  Program.Log("config: salvo (ativo=" + Instruments[instrumentIdx] + " coord=" + coordinateMode
   + " exp=" + ExpNomes[expiracaoModo] + " fonte=" + FonteNomes[fonteGex] + " escala=" + NomeEscala(barScaleModo)
   + " largura=" + Math.Round(largBarFrac * 100).ToString() + "%/" + Math.Round(largPanoFrac * 100).ToString() + "%"
   + " refresh=" + refreshSeconds.ToString() + "s)");
  return true;
 } catch (Exception ex) {
  if (!calado) MessageBox.Show(I18n.T("m.sem_salvar") + ex.Message, I18n.T("t.configuracao"), MessageBoxButtons.OK, MessageBoxIcon.Error);
  Program.Log("config: erro ao salvar: " + ex); return false;
 }
}

void GravarConfigJson(string caminhoJson, string caminhoAlt) {
 // le o arquivo existente e muda SO os campos do overlay; o resto do config.json permanece intacto
 string path = Path.Combine(Program.BaseDir, "config.json");
 System.Text.Json.Nodes.JsonNode nodeRaiz = null;
 try {
  if (File.Exists(path)) nodeRaiz = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path));
 } catch { nodeRaiz = null; }
 // A missing or unreadable file, or one whose root is not an object, is replaced by an empty
 // object, and the keys it held are lost on write.
 if (nodeRaiz == null || !(nodeRaiz is System.Text.Json.Nodes.JsonObject)) nodeRaiz = new System.Text.Json.Nodes.JsonObject();
 var o = (System.Text.Json.Nodes.JsonObject)nodeRaiz;
 o["instrument"] = Instruments[instrumentIdx];
 if (Program.ModoDev) {      // caminhos do arquivo so no modo dev: no cliente o config nunca ganha essas chaves
  o["jsonPath"] = caminhoJson;
  o["jsonPathAlt"] = caminhoAlt;
  o["reloadOnFileChange"] = reloadOnFileChange;
 }
 o["refreshSeconds"] = refreshSeconds;
 o["coordinate"] = coordinateMode;
 // One value for all instruments takes priority over the per-instrument table, and only one of the
 // two is written; when neither is set, any basisManual already in the file is left as it was.
 if (basisManualTodos > 0.001) o["basisManual"] = basisManualTodos;
 else if (basisManualPorAtivo.Count > 0) {
  var bm = new System.Text.Json.Nodes.JsonObject();
  foreach (var kv in basisManualPorAtivo) bm[kv.Key] = kv.Value;
  o["basisManual"] = bm;
 }
 o["expiracao"] = ExpNomes[expiracaoModo].ToLowerInvariant() == "todas" ? "todas" : (expiracaoModo == 1 ? "0dte" : "blended");
 o["gexFonte"] = FonteNomes[fonteGex].ToLowerInvariant();
 o["zgModo"] = FonteNomes[zgModo].ToLowerInvariant();
 o["barScale"] = NomeEscala(barScaleModo);
 o["gexMinB"] = gexMinB;
 o["panoMinB"] = panoMinB;
 o["showBars"] = showBars;
 o["showPanorama"] = showPanorama;
 o["showLiquidez"] = showLiquidez;
 o["showSR"] = showSr;
 o["srStyle"] = srEstiloModo == 1 ? "dashed" : (srEstiloModo == 2 ? "dotted" : "solid");
 o["showBiasBox"] = showBiasBox;
 o["labelBackground"] = rotuloFundo;
 o["labelFontPt"] = Math.Round(rotuloFontePt, 1);
 o["labelColor"] = rotuloCor;
 o["barThickness"] = barEspessura;
 o["barOpacity"] = barOpacidade;
 o["panoThickness"] = panoEspessura;
 o["panoLabelBackground"] = panoRotFundo;
 o["panoLabelFontPt"] = Math.Round(panoRotFontePt, 1);
 o["panoLabelColor"] = panoRotCor;
 o["barWidthMax"] = Math.Round(largBarFrac, 3);
 o["panoWidthMax"] = Math.Round(largPanoFrac, 3);
 o["useFeed"] = useFeed; o["feedEmail"] = feedEmail; o["machineId"] = feedMachineId; o["affiliate"] = feedAffiliate;
 o["language"] = idiomaPedido;
 o["hudNaJanela"] = hudNaJanela;   // LoadConfig le esta chave: sem ela o HUD no grafico nao voltava
 o["hudMonitor"] = hudSel >= monitors.Count ? "all" : hudSel < 0 ? "primary" : (hudSel + 1).ToString(Inv);   // LoadConfig: 1, 2... ou "all"
 o["gexColorEtfPos"] = gexCorEtfPos; o["gexColorEtfNeg"] = gexCorEtfNeg;
 o["gexColorIdxPos"] = gexCorIdxPos; o["gexColorIdxNeg"] = gexCorIdxNeg;
 var opts = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
 // UTF8Encoding(false) writes the file without a byte order mark.
 File.WriteAllText(path, o.ToJsonString(opts), new UTF8Encoding(false));
 Program.Log("config.json gravado pela janela de configuracao");
}

// icone do produto: o .ico ao lado do programa ou, na falta dele, o icone do executavel
static Icon IconeDoProduto() {
 try {
  string ico = Path.Combine(Program.BaseDir, "ZenvoNor.ico");
  if (File.Exists(ico)) return new Icon(ico);
 } catch { }
 try {
  string exe = Path.Combine(Program.BaseDir, "ZenvoNor.exe");
  if (File.Exists(exe)) return Icon.ExtractAssociatedIcon(exe);
 } catch { }
 return null;
}

// encerra o programa; se pedido, grava antes as configuracoes ainda nao salvas
// da janela principal, pra nao perder o que a pessoa digitou.
void SairDoPrograma(bool salvar) {
 // The flag is set before saving and closing, so a close that comes back in through a second path
 // returns here instead of saving twice.
 if (Program.Encerrando) return;       // ja em saida (duplo caminho): nao repete
 Program.Encerrando = true;
 if (salvar && janelaPrincipal != null && !janelaPrincipal.IsDisposed) {
  try { bool salvou = SalvarConfig(); Program.Log("saida: configuracoes " + (salvou ? "salvas" : "NAO salvas") + " antes de encerrar"); }
  catch (Exception ex) { Program.Log("saida: falha ao salvar: " + ex.Message); }
 }
 Program.Log("encerrando o programa");
 Close();
}

// ---------- licenca: pagamento + ativacao ----------
void AbrirCheckout() {
 string mail = (cfgEmail != null ? cfgEmail.Text : feedEmail).Trim().ToLowerInvariant();
 string mid = (cfgMachine != null ? cfgMachine.Text : feedMachineId).Trim().ToUpperInvariant();
 // An empty machine field is filled with the resolved id, so the checkout link always carries one.
 if (mid.Length == 0) mid = FeedClient.ResolveMachineId("", Program.BaseDir);
 if (mail.Length == 0 || mail.IndexOf("@") <= 0) {
  MessageBox.Show(I18n.T("lic.sem_email"), ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
 // o servidor de autorizacao leva ao pagamento do plano overlay
 string url = FeedClient.Base() + "/pay?id=" + Uri.EscapeDataString(mid) + "&email=" + Uri.EscapeDataString(mail) + "&plan=overlay";
 try {
  Program.Log("licenca: abrindo o checkout " + url);
  // a espera comeca antes do navegador: sem ele a pessoa abre o link da caixa a mao e paga do mesmo jeito
  aguardandoPagamento = true;                       // vigia por alguns minutos e libera sozinho
  esperaAte = DateTime.Now.AddMinutes(15);
  proximaConsultaPagamento = DateTime.MinValue;
  Program.Log("licenca: aguardando o pagamento (consulta a cada 25 s por ate 15 min)");
  Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
 } catch (Exception ex) {
  Program.Log("licenca: nao consegui abrir o navegador: " + ex.Message);
  MessageBox.Show(I18n.T("lic.sem_navegador") + url,
   ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
 }
}

void ForcarValidacao() {
 feedEmail = (cfgEmail != null ? cfgEmail.Text : feedEmail).Trim().ToLowerInvariant();
 feedMachineId = (cfgMachine != null ? cfgMachine.Text : feedMachineId).Trim().ToUpperInvariant();
 feedAffiliate = (cfgAffil != null ? cfgAffil.Text : feedAffiliate).Trim();
 // Clearing the status, the expiry and the retry time makes DispararFeed skip its 20 s throttle
 // and do a new /check right away.
 feedAuth = null; feedTokenUntil = 0; feedProximaTentativa = 0;   // descarta o token antigo e força uma validacao nova
 if (cfgLicEstado != null && !cfgLicEstado.IsDisposed) { cfgLicEstado.Text = I18n.T("lic.validando"); cfgLicEstado.ForeColor = SystemColors.GrayText; }
 Program.Log("licenca: validacao manual pedida (" + feedEmail + " / " + feedMachineId + ")");
 DispararFeed(true);            // consulta SO o /check (rapida, sem baixar mapa)
 AtualizarStatusJanela();
}

// enquanto aguarda o pagamento: consulta a cada 25 s (via /check, sem baixar o mapa até liberar)
void VerificarPagamento() {
 if (!aguardandoPagamento) return;
 if (DateTime.Now > esperaAte) { aguardandoPagamento = false; Program.Log("licenca: parei de aguardar o pagamento (15 min sem confirmacao)"); return; }
 if (DateTime.Now < proximaConsultaPagamento) return;
 // The next poll is scheduled before the request is sent, so a slow or failed request still waits
 // the full 25 s.
 proximaConsultaPagamento = DateTime.Now.AddSeconds(25);
 // Same reset as in ForcarValidacao; without it the 25 s poll would reuse the cached status and
 // never see the payment.
 feedAuth = null; feedTokenUntil = 0; feedProximaTentativa = 0;   // força checagem nova
 DispararFeed(true);                                              // /check primeiro (leve)
}

// ---------- feed (assinado), sempre em segundo plano ----------
void DispararFeed(bool somenteCheck = false) {
 long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
 if (now < feedProximaTentativa) return;
 // The CompareExchange lets only one feed request run at a time; a call made while one is in
 // flight returns at once instead of queuing a second worker.
 if (System.Threading.Interlocked.CompareExchange(ref feedOcupado, 1, 0) != 0) return;
 string mid = feedMachineId, em = feedEmail, af = feedAffiliate;
 var auth = feedAuth;
 // A fresh /check runs when there is no status, the last status was not authorized, or the token
 // window has passed; otherwise /data reuses the cached status.
 bool fazerCheck = auth == null || !auth.Authorized || feedTokenUntil <= now;   // /data reaproveita o token enquanto valido
 bool soCheck = somenteCheck;
 // The next attempt is pushed 20 s ahead before the worker starts, so every caller, including the
 // payment poll, is throttled even when the request fails or the server never answers.
 feedProximaTentativa = now + 20;
 System.Threading.ThreadPool.QueueUserWorkItem(_ => {
  var r = new RespostaFeed();
  try {
   FeedStatus st = auth;
   if (fazerCheck) { st = FeedClient.Check(mid, em, af, 10); r.FezCheck = true; }
   r.Auth = st;
   if (st != null && st.Authorized && !soCheck) {
    FeedResult fr = FeedClient.Fetch(mid, em, st, 15);
    r.Auth = fr.Auth; r.Ok = fr.Ok; r.Json = fr.Json; r.Erro = fr.Error;
    // The in-use reason is logged only on the first transition into "in_use"; while the status
    // stays there the error is an empty string, so the log is not repeated every cycle.
    if (fr.EmUso) { bool mudou = r.Auth.Status != "in_use"; r.Auth.Status = "in_use"; r.Erro = mudou ? "licenca em uso em outro computador (sessao unica)" : ""; }
   } else if (st != null && !st.Authorized) {
    r.Erro = st.Frase + (st.Message.Length > 0 ? " (" + st.Message + ")" : "");
   } else if (st == null) {
    r.Erro = "sem resposta do servidor";
   }
  } catch (Exception ex) { r.Erro = ex.GetType().Name + ": " + ex.Message; }
  // The worker only hands the result over through this field; AplicarRespostaFeed reads and clears
  // it, so a second result that arrives before that read replaces the first.
  respostaFeed = r;
  // The busy flag is released only after the result is published, so a new request can never start
  // before the previous answer is visible.
  System.Threading.Interlocked.Exchange(ref feedOcupado, 0);
 });
}

void AplicarRespostaFeed() {
 var r = respostaFeed;
 if (r == null) return;
 respostaFeed = null;
 if (r.FezCheck) {
  feedAuth = r.Auth;
  // Token validity is counted from when the answer is applied on the UI side, not from when it was
  // sent: 240 s ahead, for example now=1000 gives feedTokenUntil=1240.
  feedTokenUntil = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 240;
  Program.Log("feed /check: " + (r.Auth == null ? "sem resposta" : r.Auth.ToString()) + (r.Auth != null && r.Auth.Message.Length > 0 ? " | " + r.Auth.Message : ""));
  // plano confirmado enquanto aguardava o pagamento: encerra a espera e libera o overlay
  if (r.Auth != null && r.Auth.Authorized && aguardandoPagamento) {
   aguardandoPagamento = false;
   Program.Log("licenca: pagamento confirmado - overlay liberado");
  }
 } else if (r.Auth != null) feedAuth = r.Auth;
 if (r.Ok && r.Json != null) {
  instruments = JsonIn.LoadAllFromBytes(r.Json);
  dataSource = "feed";
  ultimoFeedOk = DateTime.Now;
  Program.Log("feed /data OK: " + (r.Json.Length / 1024) + " KB");
 } else if (r.Erro.Length > 0) Program.Log("feed FALHOU: " + r.Erro);
 VerificarQuedaComEncerrar();   // com o painel fechado tambem: licenca caiu -> dado do feed sai da tela
}

bool PrecisaAssinar() {
 // so bloqueia o uso em estados DE LICENCA — um problema de rede
 // NAO tira o overlay do ar (fica na ultima leitura boa)
 if (feedAuth == null) return false;
 var k = feedAuth.Kind;
 return k == FeedKind.PayGate || k == FeedKind.Reactivation || k == FeedKind.Hibernated
     || k == FeedKind.WrongActivation || k == FeedKind.SemLicenca;
}

// ---------- licenca: estado no painel (timer de status da janela principal) ----------
private Form janelaPresa;                          // janela presa sobre o grafico durante um modo de cliques
private DateTime UltimaRodadaAvisos = DateTime.MinValue;
private long fomoAvisadoPara;                      // vencimento (Expires) ja notificado no ultimo dia
private int expVista = -1;                         // expiracao global que o combo do painel ja mostrou
private string statusTitulo = "";

// sessao no ar: autorizada E com token (o /data so anda assim)
bool sessaoAoVivo { get { return feedAuth != null && feedAuth.TemToken; } }
// licenca liberada pelo /check (com ou sem token ainda)
bool alvaraLiberado { get { return feedAuth != null && feedAuth.Authorized; } }
// estado da licenca no titulo do painel: so quando o overlay usa o feed
bool indicadorInline { get { return useFeed; } }

// texto de estado junto do titulo da janela principal
string StatusTitulo {
 get { return statusTitulo; }
 set {
  if ((value ?? "") == statusTitulo) return;   // sem mudança: o aviso de AvisarCfg fica no título
  statusTitulo = value ?? "";
  if (janelaPrincipal == null || janelaPrincipal.IsDisposed) return;
  string t = I18n.T("win.painel") + (statusTitulo.Length > 0 ? "  —  " + statusTitulo : "");
  if (janelaPrincipal.Text != t) janelaPrincipal.Text = t;
 }
}

// trial liberado pelo servidor (status trial/trial_created ou tipo trial)
bool TrialEstaLigado() {
 return alvaraLiberado && (feedAuth.Kind == FeedKind.TrialNovo || feedAuth.Status.Trim().ToLowerInvariant().StartsWith("trial")
  || string.Equals(feedAuth.Type, "trial", StringComparison.OrdinalIgnoreCase));
}

// sem sessao no ar: a resposta do /check so vale como estado da licenca com o feed ligado
bool TrialMostrarComoLicenca() { return useFeed; }

// aba Licença: estado (frase + dias) e detalhe (acao sugerida, mensagem do servidor)
// st == null: ainda nao consultou
void REavisarEmbutido(FeedStatus st, string fonte) {
 if (cfgLicEstado == null || cfgLicEstado.IsDisposed || cfgLicDetalhe == null || cfgLicDetalhe.IsDisposed) return;
 string estado, detalhe; Color cor;
 if (st == null) {
  estado = !useFeed ? I18n.T("lic.feed_desligado") : feedEmail.Length == 0 ? I18n.T("lic.sem_email") : I18n.T("lic.verificando");
  detalhe = I18n.T("lic.dica_valida"); cor = SystemColors.GrayText;
 } else {
  int dias = st.Dias;
  estado = st.Frase + (st.Authorized && dias >= 0 ? "  (" + I18n.Tf("lic.dias", new { n = dias }) + ")" : "");
  cor = st.Authorized ? Color.ForestGreen : st.Kind == FeedKind.ErroRede ? Color.DarkOrange : Color.Firebrick;
  var partes = new List<string>();
  if (st.Acao.Length > 0) partes.Add(st.Acao);
  if (st.Message.Length > 0) partes.Add(st.Kind == FeedKind.EmailAusente ? I18n.T("lic.sem_email") : st.Message);   // a recusa local do Check vem em portugues
  if (fonte == "sem licenca") partes.Add(I18n.T("fonte.semlicenca"));
  detalhe = string.Join("  —  ", partes);
 }
 if (cfgLicEstado.Text != estado) cfgLicEstado.Text = estado;
 cfgLicEstado.ForeColor = cor;
 if (cfgLicDetalhe.Text != detalhe) cfgLicDetalhe.Text = detalhe;
}

// ultimo dia da licenca (menos de 24 h para o vencimento)
bool ExibeAlvaraFomo() {
 if (!alvaraLiberado) return false;
 int d = feedAuth.Dias;
 return d >= 0 && d <= 1;
}

// avisa UMA vez por vencimento
void NotificarFomoVencimento() {
 if (feedAuth == null || fomoAvisadoPara == feedAuth.Expires) return;
 fomoAvisadoPara = feedAuth.Expires;
 Program.Log("licenca: ultimo dia (expira em " + DateTimeOffset.FromUnixTimeSeconds(feedAuth.Expires).LocalDateTime + ")");
 AvisarCfg(I18n.T("lic.ultimo_dia"));
}

// licenca caiu num estado de assinatura: o dado do feed sai da tela.
// Erro de rede nao passa por aqui (PrecisaAssinar nao o conta) e fica a ultima leitura boa.
void VerificarQuedaComEncerrar() {
 if (!PrecisaAssinar() || dataSource != "feed") return;
 Program.Log("licenca: " + feedAuth + " - dados do feed retirados da tela");
 instruments = new Dictionary<string, Inst>();
 data = new Inst { Name = Instruments[instrumentIdx], LoadedAt = DateTime.Now, Error = "sem licenca" };
 dataSource = "sem licenca";
}

// licenca vencida: o desenho parou (ui.s4 diz "vencida"); os outros estados recusados saem pelo motivo (st.off)
bool ExibeAvisoInline() {
 return feedAuth != null && !feedAuth.Authorized && feedAuth.Kind == FeedKind.Expirado;
}

// licenca liberada com data: mostra os dias restantes
bool ExibeAlvara() { return alvaraLiberado && feedAuth.Dias >= 0; }

string InlineDiasNum() { return I18n.Tf("lic.dias", new { n = alvaraLiberado ? feedAuth.Dias : 0 }); }

// feed ligado com e-mail e sem resposta do /check ainda (ui.s3)
bool ExibeInlineConsulta() { return useFeed && feedEmail.Length > 0 && feedAuth == null; }

// o que impede a sessao de ficar no ar; null = nada
string ProblemaLicencaAssinatura() {
 if (feedAuth == null || (sessaoAoVivo && feedAuth.Status != "in_use")) return null;
 return StatusMotivo(alvaraLiberado);
}

// motivo em palavras: recusada -> frase do estado; liberada -> em uso em outro computador ou sem sessao
string StatusMotivo(bool liberado) {
 if (feedAuth == null) return "";
 if (feedAuth.Status == "in_use") return I18n.T("feed.emuso");
 return liberado ? I18n.T("lic.sem_sessao") : feedAuth.Frase;
}

// algum modo que espera cliques no grafico esta ligado
bool ModoDeCliqueLigado() { return calibMode || alignMode || anchorMode || zoneDragMode; }

// a cada 30 s: aviso de versao e lembrete do problema da licenca
void RodadaDeAvisos() {
 UltimaRodadaAvisos = DateTime.Now;
 AtualizarAvisoVersao();
 string p = indicadorInline ? ProblemaLicencaAssinatura() : null;
 if (p != null) AvisarCfg(p);
}

// expiracao global trocada fora do painel (atalho): o combo do escopo Global acompanha
void AcompanharExpiracao() {
 if (expVista >= 0 && expVista != expiracaoModo && cfgExp != null && !cfgExp.IsDisposed
  && (cfgEscopo == null || cfgEscopo.SelectedIndex <= 0) && expiracaoModo < cfgExp.Items.Count)
  cfgExp.SelectedIndex = expiracaoModo;
 expVista = expiracaoModo;
}

// painel fechando: grava o que esta nos campos, sem caixa de mensagem
// (na saida do programa quem decide e SairDoPrograma)
void SalvarAoFecharPainel() {
 if (Program.Encerrando || cfgEmail == null || cfgEmail.IsDisposed) return;
 bool ok = SalvarConfig(true);
 Program.Log("painel fechado: configuracoes " + (ok ? "salvas" : "NAO salvas"));
}

string NomeFonte() {
 if (dataSource == "feed") return I18n.T("fonte.feed");
 if (dataSource == "aguardando") return I18n.T("fonte.aguardando");
 if (dataSource == "sem licenca") return I18n.T("fonte.semlicenca");
 string arq = jsonPathUsado.Length > 0 ? jsonPathUsado : jsonPath;
 return I18n.T("fonte.arquivo") + Path.GetFileName(arq);
}

void ReloadData() {
 // The pending feed answer is applied first so the checks below see the latest status and data.
 AplicarRespostaFeed();
 bool bons = dataSource == "feed" && TemDadosBons();
 if (useFeed && feedEmail.Length > 0) {
  long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
  // revalida o token antes de vencer (e tenta de novo se o anterior falhou,
  // mesmo com dados locais bons - assim o overlay nunca fica eternamente "sem licenca").
  bool expirou = feedAuth == null || !feedAuth.Authorized || feedTokenUntil <= now;
  // Data is also refreshed periodically: the threshold is refreshSeconds minus 10 but at least 30
  // s, so refreshSeconds=60 gives 50 s and refreshSeconds=20 gives 30 s.
  bool modulo = (DateTime.Now - ultimoFeedOk).TotalSeconds >= Math.Max(30, refreshSeconds - 10);
  if (expirou || !bons || modulo) DispararFeed();
 }
 if (!bons) {
  if (Program.ModoDev) {
   string p = EscolherArquivo();
   var m = JsonIn.LoadAll(p);
   dataSource = "arquivo";
   // When the file gives an error for every instrument but good data is already loaded, the old
   // data is kept and the message is logged at most once every 30 s.
   if (TodosComErro(m) && TemDadosBons()) {
    if ((DateTime.Now - lastFileErrLog).TotalSeconds >= 30) { lastFileErrLog = DateTime.Now;
     m.TryGetValue(Instruments[instrumentIdx], out var z);
     Program.Log("arquivo ilegivel agora (" + (z.Error.Length > 0 ? z.Error : "?") + "); mantendo os dados anteriores");
     // The file timestamp is recorded even for an unreadable file, so the same bad version is not
     // read again on every cycle.
     try { mtimeCarregado = File.GetLastWriteTime(p); } catch { }
    }
   } else {
    instruments = m;
    try { mtimeCarregado = File.GetLastWriteTime(p); } catch { }
    if (p != jsonPathUsado) { jsonPathUsado = p; Program.Log("fonte do arquivo (dev): " + p); }
   }
  } else if (!TemDadosBons()) dataSource = (useFeed && feedEmail.Length > 0 && !PrecisaAssinar()) ? "aguardando" : "sem licenca";
 }
 if (instruments.TryGetValue(Instruments[instrumentIdx], out var d)) data = d;
 if (data.Error.Length > 0) { Program.Log("dados(" + dataSource + "): ERRO " + data.Error); return; }
 string mt = "?";
 if (!bons && Program.ModoDev) { try { mt = File.GetLastWriteTime(jsonPathUsado.Length > 0 ? jsonPathUsado : jsonPath).ToString("yyyy-MM-dd HH:mm:ss"); } catch { } }
 Program.Log(string.Format(Inv, "dados[{0}]: {1} instrumentos | {2} spot={3} ZG={4} DEX={5}B niveis={6} pano={7} | ET={8} | arquivo={9}",
  dataSource, instruments.Count, data.Name, data.Spot, data.Zg, data.DexB, data.Levels.Count, data.Panorama.Count, data.Ts, bons ? "-" : mt));
}

protected override CreateParams CreateParams {
 get {
  var cp = base.CreateParams;
  // The window never takes focus and stays out of the taskbar and Alt+Tab; when not interactive
  // the transparent style lets clicks pass through to the chart underneath.
  cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_LAYERED | WS_EX_TOOLWINDOW;
  if (!interactive) cp.ExStyle |= WS_EX_TRANSPARENT;
  return cp;
 }
}

protected override bool ShowWithoutActivation {
 get { return true; }
}
}
}
