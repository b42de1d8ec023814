/*
 * Helpers for importing people and companies from a company extract: they compare names, check
 * that an extract belongs to the chosen customer, create or reuse linked companies, and update
 * stored persons. Name comparison is built on NameKey, which reduces text to lower-case,
 * accent-free letters. SameName and Differs use it to decide whether an entry is a known person
 * and whether it brings other data. SurnameParts and SimilarName give a looser match for proposing
 * candidates. The instance methods load records through the database context, change them, add an
 * audit entry and save at once.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Reads the people from an uploaded extract of a company and compares them with the ones
/// already registered in the portal.
/// </summary>
public partial class KvkExtractImport
{
    /// <summary>The prices: online extract, certified copy, paper copy.</summary>
    public const decimal PriceOnline = 2.95m, PriceCertified = 9.60m, PricePaper = 19.20m;

    /// <summary>
    /// Lookups use the default ordinal, case-sensitive comparer, so ".PDF" is not a member unless
    /// the caller lowers it first.
    /// </summary>
    public static readonly IReadOnlySet<string> Extensions = new HashSet<string> { ".pdf", ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".gif" };

    /// <summary>
    /// Entries are compared with NameKey output, which keeps only lower-case letters, so "t" also
    /// covers "'t" once its apostrophe is dropped.
    /// </summary>
    private static readonly HashSet<string> Prefixes = new() { "van", "von", "der", "den", "de", "het", "t", "ten", "ter", "te", "in", "op", "onder", "uit", "aan", "bij", "voor", "la", "le", "du", "di", "da", "des", "del", "dos", "el", "al", "vd", "v" };

    /// <summary>The entry described like a title: its title and authority, at most 100 characters.</summary>
    public static string? TitleFor(KvkExtractEntry e)
    {
        // Trimming before Distinct drops the authority when it repeats the title, so "Director"
        // and " Director " give just "Director".
        var parts = new[] { e.Title, e.AuthorityText }.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()).Distinct().ToList();
        // A joined text over 100 characters keeps its first 99, loses trailing spaces and gains an
        // ellipsis, so the result never exceeds 100.
        return parts.Count == 0 ? null : string.Join("; ", parts) is { Length: > 100 } joined ? joined[..99].TrimEnd() + "…" : string.Join("; ", parts);
    }

    /// <summary>Lower-case, accent-free reduction of a name so that people are recognised again.</summary>
    public static string NameKey(string? s)
    {
        var sb = new System.Text.StringBuilder();
        // FormD splits an accented letter into its base letter and a combining mark, and only the
        // letter is kept; digits, spaces, hyphens and apostrophes are dropped, so "Émile-D'Arc"
        // becomes "emiledarc".
        foreach (var c in (s ?? "").Normalize(System.Text.NormalizationForm.FormD))
            if (char.IsLetter(c) && System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    /// <summary>
    /// Strict identity test: surnames must be equal after NameKey, then first names or initials
    /// must agree.
    /// </summary>
    private static bool SameName(Known p, KvkExtractEntry e)
    {
        // Prefix and surname are joined before reduction, so a prefix stored apart ("van" +
        // "Dijk") equals a surname written as "Van Dijk".
        if (NameKey(p.NamePrefix + p.LastName) != NameKey(e.NamePrefix + e.LastName))
            return false;
        var first = NameKey(e.FirstName);
        var known = NameKey(p.FirstName);
        // When either first name reduces to nothing, only the first letters of the initials or
        // names are compared.
        if (known.Length == 0 || first.Length == 0)
        {
            // Only initials: compare the first letters.
            var a = (p.Initials ?? p.FirstName).FirstOrDefault(char.IsLetter);
            var b = (e.Initials ?? e.FirstName ?? "").FirstOrDefault(char.IsLetter);
            // A side with no letter at all counts as a match rather than a mismatch.
            return a == 0 || b == 0 || char.ToUpperInvariant(a) == char.ToUpperInvariant(b);
        }
        if (known == first)
            return true;
        // Any of the extract's given names may match the known first name or call name, compared
        // as whole words, otherwise "Jan" would also match "Jannes".
        var namesOfBirth = e.Name.Contains(',') ? e.Name[(e.Name.IndexOf(',') + 1)..] : e.Name;
        // The call name is only tried when it has letters, so an empty key never matches an empty
        // word.
        var call = NameKey(p.CallName);
        return namesOfBirth.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(w => NameKey(w) == known || (call.Length > 0 && NameKey(w) == call));
    }

    /// <summary>
    /// True when any field the extract supplies differs from the stored one; fields the extract
    /// leaves null are ignored, and the place of birth is compared trimmed and case-insensitively.
    /// </summary>
    private static bool Differs(Known p, KvkExtractEntry e) =>
        (e.FirstName != null && NameKey(e.FirstName) != NameKey(p.FirstName)) ||
        (e.Initials != null && NameKey(e.Initials) != NameKey(p.Initials)) ||
        (e.LastName != null && (NameKey(e.LastName) != NameKey(p.LastName) || NameKey(e.NamePrefix) != NameKey(p.NamePrefix))) ||
        (e.DateOfBirth != null && e.DateOfBirth != p.DateOfBirth) ||
        (e.PlaceOfBirth != null && !string.Equals(e.PlaceOfBirth.Trim(), p.PlaceOfBirth?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The words of a surname with at least two letters, without prefixes such as "van" or "de".</summary>
    public static HashSet<string> SurnameParts(string? prefix, string? lastName) =>
        [.. $"{prefix} {lastName}".Split([' ', '-', '–', '/', '(', ')', ','], StringSplitOptions.RemoveEmptyEntries).Select(NameKey).Where(w => w.Length >= 2 && !Prefixes.Contains(w))];

    /// <summary>
    /// Whether a known person may be the one on the extract: the surnames must share a word, and
    /// the first letters of the first names must agree unless unknown on either side; otherwise a
    /// given name equal to the first name, or of at least three letters and starting with it (or
    /// the other way round), still counts.
    /// </summary>
    public static bool SimilarName(string? firstName, string? initials, string? prefix, string? lastName, KvkExtractEntry e)
    {
        // Example: prefix "van der" and surname "Berg-Smit" give {berg, smit}; a shared word such
        // as "berg" is enough to pass this step.
        var surname = SurnameParts(prefix, lastName);
        // With no separate surname, the part of Name before the comma is used, e.g. "Jansen" from
        // "Jansen, Jan Pieter".
        var theirs = SurnameParts(e.NamePrefix, e.LastName ?? (e.Name.Contains(',') ? e.Name[..e.Name.IndexOf(',')] : null));
        if (!surname.Overlaps(theirs))
            return false;
        var known = NameKey(firstName);
        var source = e.Name.Contains(',') ? e.Name[(e.Name.IndexOf(',') + 1)..] : (e.FirstName ?? "");
        var words = source.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(NameKey).Where(w => w.Length > 0).ToList();
        // Puts the extract's first name in front when it is not among the given names, so its
        // letter becomes the one compared below.
        if (e.FirstName is { } f && NameKey(f) is { Length: > 0 } first && !words.Contains(first))
            words.Insert(0, first);
        // Falls back to the known initials, and on the extract side to its initials when no given
        // names are left.
        var a = (known.Length > 0 ? known : NameKey(initials)).FirstOrDefault();
        var b = words.Count > 0 ? words[0].FirstOrDefault() : NameKey(e.Initials).FirstOrDefault();
        // A missing letter on either side is treated as "unknown" and accepted.
        if (a == 0 || b == 0 || a == b)
            return true;
        // Example: known "Chris" and given name "Christiaan" share at least three letters and one
        // starts with the other, so they match; "Hans" against "Johannes" does not.
        return known.Length > 0 && words.Any(w => w == known || (Math.Min(w.Length, known.Length) >= 3 && (w.StartsWith(known, StringComparison.Ordinal) || known.StartsWith(w, StringComparison.Ordinal))));
    }

    /// <summary>
    /// Returns the messages to show and whether the extract should be treated as belonging to
    /// another company.
    /// </summary>
    private (List<string> Problems, bool Mismatch) CheckCompany(Customer customer, KvkExtract extract)
    {
        var problems = new List<string>();
        var current = customer.Profile?.KvkNumber;
        var named = extract.CompanyName ?? "?";
        // When both KvK numbers are known, the number alone decides and no message is added if
        // they agree.
        if (extract.KvkNumber != null && current != null)
        {
            if (extract.KvkNumber != current)
            {
                problems.Add(((IStringLocalizer)L)["This extract is about {0} (KvK number {1}), but {2} has KvK number {3}. Check that you chose the right extract.", named, extract.KvkNumber, customer.DisplayName, current]);
                return (problems, true);
            }
            return (problems, false);
        }
        // Without both numbers, at least one message is always added, and the names decide the
        // mismatch flag.
        var named2 = extract.CompanyName != null && SimilarNames(extract.CompanyName, customer.DisplayName);
        if (extract.KvkNumber == null)
            problems.Add(((IStringLocalizer)L)["No KvK number was found in the extract. Check that it is about {0}.", customer.DisplayName]);
        else
            problems.Add(((IStringLocalizer)L)["{0} has no KvK number in the portal, so the extract (KvK number {1}) can't be checked against it.", customer.DisplayName, extract.KvkNumber]);
        if (!named2)
            problems.Add(((IStringLocalizer)L)["The extract is about {0}, which is not the name of {1}.", named, customer.DisplayName]);
        return (problems, !named2);
    }

    private static bool SimilarNames(string a, string b)
    {
        // Strips legal-form abbreviations such as B.V., N.V., V.O.F., C.V. and U.A. before
        // NameKey; "Bakker B.V." against "Bakkerij Bakker" gives "bakker" inside "bakkerijbakker",
        // so the names count as similar.
        string Core(string s) => NameKey(System.Text.RegularExpressions.Regex.Replace(s, @"\b(B\.?\s?V\.?|N\.?\s?V\.?|V\.?O\.?F\.?|C\.?V\.?|U\.?A\.?)(?=$|[\s,.])", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        var ca = Core(a);
        var cb = Core(b);
        // An empty core on either side is never similar, so a name made only of a legal form
        // matches nothing.
        return ca.Length > 0 && cb.Length > 0 && (ca == cb || ca.Contains(cb, StringComparison.Ordinal) || cb.Contains(ca, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns the id of the company for an entry, creating it only when no profile already has the
    /// same normalised KvK number.
    /// </summary>
    private async Task<Guid> CreateHoldingAsync(Customer company, KvkExtractEntry e, bool asClient, CancellationToken ct)
    {
        var kvk = DutchNumbers.NormalizeKvk(e.KvkNumber);
        if (kvk != null && await db.CompanyProfiles.AsNoTracking().Where(p => p.KvkNumber == kvk).Select(p => (Guid?)p.CustomerId).FirstOrDefaultAsync(ct) is { } existing)
            return existing;
        var form = FormOfName(e.Name);
        // The new company takes its account manager and language from the company whose extract
        // was read; its display name is cut to 200 characters.
        var request = await companyData.NewAsync(new ProfileActor(Guid.Empty, "", false), "kvk-extract", ct);
        companyData.SetAll(request, new Dictionary<string, string>
        {
            ["DisplayName"] = e.Name.Length <= 200 ? e.Name : e.Name[..200],
            ["AccountManagerId"] = company.AccountManagerId.ToString(),
            ["PreferredLanguage"] = company.PreferredLanguage,
            ["Status"] = (asClient ? CustomerStatus.Active : CustomerStatus.StructureOnly).ToString(),
            ["LegalForm"] = form.ToString(),
            ["KvkNumber"] = kvk,
        }, false);
        var customer = request.Customer;
        await creation.AddAsync(customer, new Dictionary<string, string>
        {
            ["Name"] = customer.DisplayName,
            ["KvK number"] = kvk,
            ["Legal form"] = form.ToString(),
            ["Source"] = "KVK extract of " + company.DisplayName,
            ["Client"] = asClient ? "yes" : "no, structure only",
        }, ct);
        // Saves the customer and its creation record in one call.
        await db.SaveChangesAsync(ct);
        return customer.Id;
    }

    /// <summary>
    /// Overwrites stored name and birth data with every value the extract supplies and returns a
    /// message, or null when nothing changed.
    /// </summary>
    private async Task<string?> ReplaceAsync(Guid customerId, Guid personId, KvkExtractEntry e, CancellationToken ct)
    {
        var person = await db.Persons.SingleAsync(p => p.Id == personId, ct);
        // Snapshot before the changes, compared with the one taken after PersonNames.Apply so a
        // changed display name also counts.
        var before = new { person.DisplayName, person.Initials, person.FirstName, person.NamePrefix, person.LastName, person.DateOfBirth, person.PlaceOfBirth };
        if (e.LastName != null)
        {
            // The prefix is replaced together with the surname, even when the extract has none.
            person.LastName = e.LastName;
            person.NamePrefix = e.NamePrefix;
        }
        if (e.FirstName != null)
            person.FirstName = e.FirstName;
        if (e.Initials != null)
            person.Initials = e.Initials;
        if (e.DateOfBirth != null)
            person.DateOfBirth = e.DateOfBirth;
        if (e.PlaceOfBirth != null)
            person.PlaceOfBirth = e.PlaceOfBirth;
        PersonNames.Apply(person);
        var after = new { person.DisplayName, person.Initials, person.FirstName, person.NamePrefix, person.LastName, person.DateOfBirth, person.PlaceOfBirth };
        // Anonymous types compare member by member, so an import that brings identical values
        // writes nothing and leaves no audit entry.
        if (before.Equals(after))
            return null;
        person.UpdatedAt = clock.GetUtcNow();
        audit.Add("person.replaced_from_kvk", customerId, "Person", person.Id.ToString(), new { person.DisplayName, from = before, to = after });
        await db.SaveChangesAsync(ct);
        return "Updated from the KVK extract: " + before.DisplayName + " -> " + person.DisplayName;
    }

    /// <summary>
    /// Only fills a date or place of birth that is still empty, never overwriting stored values.
    /// </summary>
    private async Task FillMissingAsync(Guid personId, KvkExtractEntry e, CancellationToken ct)
    {
        var person = await db.Persons.SingleAsync(p => p.Id == personId, ct);
        Dictionary<string, object?> set = [];
        if (person.DateOfBirth == null && e.DateOfBirth != null)
        {
            person.DateOfBirth = e.DateOfBirth;
            set["DateOfBirth"] = e.DateOfBirth;
        }
        if (person.PlaceOfBirth == null && e.PlaceOfBirth != null)
        {
            person.PlaceOfBirth = e.PlaceOfBirth;
            set["PlaceOfBirth"] = e.PlaceOfBirth;
        }
        if (set.Count == 0)
            return;
        person.UpdatedAt = clock.GetUtcNow();
        // The audit entry lists just the fields that were set, under the person's
        // ClientCustomerId.
        audit.Add("person.updated", person.ClientCustomerId, "Person", person.Id.ToString(), new { person.DisplayName, set });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Pairs a customer id with the extract read for it.
    /// </summary>
    private sealed record Payload(Guid CustomerId, KvkExtract Extract);

    public sealed record ReadResult(string? Error, ExtractPreview? Preview = null, string? Notice = null);

    /// <summary>
    /// Besides an error or a preview, it can carry the id of a new customer and the id of an
    /// existing one.
    /// </summary>
    public sealed record CreateResult(string? Error, Guid? CustomerId = null, ExtractPreview? Preview = null, string? Notice = null, Guid? ExistingId = null);
}
