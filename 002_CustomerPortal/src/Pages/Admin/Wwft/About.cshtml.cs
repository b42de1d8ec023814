/*
 * Razor page model, restricted to the Admin policy, that exposes the configured compliance regime
 * for display.
 */
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Admin.Wwft;

[Authorize(Policy = "Admin")]
public class AboutModel(ComplianceOptions complianceOptions) : PageModel
{
    /// <summary>
    /// Captured once from the injected options when the model is constructed.
    /// </summary>
    public ComplianceRegime Regime { get; } = complianceOptions.Regime;

    public void OnGet()
    {
    }
}
