using CustomerPortal.Services.Backup;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Middleware;

/// <summary>While the data is being moved, the service is only a reading access: anything that changes a customer's data is refused with a notice, for the few minutes
/// the backup is being written.</summary>
public static class MoveGate
{
    public const string Message = "The portal is moving; changes are briefly not possible.";

    /// <summary>Sign-in, sign-out and the choice of language stay possible while the move is under way.</summary>
    private static readonly string[] AllowedPaths =
    [
        "/Account/Login",
        "/Account/LoginWith2fa",
        "/Account/Logout",
        "/Account/Language",
        "/Account/MicrosoftSignIn",
        "/signin-microsoft",
    ];

    /// <summary>The Backup page's own POST handlers that stay allowed while a move is under way.</summary>
    private static readonly string[] AllowedBackupHandlers = ["Move", "CancelMove", "Run", "TestRestore"];

    public static async Task RefuseChangesAsync(HttpContext context, Func<Task> next)
    {
        var request = context.Request;
        // Reading methods always pass; a write passes when no move is active or its path is on the
        // allowed lists.
        if (HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method) || HttpMethods.IsOptions(request.Method)
            || !context.RequestServices.GetRequiredService<MaintenanceState>().Active || IsAllowed(request))
        {
            await next();
            return;
        }

        var message = context.RequestServices.GetRequiredService<IStringLocalizer<SharedResource>>()[Message].Value;

        // Anything that would change shows a notice on the page it was sent from - over an API or an ajax call it just says so.
        if (IsBrowserNavigation(request))
        {
            var tempData = context.RequestServices.GetRequiredService<ITempDataDictionaryFactory>().GetTempData(context);
            tempData["Error"] = message;
            tempData.Save();
            // 303 turns the refused POST into a GET of the page, where the TempData notice is
            // shown.
            context.Response.StatusCode = StatusCodes.Status303SeeOther;
            // Falls back to the request's own path when the Referer is missing or names another
            // host, so the redirect never leaves this portal.
            context.Response.Headers.Location = SamePortalReferer(request) ?? (request.PathBase + request.Path).ToString();
            return;
        }

        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        // Keeps the refusal from being cached once the move ends.
        context.Response.Headers.CacheControl = "no-store";
        await context.Response.WriteAsJsonAsync(new { error = message, state = "moving" });
    }

    private static bool IsAllowed(HttpRequest request)
    {
        if (AllowedPaths.Any(p => request.Path.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Admin/Backup: only its listed POST handlers are let through.
        return request.Path.Equals("/Admin/Backup", StringComparison.OrdinalIgnoreCase)
            && AllowedBackupHandlers.Contains(request.Query["handler"].ToString(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Whether the request is a page navigation (an address bar, a link or a form) rather than an API or ajax call.</summary>
    private static bool IsBrowserNavigation(HttpRequest request)
    {
        var mode = request.Headers["Sec-Fetch-Mode"].ToString();
        // Sec-Fetch-Mode decides when the browser sends it; older clients fall back to whether
        // Accept asks for HTML.
        return mode.Length > 0
            ? string.Equals(mode, "navigate", StringComparison.OrdinalIgnoreCase)
            : request.Headers.Accept.ToString().Contains("text/html", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The page of this portal a request came from, taken from its Referer header, when that header points at this same host.</summary>
    private static string? SamePortalReferer(HttpRequest request)
        => Uri.TryCreate(request.Headers.Referer.ToString(), UriKind.Absolute, out var referer)
            && string.Equals(referer.Host, request.Host.Host, StringComparison.OrdinalIgnoreCase)
                ? referer.PathAndQuery
                : null;
}
