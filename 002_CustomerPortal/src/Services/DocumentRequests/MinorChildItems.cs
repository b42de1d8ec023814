using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.DocumentRequests;

/// <summary>
/// Private individual: minor children's savings count for the parents' box 3 (Wet IB 2001 art. 2.15).
/// Both sides of the rule are data: who is a minor on 1 January is the household's date_of_birth;
/// the children counts the integration derives from request keys, never selected on the campaign.
/// </summary>
public static class MinorChildItems
{
    /// <summary>
    /// Followed by the child's id in "N" format (32 hex digits, no hyphens). ChildOf and AddAsync
    /// must use the same format or keys no longer parse back.
    /// </summary>
    public const string KeyPrefix = "assets.bank-child.";

    /// <summary>The household this key asks about, or null for any other key.</summary>
    public static Guid? ChildOf(string key) =>
        key is not null && key.StartsWith(KeyPrefix, StringComparison.Ordinal)
        && Guid.TryParseExact(key[KeyPrefix.Length..], "N", out var id) ? id : (Guid?)null;

    /// <summary>True when an order asks private individuals about someone else's accounts.</summary>
    public static bool Applies(LegalForm form, IEnumerable<string?> keys)
    {
        // Null keys are dropped before matching.
        var all = keys.OfType<string>().ToList();
        // Who the request is about follows from its own keys, not from the selection that produced
        // it. A company's income tax return is taxed as a private individual, so it carries the same
        // accounts; and one company sees all of its partners, who share one return each.
        if (all.Any(IncomeTaxKeys.Contains))
            return true;
        return PrivateReturn.Contains(form) && all.Any(PrivateKeys.Contains);
    }

    /// <summary>
    /// Matched against normalized keys, case-sensitively. Any one of these applies whatever the
    /// legal form.
    /// </summary>
    private static readonly HashSet<string> IncomeTaxKeys = ["assets.bank", "income.annual-statement", "deductions.healthcare"];
    private static readonly HashSet<string> PrivateKeys = ["health.insurance", "home.woz", "home.mortgage-statement", "family.details", "zzp.hours"];
    private static readonly LegalForm[] PrivateReturn =
    [
        LegalForm.PrivateIndividual, LegalForm.SoleProprietorship, LegalForm.GeneralPartnership,
        LegalForm.LimitedPartnership, LegalForm.ProfessionalPartnership, LegalForm.Rederij, LegalForm.EESV
    ];

    /// <summary>
    /// Adds one item per minor child to a request's items. The date of birth decides who is a minor
    /// on 1 January of the tax year, so a child born during the year or already 18 is not asked about.
    /// </summary>
    public static async Task<IReadOnlyList<DocumentRequestItem>> AddAsync(
        AppDbContext db, Customer customer, IReadOnlyList<DocumentRequestItem> items, int taxYear, CancellationToken ct)
    {
        // A customer without a profile yields null and is tested with LegalForm's default value.
        // More than one profile for a customer makes SingleOrDefaultAsync throw.
        var form = await db.CompanyProfiles.AsNoTracking()
            .Where(p => p.CustomerId == customer.Id).Select(p => (LegalForm?)p.LegalForm).SingleOrDefaultAsync(ct);
        // The year bounds keep the 1 January date, and the AddYears applied to it below, within
        // range.
        if (!Applies(form.GetValueOrDefault(), items.Select(i => RequestTemplates.NormalizeKey(i.Key)))
            || taxYear < 1900 || taxYear > 3000)
            return items;

        // A company's return covers one legal person: each of its partners must file one. The
        // adults of every relation in the account therefore list the same children below.
        var parents = await db.Persons.AsNoTracking().Where(p => p.ClientCustomerId == customer.Id).Select(p => p.Id)
            .Concat(db.PersonCompanyRoles.AsNoTracking().Where(r => r.CustomerId == customer.Id).Select(r => r.PersonId))
            .Distinct().ToListAsync(ct);
        if (parents.Count == 0) return items;

        var jan1 = new DateOnly(taxYear, 1, 1);
        var childIds = await db.PersonRelations.AsNoTracking()
            .Where(r => parents.Contains(r.PersonId) && r.Kind == RelationKind.ParentOf)
            .Select(r => r.RelatedPersonId).Distinct().ToListAsync(ct);
        // Minor means born on or before 1 January and not yet 18 on it. For 2024, born 2 January
        // 2006 counts and born 1 January 2006 does not. Oldest child first.
        var minors = (await db.Persons.AsNoTracking().Where(p => childIds.Contains(p.Id) && p.DateOfBirth != null).ToListAsync(ct))
            .Where(c => c.DateOfBirth! <= jan1 && c.DateOfBirth!.Value.AddYears(18) > jan1)
            .OrderBy(c => c.DateOfBirth).ToList();

        // A child living in two of the account's households still gets the item once.
        var existing = items.Select(i => RequestTemplates.NormalizeKey(i.Key)).OfType<string>().ToHashSet();
        // Any other value, null included, gets the Dutch text.
        var en = customer.PreferredLanguage == "en";
        var result = items.ToList();
        foreach (var child in minors)
        {
            var key = KeyPrefix + child.Id.ToString("N");
            // Keys already on the request count too, so running this over its own result adds
            // nothing.
            if (!existing.Add(key)) continue;
            var name = !string.IsNullOrWhiteSpace(child.CallName) ? child.CallName.Trim()
                     : !string.IsNullOrWhiteSpace(child.FirstName) ? child.FirstName.Trim() : child.DisplayName;
            result.Add(en
                ? new DocumentRequestItem($"Annual overview/balance on 1 January {taxYear} of {name}'s bank accounts",
                    "A child under 18 on 1 January: the child's savings count for the parents' box 3 (Wet IB 2001 art. 2.15).", "Assets", key)
                : new DocumentRequestItem($"Jaaroverzicht/saldo per 1 januari {taxYear} van de bankrekeningen van {name}",
                    "Een kind dat op 1 januari jonger is dan 18: het spaargeld van het kind telt mee in box 3 van de ouders (Wet IB 2001 art. 2.15).", "Vermogen", key));
        }
        return result;
    }
}
