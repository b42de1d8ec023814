/*
 * Shows staff two lists of signing requests. The first holds open requests where the signed-in
 * staff member is still a pending signer. The second holds requests for customers their staff
 * scopes allow, optionally narrowed by the CustomerId and Show query values. Both lists go through
 * Rows, so they share one sort order and row shape.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Signing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Pages.Admin.Signing;

[CompanyScope(nameof(CustomerId))]
public class IndexModel(AppDbContext db, StaffScopes scopes) : PageModel
{
    /// <summary>Set when opened from a customer detail page.</summary>
    [BindProperty(SupportsGet = true)]
    public Guid? CustomerId { get; set; }

    /// <summary>Status filter (open / done / closed / all).</summary>
    [BindProperty(SupportsGet = true)]
    public string? Show { get; set; }

    public string? CustomerName { get; private set; }

    /// <summary>
    /// Flat projection for the view; Signed and Signers are counts, not collections.
    /// </summary>
    public record Row(
        Guid Id, string Title, Guid CustomerId, string CustomerName,
        SigningRequestStatus Status, int Signed, int Signers, string? CreatedBy,
        DateTimeOffset CreatedAt, bool SharePointMissing);

    /// <summary>Awaiting the signed-in staff member.</summary>
    public List<Row> ToSign { get; private set; } = [];

    /// <summary>Signature requests, newest first.</summary>
    public List<Row> Requests { get; private set; } = [];

    public async Task OnGetAsync()
    {
        // Reads the NameIdentifier claim as a Guid; Guid.Parse throws if the claim is missing or
        // is not a GUID.
        var me = Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);

        // Selects only by the current user's pending staff signer entry, so neither the customer
        // scope nor the CustomerId and Show filters apply to this list.
        ToSign = await Rows(db.SigningRequests.Where(r =>
                r.Status == SigningRequestStatus.Open
                && r.Signers.Any(s => s.UserId == me && s.IsStaff
                                      && s.Status == SignerStatus.Pending)))
            .ToListAsync();

        // Kept as an unexecuted query of customer ids, so the Contains below becomes a subquery in
        // the same database call.
        var visible = StaffScopes.Customers(db.Customers,
                await scopes.ForAsync(User, HttpContext.RequestAborted))
            .Select(c => c.Id);

        var all = db.SigningRequests.Where(r => visible.Contains(r.CustomerId));
        // CustomerName stays null when no customer row has this id.
        if (CustomerId is { } customerId)
        {
            all = all.Where(r => r.CustomerId == customerId);
            CustomerName = await db.Customers.Where(c => c.Id == customerId)
                .Select(c => c.DisplayName).SingleOrDefaultAsync();
        }

        // A null or unrecognised Show value leaves the list unfiltered; "open" also includes
        // requests whose seal failed.
        all = Show switch
        {
            "open" => all.Where(r => r.Status == SigningRequestStatus.Open
                                     || r.Status == SigningRequestStatus.SealFailed),
            "done" => all.Where(r => r.Status == SigningRequestStatus.Completed),
            "closed" => all.Where(r => r.Status == SigningRequestStatus.Declined
                                       || r.Status == SigningRequestStatus.Withdrawn),
            _ => all
        };

        // The newest 200 only, because Rows sorts before Take.
        Requests = await Rows(all).Take(200).ToListAsync();
    }

    /// <summary>
    /// For example, a Completed request with a null SharePointItemId sets SharePointMissing to
    /// true, while an Open request with a null id sets it to false.
    /// </summary>
    private static IQueryable<Row> Rows(IQueryable<SigningRequest> requests) =>
        requests.OrderByDescending(r => r.CreatedAt)
            .Select(r => new Row(r.Id, r.Title, r.CustomerId, r.Customer.DisplayName, r.Status,
                r.Signers.Count(s => s.Status == SignerStatus.Signed), r.Signers.Count,
                r.CreatedByName, r.CreatedAt,
                r.Status == SigningRequestStatus.Completed && r.SharePointItemId == null));
}
