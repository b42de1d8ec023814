using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// Checks whether a person or a company may hold a role in a customer. It applies the legal-form rules, allows a
/// sole proprietorship only one owner, and keeps shares and certificates together at no more than 100 %.
/// A rejection comes back as a localized message; <c>null</c> means the link is allowed.
/// </summary>
public class StructureGuard
{
    private readonly AppDbContext db;
    private readonly TimeProvider clock;
    private readonly IStringLocalizer<SharedResource> L;

    public StructureGuard(AppDbContext db, TimeProvider clock, IStringLocalizer<SharedResource> L)
    {
        this.db = db;
        this.clock = clock;
        this.L = L;
    }

    /// <summary>
    /// Today is taken as the UTC date, so end dates are compared against UTC and not local time.
    /// </summary>
    private DateOnly Today() => DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);

    private async Task<RuleTarget> TargetAsync(Guid customerId, CancellationToken ct)
    {
        return await db.Customers.AsNoTracking()
            .Where(c => c.Id == customerId)
            .Select(c => new RuleTarget(c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown, c.DisplayName,
                c.StructureKind))
            .SingleOrDefaultAsync(ct);
    }

    /// <summary>
    /// Checks a person's role in a customer. With <paramref name="current"/> false only the legal-form rules are
    /// applied.
    /// </summary>
    public async Task<string> CheckPersonRoleAsync(Guid personId, Guid customerId, CompanyRole role,
        decimal? share, LinkBeingReplaced replacing = null!, bool current = true, CancellationToken ct = default)
    {
        // The null default is turned into None so the sums below can read its fields without null
        // checks.
        replacing ??= LinkBeingReplaced.None;
        RuleTarget target = await TargetAsync(customerId, ct);
        // An unknown customer gives no rejection here.
        if (target == null)
        {
            return null;
        }

        RuleVerdict verdict = LegalStructureRules.Check(
            RuleHolder.Person(await db.Persons.AsNoTracking().Where(p => p.Id == personId)
                .Select(p => p.DisplayName).SingleOrDefaultAsync(ct) ?? ""), target, role);
        if (!verdict.Allowed)
        {
            return LegalStructureRules.Say(L, verdict);
        }

        // A link that is not current skips the single-owner and percentage checks, because those
        // compare against links in force today.
        if (!current)
        {
            return null;
        }

        // An eenmanszaak has a single owner: a second current owner is blocked here.
        DateOnly today = Today();
        // The assignment inside the condition runs only for an owner of a sole proprietorship. The
        // name it finds is used in the rejection message.
        string owner = null!;
        if (role == CompanyRole.Owner && target.Form == LegalForm.SoleProprietorship &&
            (owner = await db.PersonCompanyRoles.AsNoTracking()
                .Where(r => r.CustomerId == customerId && r.Role == CompanyRole.Owner && r.PersonId != personId &&
                    (r.EndDate == null || r.EndDate >= today))
                .Select(r => r.Person.DisplayName).FirstOrDefaultAsync(ct)) != null)
        {
            return L["An eenmanszaak has exactly one owner, and that is {0} already. With more owners it is a VOF or a maatschap.", owner].Value;
        }

        return await TotalAsync(customerId, target.Name, role, share, replacing, ct);
    }

    /// <summary>
    /// The same check for a company holding a role in a customer.
    /// </summary>
    /// <summary>The link rules for a company holding certificates of a STAK; null when allowed.</summary>
    public Task<string> CheckCertificateAsync(Guid holderId, Guid stakId, decimal? share, CancellationToken ct = default)
        => CheckCompanyLinkAsync(holderId, stakId, CompanyRole.CertificateHolder, share, ct: ct);

    public async Task<string> CheckCompanyLinkAsync(Guid holderId, Guid customerId, CompanyRole role,
        decimal? share, LinkBeingReplaced replacing = null!, CancellationToken ct = default)
    {
        replacing ??= LinkBeingReplaced.None;
        RuleTarget target = await TargetAsync(customerId, ct);
        RuleTarget holder;
        // The holder is only looked up once the customer is found. A missing customer or holder
        // lets the link through.
        if (target == null || (holder = await TargetAsync(holderId, ct)) == null)
        {
            return null;
        }

        RuleVerdict verdict = LegalStructureRules.Check(new RuleHolder(false, holder.Form, holder.Name), target, role);
        if (!verdict.Allowed)
        {
            return LegalStructureRules.Say(L, verdict);
        }
        return await TotalAsync(customerId, target.Name, role, share, replacing, ct);
    }

    private async Task<string> TotalAsync(Guid customerId, string name, CompanyRole role, decimal? share,
        LinkBeingReplaced replacing, CancellationToken ct)
    {
        // Only shareholder and certificate-holder roles carry a capped percentage, and a link with
        // no share given adds nothing, so both are let through.
        if (share == null || role is not (CompanyRole.Shareholder or CompanyRole.CertificateHolder))
        {
            return null!;
        }

        // Adds the proposed share to the current total without the link being replaced. Example:
        // 60 held elsewhere plus 45 asked gives 105, so the link is rejected.
        decimal total = await SumAsync(customerId, role, replacing, ct) + share.Value;
        // Allows a total up to 100.1 rather than exactly 100, so rounding in stored percentages
        // does not block a link. Example: 33.34 + 33.33 + 33.34 = 100.01 still passes.
        return total <= 100.1m ? null!
            : L[role == CompanyRole.Shareholder
                ? "The shares in {0} would then add up to {1}: together at most 100 %."
                : "The certificates of {0} would then add up to {1}: together at most 100 %.", name,
                CompanyGroups.FormatShare(total)].Value;
    }

    /// <summary>
    /// Adds up the current percentages held in a customer for one role, leaving out the link being replaced.
    /// </summary>
    public async Task<decimal> SumAsync(Guid customerId, CompanyRole role,
        LinkBeingReplaced replacing, CancellationToken ct = default)
    {
        DateOnly today = Today();
        // A link counts while its end date is empty or not yet past, so a role ending today still
        // counts. The replaced link is left out by its id.
        decimal total = (await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.CustomerId == customerId && r.Role == role && r.SharePercent != null &&
                (r.EndDate == null || r.EndDate >= today) && (replacing.PersonRoleId == null || r.Id != replacing.PersonRoleId))
            .Select(r => r.SharePercent!.Value).ToListAsync(ct)).Sum() +
            (await db.CompanyRelations.AsNoTracking()
            .Where(r => r.CustomerId == customerId && r.Role == role && r.SharePercent != null &&
                (r.EndDate == null || r.EndDate >= today) && (replacing.RelationId == null || r.Id != replacing.RelationId))
            .Select(r => r.SharePercent!.Value).ToListAsync(ct)).Sum();

        // The parent company's stake counts towards the shares.
        if (role == CompanyRole.Shareholder && !replacing.Parent &&
            (await db.Customers.AsNoTracking()
                .Where(c => c.Id == customerId && c.ParentCustomerId != null)
                .Select(c => c.ParentSharePercent).SingleOrDefaultAsync(ct)) is { } stake)
        {
            total += stake;
        }

        if (role == CompanyRole.CertificateHolder)
        {
            // Certificate holdings are summed without any end-date filter, so every stored holding
            // with a percentage counts.
            total += (await db.CompanyCertificateHoldings.AsNoTracking()
                .Where(h => h.StakCustomerId == customerId && h.SharePercent != null &&
                    (replacing.CertificateHolderId == null ||
                        h.HolderCustomerId != replacing.CertificateHolderId))
                .Select(h => h.SharePercent!.Value).ToListAsync(ct)).Sum();
        }

        return total;
    }
}
