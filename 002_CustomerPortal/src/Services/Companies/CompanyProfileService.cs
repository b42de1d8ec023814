using CustomerPortal.Data;
using CustomerPortal.Services.Localization;
using Microsoft.EntityFrameworkCore;
namespace CustomerPortal.Services.Companies;

/// <summary>who is changing a profile, and kept in the change log (and for the customer, in the bank check)</summary>
public sealed record ProfileActor(Guid UserId, string? Name, bool IsCustomer);

/// <summary>the outcome of saving a profile</summary>
public sealed record ProfileSaved(List<string> Changes, bool BankChangePending);

/// <summary>
/// The company profile pages, in one place:
///   "Profile" and "Company data" in the portal, and "Customers -> Edit" in staff,
///   edit the same fields with the same rules, the same change log and the same
///   bank check, instead of three copies of the same form and the same save.
///   Only who may edit which fields, control status and the advisor, stays with the page.
/// </summary>
public class CompanyProfiles(AppDbContext db, CompanyDataService data)
{
    public const int MaxLogoBytes = 1_048_576;

    // ---------------------------------------------------------------- reading

    /// <summary>the record as edited, one that does not exist yet, is an empty one</summary>
    public async Task<CompanyProfile> GetAsync(Guid customerId, CancellationToken ct = default) =>
        await db.CompanyProfiles.AsNoTracking().SingleOrDefaultAsync(p => p.CustomerId == customerId, ct)
        ?? new CompanyProfile { CustomerId = customerId };

    // ------------------------------------------------------------- validation

    /// <summary>checks a submitted name and value pair like before saving, without changing anything</summary>
    public Dictionary<string, string> Validate(CompanyProfileInput input) =>
        data.Validate(input.Values(CompanyFields.ProfileForm.Append(nameof(CompanyProfileInput.SeparateInvoiceAddress))), null, false);

    // ----------------------------------------------------------------- saving

    /// <summary>
    /// Saves the form like before, whatever fields the form contained: legal, contact, invoice
    /// and bank data, the advice details on the customer. Every change is kept in the change log
    /// with the name of who made it; a bank change reaches the customer as a check.
    /// </summary>
    public async Task<ProfileSaved> SaveAsync(Guid customerId, CompanyProfileInput input, ProfileActor actor,
        CancellationToken ct = default)
    {
        // SeparateInvoiceAddress is added to the keys so Values clears the invoice address when
        // the box is unticked; without it an unticked box would keep the old address.
        var values = input.Values(CompanyFields.ProfileForm.Append(nameof(CompanyProfileInput.SeparateInvoiceAddress)));
        // The actor's role goes along as "customer" or "staff", which tells the shared save who
        // made the change.
        var saved = await data.SaveAsync(customerId, values, actor,
            actor.IsCustomer ? "customer" : "staff",
            null, ct);
        return new ProfileSaved(saved.Changes, saved.BankChangePending);
    }

    // -------------------------------------------------------------- the logo

    /// <summary>the logo version of a record, which changes the address on the logo</summary>
    public Task<string?> LogoVersionAsync(Guid customerId, CancellationToken ct = default) =>
        db.CompanyLogos.AsNoTracking().Where(l => l.CustomerId == customerId)
          .Select(l => l.Version)
          .SingleOrDefaultAsync(ct);

    // --------------------------------------------------------- trade name lines

    /// <summary>trade names are kept one per line in the field while the form shows them like a list</summary>
    public static string? JoinLines(string? text) => JoinLines((text ?? "").Split('\n'));

    /// <summary>trade names entered as a list, one name per line, at most 1000 characters</summary>
    public static string? JoinLines(IEnumerable<string> lines)
    {
        // Blank lines are dropped and duplicates removed regardless of case, keeping the first
        // spelling; "Acme\nACME\n\nBeta" becomes "Acme\nBeta".
        var names = lines.Select(Clean).Where(l => l is not null)
            .Select(l => l!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var value = string.Join("\n", names);
        // An all-blank list is stored as null; above 1000 characters the text is cut at 1000 and
        // trailing whitespace trimmed, so the last name may be cut mid-word.
        return value.Length == 0 ? null
            : value.Length <= 1000 ? value : value[..1000].TrimEnd();
    }

    /// <summary>the trade names stored as a list, one per line</summary>
    public static List<string> TradeNameList(string? stored) =>
        string.IsNullOrWhiteSpace(stored) ? [] :
            stored.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>blank lines dropped, characters that cannot show, removed</summary>
    private static string? Clean(string value) =>
        string.IsNullOrWhiteSpace(value) ? null :
            new string(value.Trim().Where(c => !char.IsControl(c)).ToArray());
}
