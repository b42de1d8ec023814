/*
 * Widens the response's Content-Security-Policy for one page by adding 'unsafe-inline' to an
 * existing style-src 'self' directive.
 */
namespace CustomerPortal.Services.Mailings;

using Microsoft.AspNetCore.Http;

/// <summary>
/// CSP-Freigabe für die Editorseite: ergänzt eine vorhandene
/// style-src-'self'-Direktive um 'unsafe-inline'.
/// </summary>
public static class MailingEditorPage
{
    public static void AllowInlineStyles(HttpResponse response)
    {
        var csp = response.Headers.ContentSecurityPolicy.ToString();
        // Rewrites only when that directive exists and 'unsafe-inline' appears nowhere in the
        // header, so repeated calls never duplicate it.
        if (csp.Contains("style-src 'self'", StringComparison.Ordinal)
            && !csp.Contains("'unsafe-inline'", StringComparison.Ordinal))
        {
            response.Headers.ContentSecurityPolicy = csp.Replace(
                "style-src 'self'", "style-src 'self' 'unsafe-inline'", StringComparison.Ordinal);
        }
    }
}
