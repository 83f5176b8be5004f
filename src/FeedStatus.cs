/*
 * Holds one authorization reply and turns its raw status string into a FeedKind through
 * Classificar. Frase and Acao map that kind to translation keys for I18n.T. Kind is recomputed on
 * every read, so Frase, Acao and Kind always follow the current Status and Authorized values.
 * FeedResult bundles one fetch: a success flag, the raw JSON bytes, the parsed FeedStatus and an
 * error text.
 */
using System.Text.Json;

namespace GammaOverlayNative;

internal class FeedStatus
{
    public bool Authorized;
    public string Status = "";
    public string Type = "";
    public string Message = "";
    public string PayUrl = "";
    public string Token = "";
    /// <summary>
    /// Dias compares this value with the current Unix time in seconds, so it is an epoch-seconds
    /// timestamp. Zero or negative means no date.
    /// </summary>
    public long Expires;
    public long TokenExpires;
    public int MaxAparelhos;
    public long EmUsoDesde;
    public string AparelhoEmUso = "";
    public bool NeverExpires;

    public FeedKind Kind => Classificar(Status, Authorized);
    /// <summary>
    /// True only when both the reply is authorized and a token string is present.
    /// </summary>
    public bool TemToken => Authorized && Token.Length > 0;
    /// <summary>Dias restantes. -1 quando vital\u00edcia ou sem data.</summary>
    public int Dias
    {
        get
        {
            // -1 is the sentinel for no end date, whether lifetime or unknown.
            if (NeverExpires || Expires <= 0) return -1;
            long agora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long d = (Expires - agora) / 86400;
            // This rounds the remaining days up. 1.5 days left is 129600 s, and 129600/86400 = 1
            // plus the remainder gives 2, while exactly 86400 s gives 1. Past dates are not
            // incremented, and division truncates toward zero, so expiring 1.5 days ago gives -1
            // and under a day ago gives 0.
            if (Expires > agora && (Expires - agora) % 86400 != 0) d++;
            return (int)d;
        }
    }

    /// <summary>Mapeamento de status reais do feed para classificacao interna.</summary>
    public static FeedKind Classificar(string status, bool authorized)
    {
        // Null-safe, trimmed and lowercased, so " Active " and "ACTIVE" both match "active".
        var s = (status ?? "").Trim().ToLowerInvariant();
        if (s.Length == 0) return FeedKind.Desconhecido;
        // When authorized, any non-empty status other than trial_created ends as Ok. The listed
        // names do not change the result.
        if (authorized)
        {
            if (s == "trial_created") return FeedKind.TrialNovo;
            if (s == "trial" || s == "active" || s == "subscription_active" || s == "admin_active"
                || s == "market_active" || s == "lifetime" || s == "never_expires") return FeedKind.Ok;
            if (s == "ok") return FeedKind.Ok;
            return FeedKind.Ok;
        }
        // Unauthorized replies are matched by exact string. Anything unlisted falls through to
        // Desconhecido.
        if (s == "trial_already_used") return FeedKind.TrialUsado;
        if (s == "max_machines_reached") return FeedKind.LimiteAparelhos;
        if (s == "expired" || s == "trial_expired" || s == "subscription_expired" || s == "license_expired")
            return FeedKind.Expirado;
        if (s == "revoked" || s == "blocked" || s == "refunded" || s == "chargeback" || s == "canceled" || s == "cancelled")
            return FeedKind.Revogado;
        if (s == "plan_mt_only" || s == "plan_incompatible" || s == "invalid_platform" || s == "platform_not_allowed")
            return FeedKind.PlanoIncompativel;
        if (s == "missing_email" || s == "invalid_email" || s == "sem machineid/email")
            return FeedKind.EmailAusente;
        if (s == "not_found" || s == "no_license" || s == "license_not_found" || s == "unknown")
            return FeedKind.SemLicenca;
        if (s == "in_use" || s == "session_in_use" || s == "already_running")
            return FeedKind.EmUso;
        if (s == "trial_domain_blocked") return FeedKind.TrialDominioBloqueado;
        if (s == "trial_rate_limited") return FeedKind.TrialLimiteTemporal;
        if (s == "pay_gate") return FeedKind.PayGate;
        if (s == "reactivation") return FeedKind.Reactivation;
        if (s == "hibernated") return FeedKind.Hibernated;
        if (s == "wrong_activation") return FeedKind.WrongActivation;
        // The prefix test catches any status starting with "http ", such as "http 503".
        if (s == "network_error" || s == "timeout" || s.StartsWith("http ") || s == "resposta_invalida")
            return FeedKind.ErroRede;
        return FeedKind.Desconhecido;
    }

