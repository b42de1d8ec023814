using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Admin.Groups;

/// <summary>
/// `/Admin/Groups` is retired as a browsable customer grouping page. The group concept
/// now lives beneath the legal entity inside `Admin/Structures`. This compatibility
/// route sends every old bookmark to that same shared discovery surface; a legacy
/// `?move=` from the old spreadsheet handoff opens the referenced customer's complete
/// structure instead of a second chain column.
/// </summary>
public class IndexModel : PageModel
{
    /// <summary>
    /// Preserves an operator's selected move destination without keeping a second
    /// customer-table implementation. A bare `/Admin/Groups/Index` request without
    /// `move` goes to the structures overview, carrying the search term along when
    /// it is not blank.
    /// </summary>
    public IActionResult OnGet(Guid? move, string? search)
    {
        // A missing or unparsable move binds as null, so only a valid Guid reaches the customer
        // structure; anything else falls through to the overview.
        if (move is not Guid customerId)
        {
            // Blank or whitespace-only search becomes null, and RedirectToPage drops null route
            // values, so no empty search parameter is appended.
            return RedirectToPage("/Admin/Structures/Index", new { Q = string.IsNullOrWhiteSpace(search) ? null : search });
        }

        return RedirectToPage("/Admin/Customers/Structure", new { id = customerId });
    }
}
