using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Admin.Customers;

/// <summary>Old click target. A new company starts the wizard rather than this form; everything lands on
/// the wizard's company setup step rather than this page.</summary>
public class NewModel : PageModel
{
    public IActionResult OnGet(string? number, bool manual) => Wizard(number, manual);

    public IActionResult OnPost(string? number, bool manual) => Wizard(number, manual);

    /// <summary>
    /// Empty or blank numbers and a false manual flag become null, so they are left out of the
    /// wizard's query string.
    /// </summary>
    private RedirectToPageResult Wizard(string? number, bool manual) =>
        RedirectToPage("/Admin/NewCompany/Index", new { number = string.IsNullOrWhiteSpace(number) ? null : number,
            manual = manual ? true : (bool?)null });
}
