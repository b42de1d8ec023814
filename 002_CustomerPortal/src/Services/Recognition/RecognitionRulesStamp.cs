using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// What the reading rules are as of now, so a reading made of a picture that has been read before
/// can be returned as-is instead of read again.
/// </summary>
/// <remarks>
/// <para>
/// One value covers every rule at once: the reading version, the number of rules and the latest time
/// any of them was changed or trained.
/// </para>
/// <para>
/// <see cref="ReadingVersion"/> changes the stamp when the reading itself changes with no rule changing.
/// </para>
/// </remarks>
public static class RecognitionRulesStamp
{
    public const int ReadingVersion = 1;

    public static async Task<string> ComputeAsync(AppDbContext db, CancellationToken ct = default)
    {
        var stamps = await db.RecognitionTemplates.AsNoTracking()
            .Select(t => new { t.UpdatedAt, t.TrainedAt })
            .ToListAsync(ct);
        // The newest change across all rules is taken, whether an update or a training. A missing
        // training time counts as 0, and with no rules at all the value is 0.
        long moved = stamps.Count == 0 ? 0 : stamps.Max(t => Math.Max(t.UpdatedAt.UtcTicks, t.TrainedAt == null ? 0 : t.TrainedAt!.Value.UtcTicks));
        // Example: "v1:3:638…". Adding or removing a rule changes the count, editing or training
        // one moves the time, and bumping ReadingVersion changes the first part. Any of these
        // makes older stamps unequal.
        return $"v{ReadingVersion}:{stamps.Count}:{moved}";
    }
}
