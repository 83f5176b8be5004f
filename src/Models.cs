using System.Text.Json;

namespace GammaOverlayNative;

internal enum FeedKind
{
    Desconhecido, Ok, TrialNovo, TrialUsado, LimiteAparelhos,
    Expirado, Revogado, PlanoIncompativel, EmailAusente, SemLicenca, EmUso, ErroRede,
    TrialDominioBloqueado, TrialLimiteTemporal,
    PayGate, Reactivation, Hibernated, WrongActivation
}

public enum MudancaEscala { Nada, Pan, Zoom }

/// Resultado da leitura da escala de um heatmap colorido. Grade é a via primária;
/// Candle, a de contingência.
public struct Grade
{
    /// <summary>
    /// Peaks are added in scan order, so they are ascending.
    /// </summary>
    public double[] Picos;      // centros Y dos picos de contraste, crescente
    /// <summary>
    /// Rows are all kept; only columns are sampled every second pixel.
    /// </summary>
    public double[] Perfil;     // contraste somado por linha, comprimento = altura (subamostrado x2)
    public double Espacamento;  // mediana dos espaçamentos; 0 se não medido
    /// <summary>
    /// Raw maximum of the faint-contrast profile, kept even when no peaks are found.
    /// </summary>
    public double Contraste;    // pico bruto do perfil em RAM, antes do mínimo de massa
    public bool Valido;
}

/// Perfil vertical do contraste de um feixe de candles, independente de a grade aparecer.
public struct PerfilVertical
{
    public double Massa;
    public double Centroide;
    /// <summary>
    /// Standard deviation, in rows, of strong contrast about the centroid.
    /// </summary>
    public double Desvio;       // dispersão em torno do centro de massa
    public bool Valido;
}

public struct Leitura
{
    public Grade Grade;
    public PerfilVertical Candle;
}
