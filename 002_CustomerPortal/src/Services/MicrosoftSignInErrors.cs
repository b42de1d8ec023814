using System.Text.RegularExpressions;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace CustomerPortal.Services;

/// <summary>
/// What a failed sign-in at Microsoft is worth: the error and the AADSTS
/// number out of the failure, and an explanation of each for an
/// administrator. Microsoft's own page for a code is
/// https://login.microsoftonline.com/error?code=900971
///
/// Pure, without the Microsoft handler, which is why it is static.
/// </summary>
public static partial class MicrosoftSignInErrors
{
    /// <summary>What a failed step means and what an administrator has to do
    /// about it.</summary>
    public record Explanation(string Problem, string Fix, bool ShowRedirectUri = false);

    /// <summary>The OAuth error, the AADSTS number and Microsoft's error
    /// description of a failed sign-in, each if there is one.</summary>
    public record Details(string? Error, string? Code, string? Description);

    public const string RedirectProblem =
        "Microsoft doesn't know this portal's sign-in address yet.";
    public const string RedirectFix =
        "The setup script adds that address to the portal's app registration. "
        + "Download the Microsoft 365 setup script again from Settings > Microsoft 365 "
        + "(step 2), run it once, and test again. The address has to be exactly:";
    public const string AppProblem = "Microsoft can't find the portal's app in your organization.";
    public const string AppFix =
        "The tenant ID or client ID under Settings > Microsoft 365 doesn't belong to an app "
        + "registration in your Microsoft 365, or the app was deleted. Check both IDs on "
        + "Settings > Microsoft 365 and run the setup script again, then test again.";
    public const string CertificateProblem = "Microsoft refused the portal's certificate.";
    public const string CertificateFix =
        "The active certificate on Settings > Microsoft 365 is not (or no longer) registered "
        + "on the app. Run the setup script again (it uploads the active certificate), wait a "
        + "few minutes and test again.";
    public const string ConsentProblem = "The permissions for signing in haven't been granted.";
    public const string ConsentFix =
        "The setup script grants openid, profile, email and User.Read for the whole "
        + "organization (admin consent). Run it again as a Global Administrator, then test again.";
    public const string DeclinedProblem = "The permissions were declined at Microsoft.";
    public const string NotInTenantProblem = "This Microsoft account isn't part of your organization.";
    public const string NotInTenantFix =
        "Sign in at Microsoft with your work account of this organization, not a personal "
        + "account or one of another organization. If Microsoft picks the wrong account, "
        + "choose Use another account.";
    public const string GuestProblem = "This is a guest account from another organization.";
    public const string GuestFix =
        "Guests can't sign in to the portal with Microsoft. Use a work account of "
        + "this organization.";
    public const string BlockedProblem = "A Conditional Access policy of your organization blocked this sign-in.";
    public const string BlockedFix =
        "An administrator can see which policy applied in the Microsoft Entra admin center, "
        + "under the sign-in logs of this account.";
    public const string NotAssignedProblem = "Your account isn't assigned to the portal's app.";
    public const string NotAssignedFix =
        "The app requires assignment. In the Microsoft Entra admin center, open Enterprise "
        + "apps, the portal's app, Users and groups, and add the staff who sign in with Microsoft.";
    public const string CancelledProblem = "The sign-in was cancelled at Microsoft.";
    public const string TryAgainFix = "Try again.";
    public const string ExpiredProblem = "The sign-in took too long, or was started in another browser tab.";
    public const string UnknownProblem = "Microsoft reported an error.";
    public const string UnknownFix = "Microsoft's own page explains this error code and what to do about it.";
    public const string WrongAppProblem = "Microsoft answered for another tenant or app than the one on Settings > Microsoft 365.";
    public const string WrongAppFix = "The settings were probably changed during the test. Test again.";

