namespace CustomerPortal.Services.SecurityAlerts;

/// <summary>
/// The kinds of security notice: key, how it reads in the notice letter and the mails, and
/// the icon used there.
/// </summary>
public static class SecurityAlertKinds
{
    /// <summary>Many failed sign-ins: guessing attempts.</summary>
    public const string FailedSignIns = "failed_signins";

    /// <summary>Someone has become administrator or owner (or the role is taken away again).</summary>
    public const string NewAdmin = "new_admin";

    /// <summary>Two-step sign-in removed from an account.</summary>
    public const string TwoFactorReset = "two_factor_reset";

    /// <summary>Many files downloaded or opened in a short time.</summary>
    public const string ManyDownloads = "many_downloads";

    /// <summary>A company's bank account (IBAN) changed or taken away.</summary>
    public const string IbanChange = "iban_change";

    /// <summary>Someone signed in from an internet address outside the home country.</summary>
    public const string SignInAbroad = "signin_abroad";

    /// <summary>An uploaded file came back with "virus".</summary>
    public const string Virus = "virus";

    /// <summary>The reading of a kind in the letter and the mails.</summary>
    public static string Label(string kind) => kind switch
    {
        FailedSignIns => "Many failed sign-ins",
        NewAdmin => "New administrator or owner",
        TwoFactorReset => "Two-step sign-in reset",
        ManyDownloads => "Many files opened",
        IbanChange => "Bank account change",
        SignInAbroad => "Sign-in from abroad",
        Virus => "Virus in an upload",
        _ => kind,
    };

    /// <summary>The icon of a kind (one emoji).</summary>
    public static string Icon(string kind) => kind switch
    {
        FailedSignIns => "🔑",
        NewAdmin => "👤",
        TwoFactorReset => "📱",
        ManyDownloads => "📂",
        IbanChange => "🏦",
        SignInAbroad => "🌍",
        Virus => "🦠",
        _ => "⚠️",
    };
}
