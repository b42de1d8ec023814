using System.Globalization;
using System.Text.Json;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// The jobs that have to run every day: sanctions screening, review checks, due dates,
/// digests and retention.
/// </summary>
public class WwftDaily
{
    /// <summary>
    /// How long the data of a client whose relationship has ended is kept afterwards: 5 years.
    /// </summary>
    public static readonly TimeSpan RetainAfterRelationship = TimeSpan.FromDays(5 * 365 + 2);

    private readonly AppDbContext _db;
    private readonly WwftSettingsStore _settings;
    private readonly SanctionsScreening _sanctions;
    private readonly WwftQuestionnaires _questionnaires;
    private readonly WwftEmails _emails;
    private readonly WwftDossiers _dossiers;
    private readonly WwftReviewTriggers _triggers;
    private readonly NotificationSettings _notifications;
    private readonly AuditLog _audit;
    private readonly TimeProvider _clock;
    private readonly Microsoft.Extensions.Logging.ILogger<WwftDaily> _logger;

    public WwftDaily(AppDbContext db, WwftSettingsStore settings, SanctionsScreening sanctions,
        WwftQuestionnaires questionnaires, WwftEmails emails, WwftDossiers dossiers,
        WwftReviewTriggers triggers, NotificationSettings notifications, AuditLog audit,
        TimeProvider clock, Microsoft.Extensions.Logging.ILogger<WwftDaily> logger)
    {
        _db = db;
        _settings = settings;
        _sanctions = sanctions;
        _questionnaires = questionnaires;
        _emails = emails;
        _dossiers = dossiers;
        _triggers = triggers;
        _notifications = notifications;
        _audit = audit;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Runs once a day. The day is remembered in the settings, not in memory, so a restart
    /// does not run the daily work again.
    /// </summary>
    public async Task<bool> RunIfDueAsync(CancellationToken ct = default)
    {
        // The day string is built with the invariant culture so it compares equal to the stored
        // value whatever the server culture is.
        var today = WwftService.Today(_clock).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (await _settings.GetValueAsync("Wwft:DailyRunOn", ct) == today) return false;

        // The day is saved before the work runs, so a run that throws partway is not repeated the
        // same day; whatever it skipped waits until tomorrow.
        await _settings.SetAsync("Wwft:DailyRunOn", today, ct: ct);
        await _db.SaveChangesAsync(ct);
        await RunAsync(ct);
        return true;
    }

    /// <summary>Runs the daily work.</summary>
    public async Task RunAsync(CancellationToken ct = default)
    {
        // Refresh the list first, so today's clients are matched against today's list. A
        // failed refresh must not stop the rest of the day's work.
        try
        {
            // Screening runs only when the refresh reports a change; null is passed to
            // ScreenAsync, unlike a call for one client.
            if (await _sanctions.UpdateListAsync(ct))
                await _sanctions.ScreenAsync(null, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "WWFT sanctions screening failed.");
        }

        // Like the sanctions step, a failure here is logged and the later steps still run, while
        // cancellation still stops the whole run.
        try { await _triggers.MarkNeededAsync(ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Checking the WWFT files for changes failed.");
        }

        // Due marking and retention have no catch of their own, so an exception there ends the run
        // and the dossier retry below is skipped.
        await MarkDueAsync(ct);
        await RetentionAsync(ct);

        // Anything that could not be put away earlier, put away now.
        try { await _dossiers.RetryFailedAsync(ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Retrying the WWFT dossier uploads failed.");
        }
    }

    /// <summary>Writes the due dates and the "overdue" marks. Returns how many changed.</summary>
    public async Task<int> MarkDueAsync(CancellationToken ct = default)
    {
        var settings = await _settings.GetAsync(ct);
        var today = WwftService.Today(_clock);
        // The check period in weeks becomes days, e.g. ClientCheckWeeks = 6 gives today + 42 days.
        var dueThreshold = today.AddDays(7 * settings.ClientCheckWeeks);
        var now = _clock.GetUtcNow();
        // The loaded window is at least 30 days ahead: with 2 check weeks (14 days) it still
        // reaches today + 30, with 6 weeks it reaches today + 42.
        var until = dueThreshold > today.AddDays(30) ? dueThreshold : today.AddDays(30);

        var active = await _db.WwftFiles.Include(f => f.Customer)
            .Where(f => f.CompletedAt != null && f.NextReviewDate != null
                     && f.NextReviewDate <= until && f.Customer.Status == CustomerStatus.Active)
            .ToListAsync(ct);

        var changed = 0;
        foreach (var f in active)
        {
            var status = WwftStatuses.Of(f, today);
            // Each mark is set only once: a file already marked overdue or due is not audited
            // again on later days.
            if (status == WwftStatus.Overdue && f.MarkedOverdueAt == null)
            {
                f.MarkedOverdueAt = now;
                // A file that goes straight to overdue without a due mark still gets MarkedDueAt,
                // so it is not later treated as only due.
                f.MarkedDueAt ??= now;
                _audit.Add("wwft.review_overdue", f.CustomerId, nameof(WwftFile), f.CustomerId.ToString(),
                    new { f.NextReviewDate });
                changed++;
            }
            else if (status == WwftStatus.ReviewDue && f.MarkedDueAt == null)
            {
                f.MarkedDueAt = now;
                _audit.Add("wwft.review_due", f.CustomerId, nameof(WwftFile), f.CustomerId.ToString(),
                    new { f.NextReviewDate });
                changed++;
            }

            // Clients whose review date falls within the check period are asked for the
            // review questionnaire.
            if (settings.InviteCustomerWhenDue && f.NextReviewDate is { } due && due <= dueThreshold)
                await AskClientAsync(f, ct);
        }

        // One save covers the marks of all files and whatever AskClientAsync changed in this
        // context.
        await _db.SaveChangesAsync(ct);

        await SendDigestsAsync(today, ct);
        return changed;
    }

    /// <summary>
    /// Opens a review questionnaire when none has been opened since the last completed review;
    /// otherwise reminds the client once, after the reminder period.
    /// </summary>
    private async Task AskClientAsync(WwftFile f, CancellationToken ct)
    {
        var open = await _db.WwftQuestionnaires
            .Where(q => q.CustomerId == f.CustomerId && q.ForReview && q.Status != WwftQuestionnaireStatus.Cancelled)
            .OrderByDescending(q => q.CreatedAt).FirstOrDefaultAsync(ct);

        // A questionnaire created before the last completion belongs to an earlier review, so a
        // new one is opened instead of reminding.
        if (open == null || open.CreatedAt < f.CompletedAt)
        {
            await _questionnaires.OpenAsync(f.Customer, createdBy: "system", ct: ct, forReview: true, reviewDue: f.NextReviewDate);
            return;
        }

        // The reminder is sent only for a questionnaire still in the invited state and only once,
        // since RemindedAt is set afterwards; without an invite time the creation time is used.
        if (open.Status == WwftQuestionnaireStatus.Open && open.RemindedAt == null
            && _clock.GetUtcNow() - (open.InvitedAt ?? open.CreatedAt) >= WwftReviewPlanning.ReminderAfter)
            await _questionnaires.RemindAsync(open, f.Customer, f.NextReviewDate, ct);
    }

    /// <summary>
    /// One digest per account manager, at most once a week. The day it was sent is saved
    /// per account manager.
    /// </summary>
    public async Task<int> SendDigestsAsync(DateOnly today, CancellationToken ct = default)
    {
        // Digest emails can be switched off in the notification settings.
        if (!await _notifications.WwftDigestEmailsAsync(ct)) return 0;

        // Files are listed when due within 3 months or when a review has been flagged as needed,
        // whatever its date.
        var horizon = today.AddMonths(3);
        var rows = await _db.WwftFiles.AsNoTracking()
            .Where(f => f.CompletedAt != null && f.NextReviewDate != null
                     && (f.NextReviewDate <= horizon || f.ReviewNeededAt != null))
            .Where(f => f.Customer.Status == CustomerStatus.Active)
            .Select(f => new
            {
                f.Customer.AccountManagerId,
                f.Customer.DisplayName,
                Due = f.NextReviewDate!.Value,
                f.ReviewNeededJson,
            }).ToListAsync(ct);

        var sent = 0;
        foreach (var group in rows.GroupBy(f => f.AccountManagerId))
        {
            var key = "Wwft:DigestSentOn:" + group.Key;
            var sentOn = await _settings.GetValueAsync(key, ct);
            // A missing or unreadable stored date counts as never sent. Sent on the 1st, the next
            // digest goes on the 8th at the earliest.
            if (DateOnly.TryParseExact(sentOn, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var last) && today < last.AddDays(7)) continue;

            var manager = await _db.AccountManagers.AsNoTracking().Include(m => m.User)
                .SingleOrDefaultAsync(m => m.Id == group.Key, ct);
            // Managers that are missing or inactive are skipped without storing a date, so they
            // are tried again on the next run.
            if (manager is not { IsActive: true }) continue;

            await _emails.QueueDigestAsync(manager, manager.User?.Language, today,
                group.Select(f => new WwftEmails.DigestLine(f.DisplayName, f.Due,
                    WwftReviewTriggers.Parse(f.ReviewNeededJson))).ToList(), ct);
            await _settings.SetAsync(key, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ct: ct);
            sent++;
        }
        await _db.SaveChangesAsync(ct);
        return sent;
    }

    /// <summary>
    /// Sets the retention date on the reviews of clients that no longer exist, and removes the
    /// reviews whose retention date has passed, together with their stored copies and the
    /// identity verifications and iDIN transactions of clients that no longer exist.
    /// </summary>
    public async Task RetentionAsync(CancellationToken ct = default)
    {
        var now = _clock.GetUtcNow();

        // A review counts as ended once no customer row with its CustomerId exists;
        // RelationshipEndedAt being null keeps the start of retention from moving on later runs.
        var done = await _db.WwftReviews.Where(r => r.RelationshipEndedAt == null
            && !_db.Customers.Any(c => c.Id == r.CustomerId)).ToListAsync(ct);
        foreach (var r in done)
        {
            r.RelationshipEndedAt = now;
            // The 5 years include two extra days for leap days, so 1827 days in all.
            r.RetainUntil = now.Add(RetainAfterRelationship);
        }
        if (done.Count > 0)
            _audit.Add("wwft.reviews_retention_set", null, null, null,
                new { count = done.Count, clients = done.Select(r => r.CustomerName).Distinct().ToList() }, null, "system");

        // Reviews that got their date just above end now + 5 years and are not removed in the same
        // run.
        var gone = await _db.WwftReviews.Where(r => r.RetainUntil != null && r.RetainUntil < now).ToListAsync(ct);
        if (gone.Count > 0)
        {
            var customers = gone.Select(r => r.CustomerId).Distinct().ToList();
            _db.WwftReviews.RemoveRange(gone);

            // The stored copies of the documents go as well.
            await _dossiers.ForgetAsync(gone.Select(r => r.Id).ToList(), ct);

            // Identity data goes only for clients whose customer row is gone; a client that still
            // exists keeps it even when old reviews are purged.
            await _db.WwftIdentityVerifications.Where(v => customers.Contains(v.CustomerId)
                    && !_db.Customers.Any(c => c.Id == v.CustomerId))
                .ExecuteDeleteAsync(ct);
            // These ExecuteDeleteAsync calls go to the database at once, before the
            // SaveChangesAsync that removes the reviews themselves.
            await _db.IdinTransactions.Where(t => customers.Contains(t.CustomerId)
                    && !_db.Customers.Any(c => c.Id == t.CustomerId))
                .ExecuteDeleteAsync(ct);

            _audit.Add("wwft.reviews_purged", null, null, null,
                new { count = gone.Count, clients = gone.Select(r => r.CustomerName).Distinct().ToList() }, null, "system");
        }
        await _db.SaveChangesAsync(ct);
    }
}
