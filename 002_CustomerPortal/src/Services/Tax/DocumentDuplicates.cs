using System.Globalization;
using System.Runtime.CompilerServices;
using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Tax;

/// <summary>
/// Which recognized documents stand for the same real document, so each
/// one is counted once.
///
/// People save copies.  The same salary slip or letter turns up at
/// arrival, on receipt, and sometimes a third time — and because each
/// copy is its own upload, each one would count on its own and the
/// file's facts would be counted two or three times.
/// </summary>
public class DocumentDuplicates(AppDbContext db)
{
    /// <summary>Duplicate → the document it repeats, per recognition id.  Matches by content (SHA-256)
    /// or by document identity (employer / bank / issuer + amounts).</summary>
    public async Task<Dictionary<Guid, DuplicateOf>> ForCustomerAsync(
        Guid customerId, CancellationToken ct = default) {

        // Only finished recognitions of this customer take part; all start at priority zero, so
        // the arrival order alone decides which copy is kept.
        var rows = await db.DocumentRecognitions.AsNoTracking()
            .Join(db.Uploads.AsNoTracking(),
                  r => r.UploadId, u => u.Id, (r, u) => new { r, u })
            .Where(x => x.r.CustomerId == customerId
                     && x.r.Status == RecognitionStatus.Done)
            .Select(x => new DuplicateCandidate(
                x.r.Id, x.r.UploadId, x.r.FileName, x.u.CompletedAt,
                x.r.ContentSha256, x.r.DocumentType, x.r.DetectedYear,
                x.r.DetectedPeriod, TaxOverviewService.ReadFacts(x.r.FactsJson),
                Priority: 0))
            .ToListAsync(ct);
        return Find(rows);
    }

    /// <summary>For every document in <paramref name="candidates"/> that repeats an earlier one, which that is.
    ///
    /// A copy is recognized the same way the original was — whatever that
    /// produced.  So a scan that is a different file from the PDF behind
    /// it still matches them: by employer number and amount, by issuer
    /// and amounts, by bank and account.  Those facts are the document's
    /// weight within the year, and re-reading them means the same
    /// document from something else.</summary>
    public static Dictionary<Guid, DuplicateOf> Find(
        IEnumerable<DuplicateCandidate> candidates) {

        // The one kept is the one that comes first: highest priority, then
        // the latest arrival.
        var list = candidates
            .OrderByDescending(c => c.Priority)
            .ThenByDescending(c => c.UploadedAt)
            .ThenByDescending(c => c.RecognitionId)
            .ToList();

        // identity key → documents already seen that carry it.
        var seen  = new Dictionary<string, List<DuplicateCandidate>>(StringComparer.Ordinal);
        var found = new Dictionary<Guid, DuplicateOf>();

        // Each candidate is tested only against those ordered before it, so the kept document is
        // always one seen earlier in the list.
        foreach (var c in list) {
            // The same file can be saved twice.  Then it is the same file
            // whatever its name.  Tested first.
            var sourceFile = string.IsNullOrEmpty(c.Sha256) ? null : $"sha:{c.Sha256}";

            // Keys are tried in this order: the file hash first, then the identity keys in the
            // order they were built.
            var keys = new List<(string Key, string Why)>();
            if (sourceFile != null) keys.Add((sourceFile, "same-file"));

            var doc = IdentityKeys(c).ToList();
            keys.AddRange(doc.Select(k => ($"id:{k}", "same-document")));

            DuplicateCandidate? original = null;
            var how = "";
            foreach (var slot in keys) {
                // A key with no earlier carrier tells nothing; move on to the next key.
                if (!seen.TryGetValue(slot.Key, out var earlier)) continue;

                // A shared key alone is not enough: two annual statements
                // that differ in wages, tax, wage tax number or birth date
                // are two documents.  An identical file always is a copy.
                if (slot.Why == "same-file") original = earlier.FirstOrDefault();
                else original = earlier.FirstOrDefault(o => !Conflict(o, c));
                // The first key that yields an original wins, and its reason is reported.
                if (original != null) { how = slot.Why; break; }
            }

            // A candidate with no original adds nothing to the result but still registers its keys
            // below.
            if (original is not null) {
                // Point at the first copy, not at the copy of a copy.
                var first = found.TryGetValue(original.RecognitionId, out var chain)
                    ? list.First(x => x.RecognitionId == chain.KeptRecognitionId)
                    : original;

                // A later candidate overwrites nothing here: each recognition id is visited once,
                // so it gets one entry.
                found[c.RecognitionId] = new DuplicateOf(
                    first.RecognitionId, first.UploadId, first.FileName, how);
            }

            // Remember it either way, so a third copy still points at the first.
            foreach (var (key, _) in keys) {
                // A duplicate registers its keys as well, so a later copy that matches only the
                // duplicate's keys still finds its way to the kept document.
                if (!seen.TryGetValue(key, out var carriers)) seen[key] = carriers = [];
                carriers.Add(c);
            }
        }

        return found;
    }

    /// <summary>The document's first identity key, or null when it has too few facts to tell
    /// one document from any other.  Bank documents are keyed by account,
    /// annual statements by amounts.</summary>
    public static string? IdentityKey(DuplicateCandidate c)
        => IdentityKeys(c).FirstOrDefault();