    /// <summary>A failure of the remote sign-in: the error and error
    /// description of Microsoft's answer (OpenIdConnectProtocolException.Data)
    /// if there is one, otherwise the error out of the exception text, and the
    /// AADSTS number out of the description or the exception text.</summary>
    public static Details FromFailure(Exception? failure)
    {
        // Both stay null when no OpenIdConnectProtocolException is in the chain.
        string? error = null;
        string? description = null;

        // Error and error_description of a failed token request are kept in
        // the .Data of an OpenIdConnectProtocolException, not in its message.
        for (var e = failure; e != null; e = e.InnerException)
        {
            if (e is OpenIdConnectProtocolException)
            {
                // ??= keeps the innermost-first? No: the outermost protocol exception wins, since
                // later ones in the chain only fill what is still null.
                error ??= e.Data["error"] as string;
                description ??= e.Data["error_description"] as string;
            }
        }

        // A null failure yields empty text, so the regexes and Contains calls below run without a
        // null check.
        var text = failure?.Message ?? "";
        if (error is null && OAuthErrorInMessage().Match(text) is { Success: true } message)
            error = message.Groups[1].Value;

        // Correlation and state problems: only the well-known phrases count.
        if (error is null
            && (text.Contains("Correlation failed", StringComparison.OrdinalIgnoreCase)
                || text.Contains("Unable to unprotect", StringComparison.OrdinalIgnoreCase)))
            error = "expired";

        // The description is searched first, because the exception text may carry a different or
        // no AADSTS number.
        var code = Code(description) ?? Code(text);

        // The error passes through SafeError, so an error that is not a short lower-case token
        // comes back as null rather than reaching a URL.
        return new Details(SafeError(error), code, description is null ? null : Shorten(description));
    }

    /// <summary>The AADSTS number that Microsoft gives for every error of an
    /// interactive sign-in.</summary>
    [GeneratedRegex(@"AADSTS(\d{4,9})")]
    private static partial Regex AadstsCode();

    public static string? Code(string? text) =>
        text is null || AadstsCode().Match(text) is not { Success: true } match
            ? null
            : match.Groups[1].Value;

    /// <summary>"error: 'invalid_client'" as it appears in the exception
    /// message.</summary>
    [GeneratedRegex(@"error: '([a-z_]{1,64})'")]
    private static partial Regex OAuthErrorInMessage();

    /// <summary>What is allowed into URLs as an error parameter.</summary>
    [GeneratedRegex("^[a-z_]{1,64}$")]
    private static partial Regex OAuthError();

    /// <summary>
    /// Four to nine digits, the same range the AADSTS pattern captures, so every extracted code
    /// passes.
    /// </summary>
    [GeneratedRegex(@"^\d{4,9}$")]
    private static partial Regex DigitsOnly();

    /// <summary>Only short, lower-case tokens - "invalid_client",
    /// "interaction_required" - no arbitrary query parameter.</summary>
    public static string? SafeError(string? error) =>
        error is not null && OAuthError().IsMatch(error) ? error : null;

    public static string? SafeCode(string? code) =>
        code is not null && DigitsOnly().IsMatch(code) ? code : null;

    /// <summary>
    /// The code is appended unescaped; callers are expected to have passed it through SafeCode.
    /// </summary>
    public static string LookupUrl(string code) =>
        "https://login.microsoftonline.com/error?code=" + code;

    /// <summary>
    /// The code decides first: any code without a case of its own gives the unknown explanation,
    /// even when the error is known. Only when there is no code does the error choose.
    /// </summary>
    public static Explanation Explain(string? error, string? code) => (code, error) switch
    {
        ("50011" or "900971", _) => new(RedirectProblem, RedirectFix, ShowRedirectUri: true),
        ("700016", _) => new(AppProblem, AppFix),
        ("50012" or "700027" or "7000215" or "7000222", _) => new(CertificateProblem, CertificateFix),
        ("65001", _) => new(ConsentProblem, ConsentFix),
        ("65004", _) => new(DeclinedProblem, ConsentFix),
        ("16000" or "50020" or "50034", _) => new(NotInTenantProblem, NotInTenantFix),
        ("90072", _) => new(GuestProblem, GuestFix),
        ("53003", _) => new(BlockedProblem, BlockedFix),
        ("50105", _) => new(NotAssignedProblem, NotAssignedFix),
        ({ }, _) => new(UnknownProblem, UnknownFix),
        (_, "access_denied") => new(CancelledProblem, TryAgainFix),
        (_, "consent_required") => new(ConsentProblem, ConsentFix),
        (_, "invalid_client" or "unauthorized_client") => new(CertificateProblem, CertificateFix),
        (_, "expired") => new(ExpiredProblem, TryAgainFix),
        (_, "wrong_app") => new(WrongAppProblem, WrongAppFix),
        _ => new(UnknownProblem, TryAgainFix),
    };

    /// <summary>Whether the code has an explanation of its own.</summary>
    public static bool IsKnownCode(string? code) =>
        code is not null && Explain(null, code).Problem != UnknownProblem;

    /// <summary>
    /// Line breaks become spaces so the description stays one line in the log; 500 characters is
    /// the cap, e.g. 800 characters keep the first 500.
    /// </summary>
    private static string Shorten(string text)
    {
        text = text.Replace("\r", " ").Replace("\n", " ").Trim();
        return text.Length > 500 ? text[..500] : text;
    }
}
