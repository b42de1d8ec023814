using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Admin.Onboarding;

/// <summary>
/// The onboarding wizard moved to /Admin/NewCompany. This page exists only
/// to redirect any bookmarks or in-flight links cleanly.
/// </summary>
public class IndexModel : PageModel
{
    /// <summary>
    /// The third argument becomes the URL fragment.
    /// </summary>
    public IActionResult OnGet()       => RedirectToPage("/Admin/NewCompany/Index", null, "in-progress");
    /// <summary>
    /// The 308 redirect makes the browser resend the POST and its body to the Existing handler;
    /// customerId also travels as a route value.
    /// </summary>
    public IActionResult OnPostExisting(Guid customerId) => RedirectToPagePreserveMethod("/Admin/NewCompany/Index", "Existing", new { customerId });
    public IActionResult OnPostSettings() => RedirectToPagePreserveMethod("/Admin/NewCompany/Index", "Settings");
    /// <summary>
    /// A plain 302 redirect makes the browser follow with GET, so the posted form data is dropped.
    /// </summary>
    public IActionResult OnPost()      => RedirectToPage("/Admin/NewCompany/Index");
}
