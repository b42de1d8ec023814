using CustomerPortal.Services.Branding;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages;

/// <summary>
/// Open, so it can be read without signing in
/// </summary>
[AllowAnonymous]
public class SecurityModel(BrandingCache branding) : PageModel
{
    public string CompanyName { get; private set; } = "";

    /// <summary>
    /// Only the display name is used, so this page has no external policy redirect.
    /// </summary>
    public async Task OnGetAsync() => CompanyName = (await branding.GetAsync(HttpContext.RequestAborted)).DisplayName;
}
