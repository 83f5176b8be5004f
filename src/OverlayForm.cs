/*
 * Builds a borderless, topmost form that covers the whole virtual desktop and records each
 * monitor's bounds relative to that desktop's top-left corner. It then loads configuration,
 * language strings, preferences, aliases and calibration, and does a first data load. Three
 * WinForms timers drive the form after that. A 250 ms timer reloads when a background feed result
 * has been handed over through a volatile field, and redraws. A data timer runs at the configured
 * refresh interval, and a 600 ms watcher runs file, scale, recalibration, payment and version
 * checks. Once the form is shown, the settings panel opens from a one-shot timer, and in
 * screenshot mode a second one-shot timer saves the desktop to a PNG and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GammaOverlayNative {
    public partial class OverlayForm : Form {
        /// <summary>
        /// Win32 extended window style bits. A layered window lets UpdateLayeredWindow set opacity
        /// per pixel. The transparent bit passes mouse clicks through to windows below. The
        /// no-activate bit keeps the window from taking focus, and the tool-window bit keeps it off
        /// the taskbar and Alt+Tab.
        /// </summary>
        private const int WS_EX_LAYERED = 0x00080000;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        /// <summary>
        /// ULW_ALPHA makes UpdateLayeredWindow blend with the BLENDFUNCTION argument. AC_SRC_ALPHA
        /// makes that blend use the source bitmap's own alpha channel, which Windows expects to be
        /// premultiplied.
        /// </summary>
        private const int ULW_ALPHA = 2;
        private const byte AC_SRC_ALPHA = 1;
        /// <summary>
        /// WM_HOTKEY arrives for a combination registered with RegisterHotKey. The modifier flags
        /// are ORed together, so Ctrl+Alt is 0x0002|0x0001 = 0x0003.
        /// </summary>
        private const int WM_HOTKEY = 0x0312;
        private const int MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004;

        /// <summary>
        /// Set only by the constructor argument; when true, the Shown handler captures the screen
        /// and closes the form.
        /// </summary>
        private readonly bool shotMode;
        private readonly System.Windows.Forms.Timer uiTimer;
        private readonly System.Windows.Forms.Timer dataTimer;
        private bool interactive;
        /// <summary>
        /// vsBounds is in absolute screen coordinates, while primary and each entry of monitors are
        /// relative to vsBounds' top-left, which is also the form's client origin.
        /// </summary>
        private Rectangle vsBounds, primary;
        private List<Rectangle> monitors = new List<Rectangle>();
        /// <summary>
        /// Stays 0 when no monitor rectangle exactly equals the primary one, because the search
        /// loop in the constructor never assigns it in that case.
        /// </summary>
        private int primaryIdx;
        private int hudSel = -1;          // -1 = comportamento normal
        private bool hudNaJanela = true;
        private List<object[]> hudColetado;  // render em varios pontos (supersample)
        private string lastPushState = "";
        private List<Zone> zones = new List<Zone>();
        private int nextZoneId = 100;
        private Dictionary<string, Inst> instruments = new Dictionary<string, Inst>();
        private Dictionary<int, double[]> calibs = new Dictionary<int, double[]>();
        private Dictionary<int, double> offsetPx = new Dictionary<int, double>();  // correcao de deriva por zona
        private readonly Dictionary<int, System.Collections.Generic.List<double>> rotulosDesenhados = new();  // juncoes ja rotuladas, por zona
        private readonly object trancaLabels = new object();
        private readonly Dictionary<int, string> ultimoDiagZg = new();  // ultima linha de diagnostico do ZG, por zona
        private bool aprenderAliases = true;
        private readonly Dictionary<string, int> aliasCandidatos = new Dictionary<string, int>();
        private readonly Dictionary<string, double> basisManualPorAtivo = new Dictionary<string, double>();
        private double basisManualTodos;
        private Dictionary<int, double> anchorPx = new Dictionary<int, double>();
        private Dictionary<int, double> panoAnchorPx = new Dictionary<int, double>();
        private int activeZone;
        private bool zoneDragMode;
        private bool zoneDragging;
        private Point zoneDragStart = new Point(0, 0);
        private bool calibMode;
        private int calibStep;
        private Point? calibClick1;
        private double calibPrice1;
        private Point calibMouse = new Point(0, 0);
        private bool alignMode;
        private bool anchorMode;
        private int anchorStep;
        private string coordinateMode = "futures";
        private double barAnchorFrac = 0.965, panoAnchorFrac = 0.035, largBarFrac = 1.0/3, largPanoFrac = 1.0/3;
        private bool showBars = true;
        private int barOpacidade = 100;
        private int barScaleModo = 0;   // 0=GEX max, 1=IV(GEX sem mascara)
        private double gexMinB = 1.0;
        private double panoMinB = 1.0;
        private int fonteGex = 0;
        private int zgModo = 1;          // 0=whale(5% OI), 1=G1(10% OI), 2=G2(15% OI)
        private int expiracaoModo = 1;
        private bool showLiquidez = true;
        private bool showSr = true;
        private bool showBiasBox = true;
        private string jsonPath;
        private int instrumentIdx;
        private bool showPanorama = true;
        private int srEstiloModo = 0;    // 0=S/R, 1=Max Resistance, 2=Put-Call GEX (cores)
        private bool rotuloFundo = false;     // fundo solido escuro no rotulo ETF/NDX
        private float rotuloFontePt = 9f;
        private string rotuloCor = "#EEF2F8";
        private string gexCorEtfPos = "#3CDC82";
        private string gexCorEtfNeg = "#EB5A5A";
        private string gexCorIdxPos = "#50A0FF";
        private string gexCorIdxNeg = "#FFA528";
        private double barEspessura;
        private double panoEspessura;
        private bool panoRotFundo;
        private float panoRotFontePt = 9f;
        private string panoRotCor = "#FFE0A8";
        private bool rotuloFundoAgora = false; // rotulo ETF/NDX seguindo o fundo OB (por tempo, nao por frame)
        private int vigiaRot = 0;               // alternador
        private System.Windows.Forms.Timer watchTimer;
        private bool hideForCapture;
        private bool ocrWorking;
        private Dictionary<int, Vigia> vigias = new Dictionary<int, Vigia>();
        private bool autoRecalibrate = true;
        private DateTime lastAutoOcr = DateTime.MinValue;
        private bool sondarEscala = true;
        private const string CalibFile = "calibration.json";
        private const string PrefsFile = "prefs.json";
        private string jsonPathAlt = "";       // 2o instrumento (auto-detectado)
        private string jsonPathUsado = "";     // DIAGNOSTICO: arquivo que REALMENTE leu (config/alt/alt-legado)
        private DateTime mtimeCarregado = DateTime.MinValue;
        private bool reloadOnFileChange = true;
        /// <summary>
        /// Read once when the constructor builds dataTimer, so the default of 120 gives a 120000 ms
        /// interval.
        /// </summary>
        private int refreshSeconds = 120;
        private DateTime ultimoFeedOk = DateTime.MinValue;
        private DateTime lastFileErrLog = DateTime.MinValue;
        /// <summary>
        /// When non-null, viewData overrides the loaded instrument for every reader of the data
        /// property.
        /// </summary>
        private Inst viewData;
        /// <summary>
        /// Starts as a placeholder carrying an error text, so readers have a non-null instrument
        /// before the first load finishes.
        /// </summary>
        private Inst _data = new Inst(){Error="loading..."};
        /// <summary>
        /// The getter prefers viewData, but the setter writes only _data. While viewData is set,
        /// assigning data changes nothing that the getter returns until viewData is cleared.
        /// </summary>
        private Inst data {
            get { return viewData ?? _data; }
            set { _data = value; }
        }
        private string dataSource = "arquivo";
        private bool useFeed = true;
        private string feedEmail = "", feedMachineId = "";
        private string ultimoEmailValidado = "";
        private string feedAffiliate = "";
        private string idiomaPedido = "en";   // 'en' ou 'pt'
        private DateTime esperaAte = DateTime.MinValue;
        private FeedStatus feedAuth;
        private long feedTokenUntil;
        // O feed pode demorar, entao NUNCA roda no timer da interface:
        // roda em thread e devolve o resultado aqui; o timer da UI apenas consome.
        private volatile RespostaFeed respostaFeed;
        private int feedOcupado;
        private long feedProximaTentativa;
        private DateTime proximaConsultaPagamento = DateTime.MinValue;
        private bool aguardandoPagamento;
        private string corRotuloEscolhida = "", corPanoEscolhida = "";
        private DateTime ultimoSave = DateTime.MinValue;   // marca clique em Aplicar (manual)
        private string ultimoEscopo = "";
        private List<int> cfgEscopoIds = new List<int>();   // índices reais do combo do painel
        private string versaoNova = "";                      // preenchida apenas quando há atualização
        private string versaoNovaUrl = "https://updates.example";
        private DateTime ultimaChecagemVersao = DateTime.MinValue;
        [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(POINT p);
        [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr h,uint flags);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h,out RECT r);
        [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr h,uint cmd);        // GW_HWNDPREV/NEXT pra janelas acima/abaixo
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h,out uint pid);
        [DllImport("user32.dll")] private static extern IntPtr GetDesktopWindow();
        // Janela em camadas: o Windows compoe por opacidade POR PIXEL (canal alpha real).
        [DllImport("user32.dll",SetLastError=true)]
        private static extern bool UpdateLayeredWindow(IntPtr h,IntPtr dst,ref POINT d,ref SIZE s,
                                                       IntPtr src,ref POINT ps,int key,ref BLENDFUNCTION b,int f);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] private static extern int    ReleaseDC(IntPtr h,IntPtr dc);
        [DllImport("gdi32.dll")]  private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")]  private static extern bool   DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")]  private static extern IntPtr SelectObject(IntPtr dc,IntPtr o);
        [DllImport("gdi32.dll")]  private static extern bool   DeleteObject(IntPtr o);
        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr h,int id,int mod,int vk);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr h,int id);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr h,int msg,IntPtr w,IntPtr l);
        [DllImport("user32.dll", EntryPoint="GetWindowLong")] private static extern IntPtr GetWindowLong32(IntPtr h,int i);
        [DllImport("user32.dll", EntryPoint="GetWindowLongPtr")] private static extern IntPtr GetWindowLong64(IntPtr h,int i);
        [DllImport("user32.dll", EntryPoint="SetWindowLong")] private static extern IntPtr SetWindowLong32(IntPtr h,int i,IntPtr v);
        [DllImport("user32.dll", EntryPoint="SetWindowLongPtr")] private static extern IntPtr SetWindowLong64(IntPtr h,int i,IntPtr v);
        /// <summary>
        /// Index -20 is GWL_EXSTYLE, the extended style word that holds the WS_EX bits above. The
        /// Ptr entry points exist only in 64-bit user32, so IntPtr.Size chooses between the two
        /// imports.
        /// </summary>
        private static IntPtr GetStyle(IntPtr h){ return IntPtr.Size==8?GetWindowLong64(h,-20):GetWindowLong32(h,-20); }
        private static void SetStyle(IntPtr h,IntPtr v){ if(IntPtr.Size==8)SetWindowLong64(h,-20,v);else SetWindowLong32(h,-20,v); }
        private readonly string[] hk = new string[22];
        private string lastSelfCheck = "";
        // Painel de configuracao
        private TextBox cfgJson, cfgJsonAlt, cfgEmail, cfgMachine, cfgAffil;
        private NumericUpDown cfgRefresh, cfgGexMin, cfgLargGex, cfgLargPano;
        private ComboBox cfgAtivoPadrao, cfgCoordPadrao, cfgExp, cfgFonte, cfgZg, cfgEscala;
        private CheckBox cfgReload, cfgBarras, cfgPano, cfgLiquidez, cfgFeed, cfgMostraSr, cfgMostraBias;
        private ComboBox cfgEstiloSr;
        // Label: dimensionamento da fonte e cor
        private CheckBox cfgRotFundo;
        private NumericUpDown cfgRotFonte, cfgBarEsp, cfgPanoEsp, cfgBarAlpha;
        private Button cfgRotCor;
        private Panel cfgRotCorPreview;
        // Painel: acima/abaixo + fonte/cor propr. do Panorama
        private CheckBox cfgPanoFundo;
        private NumericUpDown cfgPanoFonte;
        private Button cfgPanoCor;
        private Panel cfgPanoCorPreview;
        // Monitoramento continuo
        private CheckBox cfgTroca, cfgHudGrafico;
        private DataGridView cfgZonas;
        // Área de licença: mostra estado, dias e dá validar/assinar/ajuda
        private Label cfgLicEstado, cfgLicDetalhe, cfgDicaId, cfgLicAjuda;
        private Button cfgLicAssinar, cfgLicValidar;
        private Form janelaPrincipal;
        private ComboBox cfgIdioma;
        private System.Windows.Forms.Timer timerEmail;
        private ToolTip tooltips;
        private Label cfgStatus;
        private ComboBox cfgEscopo;
        private RichTextBox cfgPainel;   // lista de instrumentos em cor (cada zona na cor dela)
        private GroupBox cfgGrupoDesenho;  // grupo Desenho/Colors (para escurecer se escopo nao for global)
        private Label cfgDicaEscopo;
        // ---------- atualização de versão ----------
        private LinkLabel lblVersaoNova;                   // aviso de nova versão
        private bool checandoVersao = false;               // evita duas consultas ao mesmo tempo
        private const string VersaoDesenvolvimento = "1.0.0";

        /// <summary>
        /// The order matters: monitor geometry comes first, then config and language, prefs,
        /// aliases and calibration, then data. The timers start only after the first ReloadData.
        /// </summary>
        public OverlayForm(bool shot){
            shotMode=shot;
            FormBorderStyle=FormBorderStyle.None; ShowInTaskbar=false; StartPosition=FormStartPosition.Manual;
            TopMost=true; DoubleBuffered=true;
            // Assigning Bounds to the virtual screen stretches the single form across every
            // monitor, including ones placed left of or above the primary.
            vsBounds=SystemInformation.VirtualScreen; Bounds=vsBounds;
            foreach(var s in Screen.AllScreens){
                // Translates each monitor into form coordinates. With vsBounds.Left = -1920 and
                // the primary at absolute x 0, the primary maps to x 1920, and the left monitor
                // maps to x 0.
                var r=new Rectangle(s.Bounds.Left-vsBounds.Left,s.Bounds.Top-vsBounds.Top,s.Bounds.Width,s.Bounds.Height);
                monitors.Add(r);
                Program.Log(string.Format("monitor {0}: abs={1} bitmap={2} primary={3}",s.DeviceName,s.Bounds,r,s.Primary));
            }
            var ps=Screen.PrimaryScreen;
            primary=new Rectangle(ps.Bounds.Left-vsBounds.Left,ps.Bounds.Top-vsBounds.Top,ps.Bounds.Width,ps.Bounds.Height);
            // Matches by exact Rectangle equality on the translated bounds and stops at the first
            // hit.
            for(int i=0;i<monitors.Count;i++) if(monitors[i]==primary){primaryIdx=i;break;}
            Program.Log("virtual="+vsBounds+" primary(bitmap)="+primary+" primaryIdx="+primaryIdx);
            LoadConfig();
            // I18n.Carregar reads idiomaPedido here. Its field default is "en", so any step meant
            // to change the language must run before this line.
            I18n.Carregar(Program.BaseDir, idiomaPedido);
            CarregarPrefs();
            CarregarAliases();
            LoadCalib();
            // Dados ANTES das zonas: se zones.json estiver errado, ReloadData reseta.
            ReloadData();
            // Only logs; an empty zone list does not stop the constructor or the timers.
            if(zones.Count==0) Program.Log("nenhuma zona: guia de primeira execucao na tela (Ctrl+Alt+N para marcar a area do grafico)");

            // Four ticks per second. ReloadData runs on a tick only when the worker thread has
            // stored a feed result, so the UI thread picks it up within about 250 ms; Redraw runs
            // on every tick.
            uiTimer=new System.Windows.Forms.Timer(); uiTimer.Interval=250;
            uiTimer.Tick+=(s,e)=>{if(respostaFeed!=null)ReloadData();Redraw();}; uiTimer.Start();
            // Math.Max clamps zero or negative settings to 1 s. The interval is fixed here, so
            // later changes to refreshSeconds do not reach this timer.
            dataTimer=new System.Windows.Forms.Timer(); dataTimer.Interval=Math.Max(1,refreshSeconds)*1000;
            dataTimer.Tick+=(s,e)=>{ReloadData();Redraw();}; dataTimer.Start();
            watchTimer=new System.Windows.Forms.Timer(); watchTimer.Interval=600;
            // The six checks run one after another within the same tick on the UI thread, in the
            // order written.
            watchTimer.Tick+=(s,e)=>{VerificarArquivo();CheckScale();SondarEscalaPorNumero();MaybeAutoRecalibrate();VerificarPagamento();VerificarVersao();}; watchTimer.Start();

            // Shown fires after the first display, when the window handle already exists, so the
            // log line and Redraw can use it.
            Shown += (s,e)=>{
                Program.Log("=== GammaOverlay build 2026-11-01 (janela principal + escala auto) ===");
                Program.Log("janela exibida; handle="+Handle+" visible="+Visible);
                Redraw();
                // Abre o painel num timer SEPARADO, depois de a janela exibir, em vez
                // de no fim do construtor. Se o painel falhar, o overlay segue funcionando.
                var tPainel=new System.Windows.Forms.Timer(); tPainel.Interval=600;
                // Stopping and disposing the timer before anything else makes it fire only once.
                // If AbrirConfig throws, the error is logged and shown, and the overlay keeps its
                // timers running.
                tPainel.Tick+=(s3,e3)=>{tPainel.Stop();tPainel.Dispose();Program.Log("painel: abrindo no inicio");
                    try{AbrirConfig();Program.Log("painel: aberto");}
                    catch(Exception ex){Program.Log("painel: FALHOU "+ex);
                        MessageBox.Show(I18n.T("m.sem_painel")+ex.Message+"\n\nO overlay continua funcionando. Tente Ctrl+Alt+P.",ProductName,MessageBoxButtons.OK,MessageBoxIcon.Warning);}};
                tPainel.Start();
                // Screenshot mode waits 2500 ms after Shown, then copies the whole virtual screen
                // from its absolute top-left into a bitmap of the same size.
                if(shotMode){
                    var t=new System.Windows.Forms.Timer(){Interval=2500};
                    t.Tick+=(s2,e2)=>{t.Stop();
                        // The file name uses only hours, minutes and seconds, so two captures in
                        // the same second write to the same path in Program.BaseDir.
                        try{ var p=Path.Combine(Program.BaseDir,"shot-native-"+DateTime.Now.ToString("HHmmss")+".png");
                             using(var bmp=new Bitmap(vsBounds.Width,vsBounds.Height))
                               using(Graphics g=Graphics.FromImage(bmp)){ g.CopyFromScreen(vsBounds.Left,vsBounds.Top,0,0,vsBounds.Size);
                                 bmp.Save(p,System.Drawing.Imaging.ImageFormat.Png);}
                             Program.Log("SHOT "+p);}catch(Exception ex){Program.Log("SHOT falhou: "+ex.Message);}
                        // Close runs whether the capture succeeded or not, because the catch block
                        // only logs the failure.
                        Close();}; t.Start();
                }
            };
        }
    }
}
