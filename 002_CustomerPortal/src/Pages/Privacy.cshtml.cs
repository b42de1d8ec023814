using CustomerPortal.Services.Branding;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages;

/// <summary>
/// Open to all: the name comes from the settings, and the company's own policy, where one is
/// set, takes its place
/// </summary>
[AllowAnonymous]
public class PrivacyModel(BrandingCache branding) : PageModel
{
    public string CompanyName { get; private set; } = "";

    public async Task<IActionResult> OnGetAsync()
    {
        var brand = await branding.GetAsync(HttpContext.RequestAborted);
        // A configured policy address takes over completely; the built-in page is shown only when
        // none is set.
        if (brand.Settings.PrivacyUrl is { } url)
            return Redirect(url);

        CompanyName = brand.DisplayName;
        return Page();
    }
}
