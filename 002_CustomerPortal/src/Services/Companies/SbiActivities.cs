using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Companies;

public class SbiActivities(AppDbContext db, AuditLog audit, Notifier notifier, IStringLocalizer<SharedResource> L)
{
    public const string AuditEvent = "customer.sbi_changed";

    /// <summary>The company's industries: the main one first, then by position.</summary>
    public async Task<List<CompanySbiActivity>> GetAsync(Guid customerId, CancellationToken ct = default)
        => await db.CompanySbiActivities.AsNoTracking()
            .Where(a => a.CustomerId == customerId)
            .OrderByDescending(a => a.IsMain).ThenBy(a => a.Position)
            .ToListAsync(ct);

    /// <summary>
    /// Check the list before it is saved: the shape of each code, codes listed twice and the
    /// description length. Returns the row and a message for each problem.
    /// </summary>
    public List<(int Row, string Message)> Validate(IReadOnlyList<SbiEntry> rows)
    {
        var errors = new List<(int, string)>();
        var seen = new HashSet<string>();
        for (var i = 0; i < rows.Count; i++)
        {
            var code = SbiCodes.Normalize(rows[i].Code);
            if (code is null) errors.Add((i, L["An SBI code has 2 to 6 digits, like 6920 or 62010."]));
            else if (!seen.Add(code)) errors.Add((i, L["SBI code {0} is in the list twice.", code]));

            // The length limit is checked even for rows whose code is invalid, so one row can get
            // two messages.
            if (rows[i].Description?.Length > SbiCodes.MaxDescriptionLength)
                errors.Add((i, L["The description can have at most {0} characters.", SbiCodes.MaxDescriptionLength]));
        }
        return errors;
    }

    /// <summary>
    /// Replace the company's industries with this list. Returns what changed (null = nothing).
    /// </summary>
    public async Task<string?> ReplaceAsync(Guid customerId, IEnumerable<SbiEntry> entries, string source, CancellationToken ct = default)
    {
        // The non-null assertion assumes Validate has passed: an invalid code would be stored as
        // null here.
        var wanted = SbiCodes.WithMain(entries.Select(e => e with { Code = SbiCodes.Normalize(e.Code)!, Description = Clean(e.Description) }));
        var current = await db.CompanySbiActivities.Where(a => a.CustomerId == customerId).ToListAsync(ct);

        // The stored rows are sorted the same way as WithMain's output, so equal lists give equal
        // strings and no change is logged.
        var before = SbiCodes.Describe(current.OrderByDescending(a => a.IsMain).ThenBy(a => a.Position)
            .Select(a => new SbiEntry(a.Code, a.Description, a.IsMain)));
        var after = SbiCodes.Describe(wanted);
        // The comparison is on the one-line text, so a change that Describe does not show, such as
        // position alone, is not saved.
        if (before == after) return null;

        // Sync and the audit entry only change tracked state; nothing is written until the caller
        // calls SaveChanges.
        Sync(db, customerId, current, wanted);
        audit.Add(AuditEvent, customerId, nameof(CompanySbiActivity), customerId.ToString(),
            new { Before = before, After = after, Source = source });
        return $"SBI activities: '{before}' -> '{after}'";
    }

    /// <summary>Set the current rows to the wanted ones: keep the id of a code that is still there.</summary>
    public static void Sync(AppDbContext db, Guid customerId, List<CompanySbiActivity> current, IEnumerable<SbiEntry> wanted)
    {
        // Rows still in this copy after the loop are the codes no longer wanted and get deleted; a
        // kept code retains its id.
        var left = current.ToList();
        var position = 0;
        foreach (var e in wanted)
        {
            var existing = left.FirstOrDefault(a => a.Code == e.Code);
            if (existing is null)
            {
                existing = new CompanySbiActivity { Id = Guid.NewGuid(), CustomerId = customerId, Code = e.Code };
                db.CompanySbiActivities.Add(existing);
            }
            else left.Remove(existing);
            existing.Description = e.Description;
            existing.IsMain = e.IsMain;
            // Positions are rewritten from 0 in the wanted order, with the main entry at position
            // 0.
            existing.Position = position++;
        }
        db.CompanySbiActivities.RemoveRange(left);
    }

    public async Task<bool> SaveAsync(Guid customerId, IEnumerable<SbiEntry> entries, CancellationToken ct = default)
    {
        // The audit entry is recorded with source "staff".
        var change = await ReplaceAsync(customerId, entries, "staff", ct);
        if (change is null) return false;

        // SingleAsync throws when the customer does not exist; the pending audit entry and rows
        // are then never saved.
        var customer = await db.Customers.AsNoTracking().SingleAsync(c => c.Id == customerId, ct);
        await notifier.QueueAsync(customer, customer.AccountManagerId, "company details changed", [change], ct);

        // The activities, the audit entry and the queued notification are committed in one
        // SaveChanges call.
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Trimmed and without control characters; null when blank.</summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : new string(value.Trim().Where(c => !char.IsControl(c)).ToArray());
}