    /// <summary>Frase para o usuario conforme o estado.</summary>
    public string Frase
    {
        get
        {
            switch (Kind)
            {
                case FeedKind.Ok: return I18n.T("feed.ok");
                case FeedKind.TrialNovo: return I18n.T("feed.trial_novo");
                case FeedKind.TrialUsado: return I18n.T("feed.trial_usado");
                case FeedKind.LimiteAparelhos: return I18n.T("feed.limite");
                case FeedKind.Expirado: return I18n.T("feed.expirado");
                case FeedKind.Revogado: return I18n.T("feed.revogado");
                case FeedKind.PlanoIncompativel: return I18n.T("feed.plano");
                case FeedKind.EmailAusente: return I18n.T("feed.email");
                case FeedKind.SemLicenca: return I18n.T("feed.semlicenca");
                case FeedKind.EmUso: return I18n.T("feed.emuso");
                case FeedKind.ErroRede: return I18n.T("feed.erro");
                case FeedKind.TrialDominioBloqueado: return I18n.T("feed.dominio");
                case FeedKind.TrialLimiteTemporal: return I18n.T("feed.limite_trial");
                case FeedKind.PayGate: return I18n.T("feed.pagamento");
                case FeedKind.Reactivation: return I18n.T("feed.reativar");
                case FeedKind.Hibernated: return I18n.T("feed.hibernado");
                case FeedKind.WrongActivation: return I18n.T("feed.ativacao_errada");
                default: return I18n.T("feed.desconhecido");
            }
        }
    }

    public string Acao
    {
        get
        {
            // Ok, TrialNovo and EmailAusente are the only kinds that return an empty action text.
            switch (Kind)
            {
                case FeedKind.Ok:
                case FeedKind.TrialNovo:
                case FeedKind.EmailAusente:
                    return "";
                case FeedKind.Desconhecido:
                case FeedKind.TrialUsado:
                case FeedKind.Expirado:
                case FeedKind.SemLicenca:
                case FeedKind.PayGate:
                case FeedKind.Reactivation:
                case FeedKind.Hibernated:
                    return I18n.T("feed.assinar");
                case FeedKind.LimiteAparelhos:
                case FeedKind.Revogado:
                case FeedKind.PlanoIncompativel:
                case FeedKind.WrongActivation:
                    return I18n.T("feed.suporte");
                case FeedKind.EmUso:
                    return I18n.T("feed.retry");
                case FeedKind.TrialDominioBloqueado:
                    return I18n.T("feed.trocar_email");
                // The temporal trial limit shares the support action with the plan and
                // device-limit cases.
                case FeedKind.TrialLimiteTemporal:
                    return I18n.T("feed.suporte");
                case FeedKind.ErroRede:
                // ErroRede and any kind not listed above both fall back to the retry action.
                default:
                    return I18n.T("feed.retry");
            }
        }
    }

    /// <summary>
    /// The log string includes only authorized, status, type and a non-empty message. Token and
    /// PayUrl are left out.
    /// </summary>
    public override string ToString()
        => "authorized=" + Authorized + " status=" + Status
           + " type=" + Type
           + (Message.Length > 0 ? " msg=" + Message : "");
}

internal class FeedResult
{
    public bool Ok;
    public byte[]? Json;
    /// <summary>
    /// Auth starts as an empty FeedStatus, so reading its fields is never a null access even when
    /// no reply was parsed.
    /// </summary>
    public FeedStatus Auth = new();
    public bool EmUso;
    public string Error = "";
}
