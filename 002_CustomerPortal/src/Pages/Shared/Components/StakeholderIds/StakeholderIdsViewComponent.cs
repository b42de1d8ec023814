using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Shared.Components.StakeholderIds;

/// <summary>
/// The per-row onboarding badge placed in the Natural persons section of the Applications page
/// (<c>Shared/Components/StakeholderIds/Default.cshtml</c>). Invoked as
/// <c>@await Component.InvokeAsync("StakeholderIds", new { customerId })</c>.
///
/// <para>The badge reads the shared <see cref="StakeholderIds"/> summary once per customer and
/// renders the badge plus whichever links make sense for each person's state and the legal form.</para>
/// </summary>
public class StakeholderIdsViewComponent : ViewComponent
{
    private readonly Services.Persons.StakeholderIds _stakeholders;
    private readonly AppDbContext _db;

    /// <summary>The component's resolved dependencies.</summary>
    public StakeholderIdsViewComponent(Services.Persons.StakeholderIds stakeholders, AppDbContext db)
    {
        _stakeholders = stakeholders;
        _db = db;
    }

    /// <summary>Loads the customer's stakeholders + legal form and renders the badge markup.</summary>
    public async Task<IViewComponentResult> InvokeAsync(Guid customerId, bool portal = false)
    {
        // Every query below uses the request's abort token, so a client disconnect cancels pending
        // database work.
        var ct = HttpContext.RequestAborted;
        var summary = await _stakeholders.SummaryAsync(customerId, ct);
        // Returning empty content here also skips the profile, customer and proposal queries.
        if (summary.Total == 0) return Content("");   // nothing to badge until a stakeholder exists

        // If the customer has no company profile, this falls back to default(LegalForm).
        // SingleOrDefaultAsync throws if a customer has more than one profile row.
        var form = await _db.CompanyProfiles.AsNoTracking()
            .Where(p => p.CustomerId == customerId).Select(p => (LegalForm?)p.LegalForm).SingleOrDefaultAsync(ct) ?? default(LegalForm);
        // The Customer.IsZzp tenant flag feeds the client-kind resolution below.
        var zzp = await _db.Customers.AsNoTracking()
            .Where(c => c.Id == customerId).Select(c => c.IsZzp).SingleOrDefaultAsync(ct);
        // One batch fetch of the customer's pending Email proposals for the persons the
        // component can render.
        var ids = summary.Rows.Select(r => r.Person.Id).ToList();
        // Only pending proposals on the Email field count, and only for persons in the summary's
        // rows. Null PersonId values are filtered out before .Value is read, so the projection
        // cannot throw. The id list becomes a SQL IN list, and an empty list yields an empty set.
        // The result is a hash set so the view can test each row's person in constant time.
        var emailProposed = (await _db.PersonProposals.AsNoTracking()
            .Where(p => p.CustomerId == customerId
                     && p.Status == ProposalStatus.Pending
                     && p.Field == nameof(Person.Email)
                     && p.PersonId != null && ids.Contains(p.PersonId.Value))
            .Select(p => p.PersonId!.Value)
            .ToListAsync(ct)).ToHashSet();
        // If the customer row is missing, zzp is false. Kind is always passed explicitly, so the
        // record's ClientKind.Other default is not used here.
        return View(new Model(customerId, summary, form, portal, emailProposed, ClientKinds.Of(form, zzp)));
    }

    /// <summary>
    /// The badge's per-state Bootstrap class.
    /// </summary>
    /// <param name="state">The stakeholder's onboarding state (already computed by the caller).</param>
    /// <returns>The Bootstrap <c>text-bg-*</c> class for that state.</returns>
    public static string BadgeClass(StakeholderState state) => state switch
    {
        StakeholderState.Approved => "text-bg-success",
        StakeholderState.IdReceived => "text-bg-warning",
        StakeholderState.SignedIn => "text-bg-primary",
        StakeholderState.Invited => "text-bg-info",
        _ => "text-bg-light border"
    };

    /// <summary>
    /// The badge's per-state label text.
    /// </summary>
    /// <param name="state">The stakeholder's onboarding state.</param>
    /// <returns>The visible badge label.</returns>
    public static string StateName(StakeholderState state) => state switch
    {
        StakeholderState.Approved => "Approved",
        StakeholderState.IdReceived => "ID received",
        StakeholderState.SignedIn => "Signed in",
        StakeholderState.Invited => "Invited",
        _ => "Not invited yet"
    };

    /// <summary>Everything the badge markup needs, pre-computed.</summary>
    /// <param name="CustomerId">The parent customer.</param>
    /// <param name="Summary">The stakeholder summary (rows + counts).</param>
    /// <param name="Form">The company's legal form.</param>
    /// <param name="Portal">Whether the markup is being rendered inside the customer portal.</param>
    /// <param name="EmailProposed">The row's natural persons that have a pending <c>Email</c>
    /// proposal.</param>
    /// <param name="Kind">The client kind derived from the legal form and the tenant's ZZP flag.</param>
    public sealed record Model(
        Guid CustomerId,
        StakeholderSummary Summary,
        LegalForm Form,
        bool Portal,
        IReadOnlySet<Guid> EmailProposed,
        ClientKind Kind = ClientKind.Other);
}
