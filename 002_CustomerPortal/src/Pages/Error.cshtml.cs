/*
 * Serves the error page to anyone, never cached and with no antiforgery check, and exposes the
 * failing request's identifier.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages;

[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[IgnoreAntiforgeryToken]
[AllowAnonymous]
public class ErrorModel : PageModel
{
    public string? RequestId { get; set; }

    public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);

    public void OnGet()
    {
        // Uses the current Activity's id, falling back to ASP.NET Core's trace identifier when no
        // Activity is running.
        RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier;
    }
}
