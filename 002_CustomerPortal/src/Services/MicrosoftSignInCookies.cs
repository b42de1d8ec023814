using Microsoft.AspNetCore.Http;

namespace CustomerPortal.Services;

/// <summary>
/// The Microsoft buttons on the sign-in and register pages in plain cookies:
///
/// - portal.microsoft - the browser signed into this portal with Microsoft.
///   It offers the automatic attempt for <see cref="MicrosoftSignIn.RememberFor"/>.
/// - portal.microsoft.paused - the automatic attempt was not possible;
///   pages must not retry on every load. They still offer the button.
///   Nobody is logged out.
///
/// These cookies only say "this browser may be sent to Microsoft".
///
/// Both are HttpOnly, https only, SameSite=Lax and marked essential.
/// </summary>
public static class MicrosoftSignInCookies
{
    /// <summary>
    /// Without an expiry the cookie lasts only for the browser session; the pause cookie relies on
    /// this, so it ends when the browser closes.
    /// </summary>
    private static CookieOptions Options(DateTimeOffset? expires = null) => new()
    {
        HttpOnly = true,
        Secure = true,
        SameSite = SameSiteMode.Lax,
        IsEssential = true,
        Path = "/",
        Expires = expires,
    };

    public static void Remember(HttpResponse response, DateTimeOffset now)
    {
        response.Cookies.Append(
            "portal.microsoft", "1", Options(now.Add(MicrosoftSignIn.RememberFor)));

        // A successful sign-in lifts the pause again.
        response.Cookies.Delete("portal.microsoft.paused", Options());
    }

    /// <summary>
    /// Deleting with the same path as when appending is what lets the browser match and drop the
    /// cookie.
    /// </summary>
    public static void Forget(HttpResponse response) =>
        response.Cookies.Delete("portal.microsoft", Options());

    /// <summary>The login page was opened with the hope of being signed in;
    /// nothing came of it. Resumes once a sign-in with Microsoft
    /// succeeds.</summary>
    public static void Pause(HttpResponse response) =>
        response.Cookies.Append("portal.microsoft.paused", "1", Options());

    /// <summary>
    /// Only the presence of the cookie counts, never its value.
    /// </summary>
    public static bool IsRemembered(HttpRequest request) =>
        request.Cookies.ContainsKey("portal.microsoft");

    public static bool IsPaused(HttpRequest request) =>
        request.Cookies.ContainsKey("portal.microsoft.paused");
}
