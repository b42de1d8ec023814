using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.Persons;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// The legal name that may land on an invoice.
/// </summary>
public static class StatutoryNames
{
    /// <summary>Audited for each profile whose legal name is filled by the backfill.</summary>
    public const string BackfillEvent = "company.legal_name_backfilled";

    /// <summary>The settings key that marks the backfill as run.</summary>
    private const string BackfillKey = "Upgrades:LegalNameFromExtracts";

    /// <summary>
    /// The extract's statutory name, else its company name, trimmed and capped.
    /// Null when neither holds any text.
    /// </summary>
    public static string? FromExtract(KvkExtract x) =>
        Limit(x.Company.StatutoryName ?? x.Company.Name);

    /// <summary>
    /// What is written down: trimmed and capped at 200 characters, never empty.
    /// </summary>
    public static string? Limit(string? name)
    {
        // Trimming runs before the empty check, so a name of only spaces becomes null; for example
        // a 230-character name keeps its first 200.
        name = name?.Trim();
        return string.IsNullOrEmpty(name) ? null :
            name.Length <= 200 ? name : name[..200];
    }

    /// <summary>
    /// Runs <see cref="BackfillAsync"/> once, guarded by the Setting row it leaves
    /// behind, so that it runs once and that once is recorded.
    /// <paramref name="clock"/> stamps that row.
    /// </summary>
    public static async Task<int> BackfillOnceAsync(AppDbContext db, AuditLog audit, TimeProvider clock,
        CancellationToken ct = default)
    {
        // A row present under this key skips the whole scan, whatever its value.
        if (await db.Settings.AnyAsync(s => s.Key == BackfillKey, ct)) return 0;
        var filled = await BackfillAsync(db, audit, ct);
        // The row goes in even on zero, or the scan would recur on every boot.
        db.Settings.Add(new Setting { Key = BackfillKey, Value = "1", UpdatedAt = clock.GetUtcNow() });
        await db.SaveChangesAsync(ct);
        return filled;
    }

    /// <summary>
    /// Fills profiles without a legal name from their stored extracts, taking the
    /// newest extract that carries the profile's KvK number and a usable name.
    /// Returns the number of profiles filled.
    /// </summary>
    public static async Task<int> BackfillAsync(AppDbContext db, AuditLog audit,
        CancellationToken ct = default)
    {
        // Tracked on purpose: the names set below are written by the save at the end.
        var profiles = await db.CompanyProfiles
            .Where(p => p.LegalName == null || p.LegalName == "")
            .ToListAsync(ct);
        if (profiles.Count == 0) return 0;
        // Profiles are matched to extracts by customer id, so several extracts per customer are
        // expected and filtered below.
        var ids = profiles.Select(p => p.CustomerId).ToList();

        // Newest first, so the first extract that fits a profile wins.
        var payloads = await db.DocumentRecognitions.AsNoTracking()
            .Where(r => ids.Contains(r.CustomerId) && r.DocumentType == "kvk-extract" && r.Text != null)
            .OrderByDescending(r => r.FinishedAt)
            .Select(r => new { r.CustomerId, r.Text }).ToListAsync(ct);

        var filled = 0;
        foreach (var profile in profiles)
            foreach (var payload in payloads.Where(e => e.CustomerId == profile.CustomerId).Select(e => e.Text!))
            {
                var x = KvkExtractParser.Parse(payload);
                // Filled only under the same KvK the extract carries, so an extract
                // left over from an earlier file cannot name a company this one no
                // longer holds.
                if (DutchNumbers.NormalizeKvk(x.KvkNumber) is not { } kvk || kvk != profile.KvkNumber) continue;
                // An extract whose statutory and company names are both blank is passed over
                // rather than ending the search.
                if (FromExtract(x) is not { } name) continue;
                profile.LegalName = name;
                audit.Add(BackfillEvent, customerId: profile.CustomerId, entityType: "CompanyProfile",
                    entityId: profile.CustomerId.ToString(),
                    data: new { name, source = "stored KVK extract" });
                filled++;
                // Stops at the first fit, so each profile is filled and audited at most once per
                // run.
                break;
            }
        // Saves once for all profiles, so a failure before this line leaves none filled and no
        // audit entries written.
        await db.SaveChangesAsync(ct);
        return filled;
    }
}
