using System.Globalization;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// WWFT review-planning: the periodic-review register (Ch.7 WWFT), its due-date
/// recalculation against the current per-risk review intervals, and the start of
/// a periodic review (Ch.10 WWFT).
/// </summary>
public class WwftReviewPlanning(AppDbContext db, WwftService wwft, WwftReviewTriggers triggers,
    WwftQuestionnaires questionnaires, WwftSettingsStore settings, AuditLog audit, TimeProvider clock)
{
    /// <summary>
    /// A file is preparation-overdue once its written preparation has stood longer
    /// than this without a review ever started.
    /// </summary>
    public static readonly TimeSpan ReminderAfter = TimeSpan.FromDays(14);
    /// <summary>What counts as "due soon" on the register, in months.</summary>
    public const int SoonMonths = 3;

    /// <summary>Which band a due date falls into on the register.</summary>
    public static WwftReviewGroup GroupOf(DateOnly due, DateOnly today) => due switch
    {
        var d when d < today => WwftReviewGroup.Overdue,
        var d when d <= today.AddMonths(SoonMonths) => WwftReviewGroup.WithinThreeMonths,
        _ => WwftReviewGroup.Planned
    };

    /// <summary>
    /// The calendar date of a moment in the local time zone. The next-review date is
    /// counted off this calendar day.
    /// </summary>
    public static DateOnly LocalDate(DateTimeOffset at) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(at, TimeZoneInfo.Local).DateTime);

    /// <summary>
    /// The due date a file's preparation gives it, or <c>null</c> while there is no
    /// written preparation to count from. The review interval runs from the day the
    /// assessment closed; when the triggers fired, the file is due 30 days after
    /// them at the longest.
    /// </summary>
    public static DateOnly? Planned(WwftFile f, WwftSettings s)
    {
        if (f.CompletedAt is not { } done) return null;
        // A file without a completed risk level is planned as Standard. The audit entry in
        // RecalculateAsync uses the same default.
        var due = s.NextReviewDate(LocalDate(done), f.CompletedRisk ?? WwftRiskLevel.Standard);
        if (f.ReviewNeededAt is { } fired)
        {
            // The triggers can only bring the date forward, never push it back. If the interval
            // gives a date 24 months after closing but the triggers fired 10 days ago, the file is
            // due 20 days from now.
            var alsoDue = LocalDate(fired).AddDays(30);
            if (alsoDue < due) due = alsoDue;
        }
        return due;
    }

    /// <summary>
    /// Recalculates the due date of every file carrying a completed assessment,
    /// against the settings in force. Raises no mail; each moved date is recorded
    /// in the audit log. Returns how many files moved.
    /// </summary>
    public async Task<int> RecalculateAsync(string byName, CancellationToken ct = default)
    {
        var s = await settings.GetAsync(ct);
        var today = wwft.Today();

        // No completed assessment, no preparation, no date: a file whose
        // questionnaire is still out stays off the register until the preparation
        // exists, so a reply lands in a file that is ready for it.
        var files = await db.WwftFiles.Where(f => f.CompletedAt != null).ToListAsync(ct);
        var changed = 0;
        foreach (var f in files)
            if (Planned(f, s) is { } due && due != f.NextReviewDate)
            {
                // The audit entry is written before the new date is assigned, so "from" still
                // holds the old date, or null when there was none.
                audit.Add("wwft.review_date_recalculated", f.CustomerId, "WwftFile", f.CustomerId.ToString(),
                    new
                    {
                        from = f.NextReviewDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        to = due.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        CompletedRisk = (f.CompletedRisk ?? WwftRiskLevel.Standard).ToString()
                    },
                    by: byName);
                f.NextReviewDate = due;
                // A date moved out of the overdue or reminder window clears that mark.
                if (due >= today) f.MarkedOverdueAt = null;
                if (due > today.AddDays(30)) f.MarkedDueAt = null;
                changed++;
            }
        // All moved dates and cleared marks are saved in one call after the loop.
        await db.SaveChangesAsync(ct);
        return changed;
    }

    /// <summary>
    /// The periodic-review register — every active customer with a planned review
    /// date, earliest first, each with what review triggers were seen, whether a
    /// review has started and the status of the review questionnaire sent since.
    /// </summary>
    public async Task<List<WwftReviewRow>> RowsAsync(WwftViewer viewer, CancellationToken ct = default)
    {
        var files = await wwft.Visible(viewer).Where(c => c.Status == CustomerStatus.Active)
            .Join(db.WwftFiles.Where(f => f.CompletedAt != null && f.NextReviewDate != null),
                c => c.Id, f => f.CustomerId,
                (c, f) => new
                {
                    c.Id, c.DisplayName, Advisor = c.AccountManager.DisplayName, Due = f.NextReviewDate!.Value,
                    f.CompletedRisk, f.RiskOverride, f.ReviewNeededJson, f.ReviewStartedAt, f.CompletedAt
                })
            .ToListAsync(ct);
        // The latest review questionnaire per customer that has not expired; its status
        // is shown only when it was sent after the last completed assessment.
        var ids = files.Select(r => r.Id).ToList();
        // These rows are only read, so they are not tracked.
        var checks = await db.WwftQuestionnaires.AsNoTracking()
            .Where(q => ids.Contains(q.CustomerId) && q.ForReview && q.Status != WwftQuestionnaireStatus.Cancelled)
            .Select(q => new { q.CustomerId, q.CreatedAt, q.Status })
            .ToListAsync(ct);
        // Only the newest questionnaire per customer is kept, by creation time. Expired ones were
        // already left out by the query above.
        var completedChecks = checks
            .GroupBy(q => q.CustomerId)
            .ToDictionary(g => g.Key,
                          g => g.OrderByDescending(q => q.CreatedAt).First());
        // Earliest due date comes first. On the same date, rows are ordered by company name,
        // ignoring case in the current culture.
        return files.Select(r =>
        {
            completedChecks.TryGetValue(r.Id, out var check);
            return new WwftReviewRow(r.Id, r.DisplayName, r.Advisor, r.Due, r.RiskOverride ?? r.CompletedRisk,
                WwftReviewTriggers.Parse(r.ReviewNeededJson), r.ReviewStartedAt,
                check is not null && r.CompletedAt is not null && check.CreatedAt > r.CompletedAt ? check.Status : null);
        })
            .OrderBy(r => r.Due).ThenBy(r => r.Company, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Starts a periodic review from its register row (Ch.10 WWFT). A questionnaire
    /// the customer already submitted is taken over into the file, so the advisor
    /// never records the same answers twice. When the review triggers touch the
    /// ownership, confirmed UBOs and the UBO register check are reopened.
    /// Returns <c>false</c> when the file has no completed assessment, otherwise
    /// <c>true</c>, also when the review had already started.
    /// </summary>
    public async Task<bool> StartAsync(Guid customerId, string byName, CancellationToken ct = default)
    {
        var view = await wwft.LoadAsync(customerId, ct);
        // A file without a completed assessment cannot be reviewed. This is checked on the loaded
        // view before the file itself is fetched.
        if (view?.File?.CompletedAt is null) return false;
        var file = await wwft.FileAsync(customerId, byName, ct);
        // A second start of the same review changes nothing. It writes no audit entry and takes
        // over no questionnaire again, yet still returns true.
        if (file.ReviewStartedAt is not null) return true;

        var reported = WwftReviewTriggers.Parse(file.ReviewNeededJson);
        var detected = await triggers.DetectAsync(view, ct);
        // A trigger that was both reported and detected again is listed only once, matched on key
        // and detail together. The reported copy comes first, so it is the one kept.
        var changes = reported.Concat(detected).DistinctBy(r => (r.Key, r.Detail)).ToList();

        // A questionnaire the customer already submitted is accepted into the file.
        var takenOver = false;
        if (await questionnaires.PendingAsync(customerId, ct) is { Status: WwftQuestionnaireStatus.Submitted } pending)
        {
            await questionnaires.AcceptAsync(pending, byName, ct);
            takenOver = true;
        }

        // The ownership chain is confirmed; when the answers show that chain has
        // moved, the confirmation is no longer about the structure the review
        // describes and is asked for again (Ch.10). The UBO register check follows.
        var reopened = new List<string>();
        // Ownership is reopened only when one of the combined triggers is an ownership key. Other
        // triggers leave the UBO confirmation and the register check alone.
        if (changes.Any(c => WwftReviewTriggers.OwnershipKeys.Contains(c.Key)))
        {
            // Only a confirmation that was actually in place is withdrawn. This keeps "reopened"
            // limited to what this start really changed.
            if (file.UbosConfirmed)
            {
                file.UbosConfirmed = false;
                reopened.Add("UBOs");
            }

            if (file.UboRegisterCheckedOn is not null)
            {
                file.UboRegisterCheckedOn = null;
                reopened.Add("UBO register");
            }
        }

        // The start stamp, the reopened checks and the audit entry are saved together by the
        // single SaveChanges below.
        file.ReviewStartedAt = clock.GetUtcNow();
        file.ReviewStartedByName = byName;
        audit.Add("wwft.review_started", customerId, "WwftFile", customerId.ToString(),
            new
            {
                changes = changes.Select(c => new { c.Key, c.Detail }), takenOver,
                reopened
            }, by: byName);
        await db.SaveChangesAsync(ct);
        return true;
    }
}