    public static List<string> IdentityKeys(DuplicateCandidate c) {
        // Without a detected year a document has no identity key and can match only by identical
        // file.
        if (c.DetectedYear is not { } year) return [];

        var yr = year.ToString(CultureInfo.InvariantCulture);

        // Any type not named here, and any null type, has no identity key.
        switch (c.DocumentType) {
            case "annual-statement": {
                var keys = new List<string>();

                // The wage tax number identifies the employment; the
                // employer's name is a second key for statements that carry
                // none.  Each is paired with the year and each amount.
                var ewt = WageTaxNumber(c.Facts);
                // Wage tax numbers under nine characters are dropped by WageTaxNumber and give no
                // key.
                if (ewt != null) keys.Add($"lhn:{ewt}");

                var emp = EmployerName(c.Facts.GetValueOrDefault("issuer"));
                // Employer names shorter than three characters are too weak to key on and are
                // skipped.
                if (emp is { Length: >= 3 }) keys.Add($"name:{emp}");

                var amounts = new List<string>();
                if (TaxOverviewService.Amount(c.Facts.GetValueOrDefault("fiscal-wage")) is { } w)
                    amounts.Add($"wage:{w.ToString("0.00", CultureInfo.InvariantCulture)}");
                if (TaxOverviewService.Amount(c.Facts.GetValueOrDefault("wage-tax")) is { } t)
                    amounts.Add($"tax:{t.ToString("0.00", CultureInfo.InvariantCulture)}");
                // The result is every pairing of a name key with an amount: one number, one name
                // and both amounts give four keys, such as "annual|lhn:…|2024|wage:41250.00". With
                // no amount, or with neither number nor name, the list is empty.
                return [.. keys.SelectMany(e => amounts, (e, a) => $"annual|{e}|{yr}|{a}")];
            }

            case "bank-statement": {
                // Keyed by bank, every account the statement names, and the
                // period.
                var accounts = Accounts(c.Facts);
                // A statement with no account gives no key. The period takes the year's place when
                // none was detected, and the accounts come sorted, so the same set always gives
                // the same key.
                return accounts.Count == 0 ? [] :
                    [$"bank|{Normal(c.Facts.GetValueOrDefault("issuer"))}|" +
                     $"{string.Join(",", accounts)}|{c.DetectedPeriod ?? yr}"];
            }

            case "financial-annual-overview": {
                var accounts = Accounts(c.Facts);
                return accounts.Count == 0 ? [] :
                    [$"finoverview|{Normal(c.Facts.GetValueOrDefault("issuer"))}|" +
                     $"{string.Join(",", accounts)}|{c.DetectedPeriod ?? yr}"];
            }

            default:
                return [];
        }
    }

    /// <summary>Whether two annual statements that share a key are still two
    /// documents: their wages, tax, wage tax number or birth date differ.
    /// That is income arriving twice, and both are real.  Documents other
    /// than annual statements never conflict.</summary>
    public static bool Conflict(DuplicateCandidate a, DuplicateCandidate b) {
        // Only two annual statements can conflict, and a missing amount, number or birth date on
        // either side is never a conflict.
        if (a.DocumentType != "annual-statement"
         || b.DocumentType != "annual-statement")            return false;

        // One load of wages withheld under one number amounts to one document.
        // Wages and tax are the same in every copy of it however it came in,
        // and together they say what a look at the issuer mostly cannot: that
        // two of them are two employments, which the same number and the same
        // birth date are not.
        if (TaxOverviewService.Amount(a.Facts.GetValueOrDefault("fiscal-wage")) is { } x
         && TaxOverviewService.Amount(b.Facts.GetValueOrDefault("fiscal-wage")) is { } y
         && x != y) return true;

        if (TaxOverviewService.Amount(a.Facts.GetValueOrDefault("wage-tax")) is { } tx
         && TaxOverviewService.Amount(b.Facts.GetValueOrDefault("wage-tax")) is { } ty
         && tx != ty) return true;

        if (WageTaxNumber(a.Facts) is { } na
         && WageTaxNumber(b.Facts) is { } nb && na != nb) return true;

        // Or the same document about two people.
        var da = Normal(a.Facts.GetValueOrDefault("birth-date"));
        var db = Normal(b.Facts.GetValueOrDefault("birth-date"));
        // Birth dates are compared after Normal, so "01-02-1980" and "01.02.1980" are equal.
        return da.Length > 0 && db.Length > 0 && da != db;
    }

    /// <summary>The wage tax number, when there is one.  Nine characters is
    /// the shortest there is; anything shorter is a reading, not a number.</summary>
    public static string? WageTaxNumber(IReadOnlyDictionary<string, string> facts) {
        var n = Normal(facts.GetValueOrDefault("wage-tax-number")).ToUpperInvariant();
        // Spaces and punctuation are removed first, so the nine-character minimum counts letters
        // and digits only.
        return n.Length < 9 ? null : n;
    }

    /// <summary>The employment breaks into statements from the same employer
    /// under two names: the legal one and what a salary slip calls the
    /// sending company, or a long name cut behind a bank code.  Keying on
    /// the full name makes every renaming a second employment, so income is
    /// counted twice.</summary>
    public static string? EmployerName(string? issuer)
        => OtherEmployers.Plain(issuer);

    /// <summary>Every account the document names.  Two documents naming any one of them are about the same
    /// place, whatever their names are.</summary>
    public static List<string> Accounts(IReadOnlyDictionary<string, string> facts) {
        var a = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var (key, value) in facts) {
            // IBANs are stored without spaces, so "NL00 BANK 0123" and "NL00BANK0123" count as one
            // account.
            if (key == "iban") a.Add(value.Replace(" ", ""));
            else if (BankBalanceFacts.Parse(key) is ({ } account, _))
                a.Add(account);
        }
        return [.. a];
    }

    /// <summary>
    /// Lowercases the text and keeps only letters and digits; null, empty or whitespace input gives
    /// "".
    /// </summary>
    private static string Normal(string? s) => string.IsNullOrWhiteSpace(s) ? "" :
        new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}

/// <summary>A document that repeats another one, and what it repeats.</summary>
public record DuplicateOf(Guid KeptRecognitionId, Guid KeptUploadId, string KeptFileName,
                          string Why);
