/*
 * Carries display state for the Microsoft sign-in page: a notice, error details, redirect and
 * continue URLs, an auto-continue flag and an error explanation. Only the model itself can set
 * these.
 */
using CustomerPortal.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Account;

[AllowAnonymous]
public sealed class MicrosoftSignInModel : PageModel
{
    public string? Notice { get; private set; }
    public string? Error { get; private set; }
    public string? ErrorCode { get; private set; }
    public string? OAuthError { get; private set; }
    public string? RedirectUri { get; private set; }
    public string? TestProblem { get; private set; }
    public string? ContinueUrl { get; private set; }
    public bool AutoContinue { get; private set; }
    public MicrosoftSignInErrors.Explanation? Explanation { get; private set; }
    /// <summary>
    /// Defaults to the site root when nothing assigns it.
    /// </summary>
    public string BackUrl { get; private set; } = "/";
}
