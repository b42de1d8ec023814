using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.Mailings;

/// <summary>
/// Lijst met uitgeschreven e-mailadressen. Iemand kan hier weer ingeschreven worden, mits hij of zij daar expliciet om gevraagd heeft.
/// </summary>
[Authorize(Roles = "employee,admin")]
public partial class OptOutsModel : PageModel
{
    private readonly CustomerPortal.Services.Documents.DocumentNumbering _numbering;
    public OptOutsModel(CustomerPortal.Services.Documents.DocumentNumbering numbering) => _numbering = numbering;

    [BindProperty(SupportsGet = true)] public string? Search { get; set; }

    public MailListWindow<MailingOptOut> Window { get; private set; } = null!;

    public async Task OnGetAsync(int page = 1, int? pageSize = null)
    {
        Window = new MailListWindow<MailingOptOut>(
            await MailListWindow<MailingOptOut>.FetchAsync(Query(), _numbering, page, pageSize, includeAll: true));
    }

    /// <summary>“Weer inschrijven” (de persoon heeft er zelf om gevraagd; zo opnieuw meesturen ligt daarna in onze handen).</summary>
    public async Task<IActionResult> OnPostResubscribeAsync(Guid id)
    {
        var opt = await _db.MailingOptOuts.FindAsync(id);
        var viewer = await _access.ForAsync(User);
        // A row that is already removed, for example by a second click, or whose address is not
        // one of the viewer's customers', is skipped without a message.
        if (opt is not null && (viewer.SeesAll || viewer.AccountManagerId is { } staff
                && (await _access.AddressesOfAsync(staff)).Contains(opt.Email)))
        {
            _db.MailingOptOuts.Remove(opt);
            await _db.SaveChangesAsync();
            Flash("opt-out.ended", opt.Email);
        }

        // Post-redirect-get, so refreshing the browser does not repeat the post. The search term
        // goes along as a query value.
        return RedirectToPage(new { Search });
    }

    private IQueryable<MailingOptOut> Query()
    {
        // The list is only read, so rows are not tracked.
        var q = _db.MailingOptOuts.AsNoTracking();
        // An empty or whitespace-only search lists every address.
        if (!string.IsNullOrWhiteSpace(Search))
            q = q.Where(o => o.Email.Contains(Search));
        return q;
    }
}
