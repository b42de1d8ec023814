using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Onboarding;

/// <summary>
/// The business logic behind the onboarding flow.
///
/// This is the application layer. It talks to the database through EF Core, and it decides
/// questions such as "holding or single?".
///
/// Nothing on here is remembered between requests: every call re-reads what it needs.
/// </summary>
public partial class OnboardingService
{
    /// <summary>
    /// The holding item kinds already accepted somewhere in this customer's holding group: the
    /// customer's parent company and the companies registered as holding shares in it. The
    /// holding item kinds resolve across the whole group, because shares can be registered in
    /// any of its entities.
    /// </summary>
    public async Task<HashSet<string>> AcceptedHoldingItemsAsync(Guid customerId, CancellationToken ct)
    {
        // This yields at most one id, the customer's parent, and none when the customer has no
        // parent.
        var subsidiaries = await db.Customers.AsNoTracking()
            .Where(c => c.Id == customerId && c.ParentCustomerId != null)
            .Select(c => c.ParentCustomerId!.Value)
            .ToListAsync(ct);

        var heldCompanies = await db.CompanyRelations.AsNoTracking()
            .Where(r => r.CustomerId == customerId && r.Role == CompanyRole.Shareholder)
            .Select(r => r.HolderCustomerId)
            .ToListAsync(ct);

        var holdings = subsidiaries.Concat(heldCompanies).Distinct().ToList();
        // With no related companies there is nothing to look up, so the request query is skipped.
        if (holdings.Count == 0)
        {
            return new HashSet<string>();
        }

        // Materialised as a list so the Contains below can be translated into the SQL query.
        var own = OnboardingRules.HoldingItems.Values.ToList();

        var accepted = await db.DocumentRequests.AsNoTracking()
            .Where(r => holdings.Contains(r.CustomerId)
                && r.Status == DocumentRequestStatus.Accepted
                && r.ItemKey != null
                && own.Contains(r.ItemKey))
            .Select(r => new { r.CustomerId, r.ItemKey })
            .Distinct()
            .ToListAsync(ct);

        // Maps the accepted item keys back to their kind keys. A kind counts as accepted if any
        // company in the group has it accepted, whichever company that was.
        return OnboardingRules.HoldingItems
            .Where(i => accepted.Any(a => a.ItemKey == i.Value))
            .Select(i => i.Key)
            .ToHashSet();
    }

    /// <summary>
    /// Whether the company is a holding structure:
    ///   true  - at least one registered shareholder is a company
    ///   false - the shareholders are natural persons only, or the company is independent
    ///   null  - unknown, unless an approved answer to the holding question says otherwise
    /// </summary>
    public async Task<KnownStructure> KnownStructureAsync(Guid customerId, CancellationToken ct)
    {
        // SingleAsync throws if the customer does not exist.
        var customer = await db.Customers.AsNoTracking()
            .Where(c => c.Id == customerId)
            .Select(c => new { c.DisplayName, c.StructureKind })
            .SingleAsync(ct);

        var board = await BoardKnownAsync(customerId, ct);

        var holders = board.Where(m => m.Role == CompanyRole.Shareholder).ToList();

        // The distinct legal entities on the holders. A holding structure is: at least one
        // holder is a company.
        var companyHolders = holders.Where(m => m.IsCompany).Select(m => m.Name).Distinct().ToList();

        var naturalHolders = holders.Where(m => !m.IsCompany).Select(m => m.Name).Distinct().ToList();

        // A single company holder makes this true even when natural persons also hold shares. Only
        // with no holders at all does the Independent kind give false; otherwise the board leaves
        // it unknown.
        bool? hasHolding =
            companyHolders.Count > 0 ? true :
            naturalHolders.Count > 0 || customer.StructureKind == StructureKind.Independent ? false :
            null;

        // When the board cannot tell, the latest approved answer to the holding question decides.
        if (hasHolding is null)
        {
            // Null PersonId and NewPersonKey mark the answer as being about the company rather
            // than a person. When several answers are approved, the most recently reviewed one
            // wins.
            var answer = await db.PersonProposals.AsNoTracking()
                .Where(p => p.CustomerId == customerId
                    && p.PersonId == null
                    && p.NewPersonKey == null
                    && p.Field == "Company.HasHolding"
                    && p.Status == ProposalStatus.Approved)
                .OrderByDescending(p => p.ReviewedAt)
                .Select(p => p.NewValue)
                .FirstOrDefaultAsync(ct);

            // No approved answer, or any value other than exactly "Yes" or "No", leaves the
            // structure unknown.
            hasHolding = answer switch
            {
                "Yes" => true,
                "No" => false,
                _ => null,
            };
        }

        return new KnownStructure(customer.DisplayName, hasHolding, companyHolders, naturalHolders);
    }
}
