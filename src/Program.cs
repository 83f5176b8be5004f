using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace GammaOverlayNative;

internal static class Program
{
    public const string ProductName = "GammaOrderBook Overlay";

    // Pasta de trabalho do overlay (onde ficam overlay-native.log e o .pid).
    // PADRÃO: a pasta do próprio executável.
    //
    // Para forçar uma pasta específica (depuração/testes) use a variável de ambiente GOB_BASE
    // e reabra o overlay; a pasta é criada se não existir.
    private static string ResolverBaseDir()
    {
        try
        {
            var env = Environment.GetEnvironmentVariable("GOB_BASE");
            // Any failure creating the GOB_BASE folder is swallowed and falls back to the
            // executable's folder, so a bad path never stops startup.
            if (!string.IsNullOrWhiteSpace(env)) { Directory.CreateDirectory(env); return env; }
        }
        catch { }
        return AppDomain.CurrentDomain.BaseDirectory;
    }
    public static readonly string BaseDir = ResolverBaseDir();
    public static readonly string LogPath = Path.Combine(BaseDir, "overlay-native.log");
    private static readonly System.Text.UTF8Encoding Utf8NoBom = new(false);

    // Modo DEV (flag --dev): lê `live.json` LOCAL em vez de buscar os dados por HTTP.
    public static bool ModoDev = false;

    // diagnóstico: grava em overlay-native.log (sem isso o binário de Windows Forms morre mudo)
    public static void Log(string msg)
    {
        // Failures while writing the log are ignored, so logging can never raise an exception into
        // the caller.
        try { File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + msg + Environment.NewLine, Utf8NoBom); } catch { }
    }

    internal static Mutex? travaInstancia;


    // ---------------- cores ----------------
    public static readonly Color Accent = Color.FromArgb(33, 208, 122);     // brasil verde
    public static readonly Color AccentInteractive = Color.FromArgb(255, 159, 28);
    public static bool Encerrando = false;
    public static readonly Color Pos = Color.FromArgb(60, 220, 130);
    public static readonly Color Neg = Color.FromArgb(235, 90, 90);
    public static readonly Color IdxPos = Color.FromArgb(80, 160, 255);
    public static readonly Color IdxNeg = Color.FromArgb(255, 165, 40);
    public static readonly Color Dim = Color.FromArgb(175, 185, 200);
    public static readonly Color ZgCol = Color.FromArgb(240, 210, 70);
    // Cultura original do Windows do usuário (capturada antes de forçar a cultura invariante).
    public static string CulturaWindows = "";

    /// <summary>
    /// Multiplies by price and by 100. Example: value 2.5 at price 400 gives 100,000, shown by Fmt
    /// as "+100.0K".
    /// </summary>
    public static double DisplayDollars(double value, double price) => value * price * 100d;
    /// <summary>
    /// Returns an empty string when |v| &lt; 1, so tiny values show nothing rather than "+0".
    /// Example: 1,234,567 gives "+1.2M"; -950 gives "-950"; 0.4 gives "".
    /// </summary>
    public static string Fmt(double v)
    {
        double a = Math.Abs(v);
        string sign = v >= 0 ? "+" : "-";
        if (a < 1) return "";
        if (a >= 1e12) return sign + (a / 1e12).ToString("0.0") + "T";
        if (a >= 1e9) return sign + (a / 1e9).ToString("0.0") + "B";
        if (a >= 1e6) return sign + (a / 1e6).ToString("0.0") + "M";
        if (a >= 1e3) return sign + (a / 1e3).ToString("0.0") + "K";
        return sign + a.ToString("0");
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // Captura a cultura REAL do Windows do usuário ANTES de forçar a das threads.
        try { CulturaWindows = CultureInfo.CurrentUICulture.Name; } catch { }

        // o overlay roda sempre com cultura INVARIANTE, para que números e decimais
        // sejam formatados e interpretados sempre com ponto.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
        // log limpo a CADA inicialização: a sessão ANTERIOR fica em "overlay-native.log.old"
        // para diagnóstico, e o arquivo começa do zero.
        try { if (File.Exists(LogPath)) File.Copy(LogPath, LogPath + ".old", overwrite: true); } catch { }
        try { File.Delete(LogPath); } catch { }
        // single-instance: impede DUAS janelas do overlay rodando ao mesmo tempo.
        // Mutex nomeado (1 por sessão do Windows): a segunda instância apenas avisa e sai.
        bool novaInstancia;
        // The mutex is held in a static field for the whole run; if it were a local, it could be
        // collected and released, letting a second instance start.
        travaInstancia = new Mutex(true, @"GammaOrderBookOverlay_SingleInstance_v1", out novaInstancia);
        if (!novaInstancia)
        {
            // Logged before the message box so the log records the refusal even if the box is
            // never dismissed.
            Log("ja existe uma instancia rodando; esta foi encerrada");
            MessageBox.Show("GammaOrderBook Overlay is already running.\r\n\r\nClose the other window (Exit) before opening it again.",
                ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Rastro do PID (só DIAGNÓSTICO); o arquivo é apagado quando o processo termina.
        string pidFile = Path.Combine(BaseDir, "GammaOrderBookOverlay.pid");
        try
        {
            File.WriteAllText(pidFile, Process.GetCurrentProcess().Id.ToString(), Utf8NoBom);
            // The pid file is deleted only on normal process exit; after a crash or kill it stays
            // on disk.
            AppDomain.CurrentDomain.ProcessExit += (sp, ep) => { try { File.Delete(pidFile); } catch { } };
        }
        catch (Exception ex) { Log("pid: nao consegui gravar " + pidFile + ": " + ex.Message); }
        Log("--- GammaOrderBook Overlay nativo ---");
        Log("OS=" + Environment.OSVersion + " 64bit=" + Environment.Is64BitProcess
            + " | processando em " + RuntimeInformation.ProcessArchitecture
            + " | SO " + RuntimeInformation.OSArchitecture
            + " | ponteiro " + (IntPtr.Size * 8) + " bits | runtime " + Environment.Version);
        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (s, e) =>
            {
                Log("ThreadException: " + e.Exception);
                // The handler shows the error and returns, so the message loop keeps running after
                // a UI-thread exception.
                MessageBox.Show(e.Exception.Message + "\n\nO erro foi registrado no log e o overlay continua funcionando.", ProductName + " - UI error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                Log("UnhandledException: " + e.ExceptionObject);
                // sem MessageBox aqui: a exceção pode vir de uma thread de background
            };
            // Modo screenshot/diagnóstico: --shot ou --diag (alias).
            bool shot = args.Contains("--shot") || args.Contains("--diag");
            ModoDev = args.Contains("--dev");
            // --force-id=<ID>: força o identificador pela linha de comando (para testes).
            foreach (var a in args)
                if (a.StartsWith("--force-id=", StringComparison.OrdinalIgnoreCase))
                    FeedClient.IdForcado = a.Substring("--force-id=".Length).Trim().ToUpperInvariant();
            if (FeedClient.IdForcado.Length > 0)
                Log("AVISO: identificador FORCADO pela linha de comando: " + FeedClient.IdForcado);
            Log("modo: " + (ModoDev ? "DEV (le o live.json local)" : "PRODUCAO (dados so por HTTP)"));
            Application.Run(new OverlayForm(shot));
            Log("--- encerrado normalmente ---");
        }
        catch (Exception ex)
        {
            // Catches only exceptions that escape startup or Application.Run on this thread;
            // background-thread failures reach the UnhandledException log instead.
            Log("EXCECAO: " + ex);
            MessageBox.Show(ex.Message, "GammaOrderBook Overlay - error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
