using CustomerPortal.Data;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.Mailings;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Mailings;

/// <summary>
/// The newsletter opt-outs that may be seen, resubscribing an address.
/// </summary>
public partial class OptOutsModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly MailingAccess _access;
    private readonly MailingOptOuts _optOuts;
    private readonly IStringLocalizer<SharedResource> _loc;

    public OptOutsModel(AppDbContext db, MailingAccess access, MailingOptOuts optOuts, IStringLocalizer<SharedResource> L)
    {
        _db = db;
        _access = access;
        _optOuts = optOuts;
        _loc = L;
    }

    /// <summary>
    /// The addresses shown on this page.
    /// </summary>
    public List<MailingOptOut> Addresses { get; private set; } = new();

    /// <summary>
    /// What is being searched for.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Search { get; set; }

    /// <summary>
    /// The most addresses to show on one page; blank takes the default.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "limit")]
    public int? Limit { get; set; }

    /// <summary>
    /// The part of the list the table shows.
    /// </summary>
    public ListWindow Window { get; private set; } = new(0, 0, ListSearch.PageSize);

    public async Task OnGetAsync(CancellationToken ct)
    {
        var query = await VisibleAsync(ct);

        if (!string.IsNullOrWhiteSpace(Search))
        {
            var like = ListSearch.Pattern(Search);
            // The third argument makes backslash the escape character in the LIKE pattern, and the
            // stored address is folded before it is compared.
            query = query.Where(o => EF.Functions.Like(AppDbContext.Fold(o.Email), like, "\\"));
        }

        var limit = ListSearch.Limit(Limit);
        // The count is taken before Take, so the total covers every match while the page shows at
        // most the limit.
        var total = await query.CountAsync(ct);
        // Ordering by Email after CreatedAt keeps rows that share a timestamp in a steady order.
        var shown = await query.OrderByDescending(o => o.CreatedAt).ThenBy(o => o.Email).Take(limit).ToListAsync(ct);
        Addresses = shown;
        Window = new ListWindow(Addresses.Count, total, limit);
    }

    /// <summary>
    /// Lifts an address's opt-out, so the list is wanted again.
    /// </summary>
    public async Task<IActionResult> OnPostResubscribeAsync(Guid id, CancellationToken ct)
    {
        // The id is looked up only within the visible opt-outs, so an address outside the viewer's
        // scope gives the same NotFound as one that does not exist.
        var optOut = await (await VisibleAsync(ct)).SingleOrDefaultAsync(o => o.Id == id, ct);
        if (optOut == null)
        {
            return NotFound();
        }
        var customer = await CustomerOfAsync(optOut.Email, ct);
        // The message is set only when the lift reports success, but the page always redirects.
        if (await _optOuts.ResubscribeAsync(optOut.Email, "asked staff", customer, ct))
        {
            TempData["Message"] = _loc["{0} receives newsletters again.", optOut.Email].Value;
        }
        return RedirectToPage();
    }

    /// <summary>
    /// The opt-outs this viewer may see; only these back the listing and the lift.
    /// </summary>
    private async Task<IQueryable<MailingOptOut>> VisibleAsync(CancellationToken ct)
    {
        var viewer = await _access.ForAsync(User, ct);
        var all = _db.MailingOptOuts.AsNoTracking();
        if (viewer.SeesAll)
        {
            return all;
        }
        if (viewer.AccountManagerId is not { } staff)
        {
            // A viewer who neither sees everything nor has an account manager id gets an empty
            // query rather than an error, so the listing shows nothing and any resubscribe answers
            // NotFound.
            return all.Where(_ => false);
        }
        // The addresses are loaded into a list first, so the Contains below is sent to the
        // database as a list of values.
        var mine = (await _access.AddressesOfAsync(staff, ct)).ToList();
        return all.Where(o => mine.Contains(o.Email));
    }

    /// <summary>
    /// The customer company a contact address belongs to.
    /// </summary>
    private async Task<Guid?> CustomerOfAsync(string email, CancellationToken ct)
    {
        // Identity stores NormalizedEmail in upper case, so the address is upper-cased to match
        // it. If no user matches, company profiles are compared in lower case, and the result is
        // null when neither matches.
        var normalized = email.ToUpperInvariant();
        var member = await _db.Users.AsNoTracking()
            .Where(u => u.NormalizedEmail == normalized && u.CustomerId != null)
            .Select(u => u.CustomerId)
            .FirstOrDefaultAsync(ct);
        if (member is not null)
        {
            return member;
        }
        var normalizedEmail = email.ToLowerInvariant();
        return await _db.CompanyProfiles.AsNoTracking()
            .Where(p => p.Email != null && p.Email.ToLower() == normalizedEmail)
            .Select(p => (Guid?)p.CustomerId)
            .FirstOrDefaultAsync(ct);
    }
}
