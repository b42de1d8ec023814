using CustomerPortal.Data;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Updates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Licensing;

public record UsageCount(int Companies, int Private)
{
    /// <summary>
    /// Total is computed once, when the record is built.
    /// </summary>
    public int Total { get; } = Companies + Private;
}

/// <summary>The monthly usage report. Each day the active clients are counted, and the month keeps its peak
/// and its last day. Once a month a report mail goes to the licensor, with copies to the owners. It holds
/// only the counts, no client details.</summary>
public class UsageReporting(
    AppDbContext db,
    LicenseService licenses,
    AuditLog audit,
    IOptions<UsageReportOptions> options,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L)
{
    /// <summary>The settings key that holds the ID of this installation.</summary>
    public const string InstallationIdKey = "Licensing:InstallationId";

    /// <summary>How long a queued report may wait before it needs attention.</summary>
    public static readonly TimeSpan WaitingTooLong = TimeSpan.FromDays(3);

    /// <summary>
    /// The gate is static, so it covers every instance in this process. Other processes are held
    /// back only by the unique month key, which the catch below handles.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>Where the monthly report goes. Without a setting, it goes to the default address.</summary>
    public string To => options.Value.UsageReportTo?.Trim() is { Length: > 0 } addressed ? addressed : "info@license-office.example";

    /// <summary>How many active clients there are right now, split into companies and private persons.</summary>
    public async Task<UsageCount> CountAsync(CancellationToken ct = default)
    {
        // Clients without a profile fall in the non-private group and count as companies.
        var groups = await db.Customers.AsNoTracking()
            .Where(c => c.Status == CustomerStatus.Active)
            .GroupBy(c => c.Profile != null && c.Profile.LegalForm == LegalForm.PrivateIndividual)
            .Select(g => new { Private = g.Key, Count = g.Count() })
            .ToListAsync(ct);
        // Sum over an empty group gives zero, so a portal without active clients yields 0/0.
        return new UsageCount(
            groups.Where(r => !r.Private).Sum(r => r.Count),
            groups.Where(r => r.Private).Sum(r => r.Count));
    }

    /// <summary>Counts today's number and folds it in: the reporting month collects the highest total of the
    /// month and what the last day of the month ran. Returns that month.</summary>
    public async Task<UsageMonth> RecordAsync(DateOnly day, CancellationToken ct = default)
    {
        var count = await CountAsync(ct);
        var key = MonthKey(day);
        var row = await db.UsageMonths.SingleOrDefaultAsync(m => m.Month == key, ct);
        if (row is null)
        {
            // PeakTotal starts at -1 so that the first count of a month always becomes the peak,
            // even when it is zero, and PeakDate is then always set.
            row = new UsageMonth { Month = key, PeakTotal = -1 };
            db.UsageMonths.Add(row);
        }
        if (count.Total > row.PeakTotal)
        {
            row.PeakTotal = count.Total;
            row.PeakCompanies = count.Companies;
            row.PeakPrivate = count.Private;
            row.PeakDate = day;
        }
        // A new row has the default LastDate, so its first day always counts as the last day.
        // Running again on the same day overwrites that day's figures, and an earlier day never
        // replaces a later one.
        if (day >= row.LastDate)
        {
            row.LastTotal = count.Total;
            row.LastCompanies = count.Companies;
            row.LastPrivate = count.Private;
            row.LastDate = day;
        }
        await db.SaveChangesAsync(ct);
        return row;
    }

    /// <summary>The daily job. It makes sure the installation ID exists and records today once. Then it
    /// refreshes the report statuses and queues last month's report when that is due.</summary>
    public async Task RunAsync(CancellationToken ct = default)
    {
        var today = Today(clock);
        await InstallationIdAsync(ct);
        // Recording is skipped once today is the month's last day, so the count runs at most once
        // a day from this job.
        if (!await db.UsageMonths.AnyAsync(m => m.Month == MonthKey(today) && m.LastDate == today, ct))
        {
            await RecordAsync(today, ct);
        }
        await RefreshStatusAsync(ct);
        await QueueDueReportAsync(today, ct);
    }

    /// <summary>The ID of this installation. It is created and stored once, on first use.</summary>
    public async Task<Guid> InstallationIdAsync(CancellationToken ct = default)
    {
        if (Guid.TryParse(
                await db.Settings.AsNoTracking().Where(s => s.Key == InstallationIdKey).Select(s => s.Value).SingleOrDefaultAsync(ct),
                out var existing)) return existing;
        var id = Guid.NewGuid();
        db.Settings.Add(new Setting { Key = InstallationIdKey, Value = id.ToString(), UpdatedAt = clock.GetUtcNow() });
        audit.Add("usage.installation_id_created", null, "Installation", id.ToString(), actorType: "system");
        try
        {
            // The audit entry is added before saving, so it is dropped together with the ID when
            // another process stored its ID first.
            await db.SaveChangesAsync(ct);
            return id;
        }
        catch (DbUpdateException)
        {
            // Another process stored the ID first; that one is used and ours is dropped.
            db.ChangeTracker.Clear();
            // The tracker is cleared, so the ID that was stored first is read fresh from the
            // database.
            return Guid.Parse(await db.Settings.AsNoTracking().Where(s => s.Key == InstallationIdKey).Select(s => s.Value).SingleAsync(ct));
        }
    }

    /// <summary>Queues the usage report of last month if it is not there yet. The unique key of the month
    /// makes a race fail.</summary>
    public async Task<UsageReport?> QueueDueReportAsync(DateOnly today, CancellationToken ct = default)
    {
        // The gate is always released in the finally block, also when this method returns early or
        // throws.
        await Gate.WaitAsync(ct);
        try
        {
            // This is the first day of last month. A day anywhere in March gives February's key,
            // and a day in January gives December of the year before.
            var month = new DateOnly(today.Year, today.Month, 1).AddMonths(-1);
            var key = MonthKey(month);
            // Once a month has a report in any status, it is never queued again, even after a
            // failed send.
            if (await db.UsageReports.AnyAsync(r => r.Month == key, ct)) return null;
            // Reports are queued only under a valid license. Otherwise nothing is stored, so the
            // next run tries again.
            if (await licenses.GetAsync(ct) is not { Status: LicenseStatus.Valid, License: { } license }) return null;
            var figures = await db.UsageMonths.AsNoTracking().SingleOrDefaultAsync(row => row.Month == key, ct);
            // A month without any recorded day has no figures, so no report is ever queued for it.
            if (figures is null) return null;
            var installation = await InstallationIdAsync(ct);
            var madeOn = clock.GetUtcNow();
            var prices = await PriceFileCheck.LoadAsync(db, ct);
            var status = await StatusFileCheck.LoadAsync(db, ct);
            var (subject, body) = Text(license, installation, CustomerPortal.Services.Updates.UpdateCheck.ProgramVersion(), month, figures, today, prices, new LicenseCheckLine(status.LastGoodCheckUtc));
            var copies = await OwnerAddressesAsync(ct);
            var report = new UsageReport
            {
                Id = Guid.NewGuid(),
                Month = key,
                LicenseId = license.LicenseId,
                InstallationId = installation,
                PeakTotal = figures.PeakTotal,
                PeakCompanies = figures.PeakCompanies,
                PeakPrivate = figures.PeakPrivate,
                LastTotal = figures.LastTotal,
                To = To,
                Copies = Cut(string.Join(", ", copies), 2000),
                Subject = Cut(subject, 300),
                BodyText = body,
                Status = UsageReportStatus.Queued,
                CreatedAt = madeOn
            };
            // One mail per recipient. The report keeps the first one so that its status can be followed.
            foreach (var email in copies.Prepend(To))
            {
                // Every recipient gets the same subject and body, and each mail is tried right
                // away.
                var copy = new EmailOutboxMessage
                {
                    Id = Guid.NewGuid(),
                    Kind = EmailKind.SystemNotice,
                    To = email,
                    Subject = report.Subject,
                    BodyText = body,
                    Language = "nl",
                    Status = EmailStatus.Pending,
                    CreatedAt = madeOn,
                    NextAttemptAt = madeOn
                };
                db.EmailOutbox.Add(copy);
                // Only the first mail is kept. Because To is prepended, this is always the main
                // recipient's mail, and its status is the one the report follows.
                report.EmailOutboxMessageId ??= copy.Id;
            }
            db.UsageReports.Add(report);
            audit.Add("usage.report_queued", null, "UsageReport", key,
                new { report.Month, report.PeakTotal, report.PeakCompanies, report.PeakPrivate, report.LastTotal, report.To, Copies = copies.Count, license.LicenseId, InstallationId = installation }, actorType: "system");
            try
            {
                await db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException)
            {
                // Another process queued this month first; ours is dropped.
                db.ChangeTracker.Clear();
                return null;
            }
            return report;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>The subject and text of the usage report, in Dutch. With <paramref name="prices"/>, the price
    /// line of that month and the payment list follow. With <paramref name="check"/>, the date of the last
    /// successful license check follows.</summary>
    public (string Subject, string BodyText) Text(
        LicenseData license, Guid installation, string version, DateOnly month, UsageMonth figures, DateOnly madeOn,
        PriceFileState? prices = null, LicenseCheckLine? check = null)
    {
        // The scope makes L return the Dutch texts, whatever the caller's culture is.
        using var culture = CultureScope.Use("nl");
        var nl = Languages.DutchCulture;
        // Dates are formatted in the invariant culture so the digits and separators never depend
        // on the machine.
        string Day(DateOnly d) => d.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
        var monthName = month.ToString("MMMM yyyy", nl);
        // Trimming keeps stray spaces out of both the body and the subject.
        var licensedTo = license.LicensedTo.Trim();
        var lines = new List<string>
        {
            L["Usage report of the customer portal"],
            "",
            L["Office: {0}", licensedTo],
            L["License ID: {0}", license.LicenseId],
            L["Installation ID: {0}", installation],
            L["Portal version: {0}", version],
            L["Month: {0}", monthName],
            "",
            L["Highest number of active clients this month (on {0}):", Day(figures.PeakDate)],
            "  " + L["Companies: {0}", figures.PeakCompanies],
            "  " + L["Private persons: {0}", figures.PeakPrivate],
            "  " + L["Total active clients: {0}", figures.PeakTotal],
            "",
            L["Active clients on the last day ({0}): {1} (companies {2}, private persons {3})",
                Day(figures.LastDate), figures.LastTotal, figures.LastCompanies, figures.LastPrivate],
            ""
        };
        // The price line appears only when the price file has a price for that month. The payment
        // list appears only with it.
        if (prices?.ForMonth(month) is { } price)
        {
            // The price line is worked out from the peak total, not from the last day's total.
            lines.Add(PriceText.MonthLine(L, price, figures.PeakTotal));
            if (prices.Text is { } paymentList) lines.Add(paymentList);
            lines.Add("");
        }
        // Without a check argument, the mail has no license check line at all.
        if (check is not null) lines.Add(LastGoodCheckLine(L, check.LastGoodCheckUtc));
        lines.Add(L["Made on: {0}", Day(madeOn)]);
        return (L["Customer portal usage report {0} - {1}", monthName, licensedTo], string.Join("\n", lines));
    }

    /// <summary>A mail line that says when the license check last succeeded, or that it never did. The date
    /// is in local time and does not depend on the culture.</summary>
    public static string LastGoodCheckLine(IStringLocalizer L, DateTimeOffset? lastGoodCheck) =>
        L["Last successful license check: {0}", lastGoodCheck is { } at
            ? TimeZoneInfo.ConvertTime(at, TimeZoneInfo.Local).ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : L["never"].Value];

    /// <summary>Brings the status of the unsent reports up to date from their outbox mail. It also notes the
    /// mail's sent time and last error.</summary>
    public async Task RefreshStatusAsync(CancellationToken ct = default)
    {
        // Reports without an outbox mail are never refreshed.
        var reports = await db.UsageReports
            .Where(r => r.Status != UsageReportStatus.Sent && r.EmailOutboxMessageId != null)
            .ToListAsync(ct);
        foreach (var report in reports)
        {
            var mail = await db.EmailOutbox.AsNoTracking().Where(m => m.Id == report.EmailOutboxMessageId)
                .Select(m => new { m.Status, m.SentAt, m.LastError })
                .SingleOrDefaultAsync(ct);
            // A report whose mail row is gone keeps its last known status.
            if (mail is null) continue;
            var status = mail.Status switch
            {
                EmailStatus.Sent => UsageReportStatus.Sent,
                EmailStatus.Failed => UsageReportStatus.Failed,
                EmailStatus.Cancelled => UsageReportStatus.Cancelled,
                _ => UsageReportStatus.Queued
            };
            // Nothing changes when both the status and the error are the same, so the report is
            // not touched.
            if (status == report.Status && mail.LastError == report.LastError) continue;
            // Only a change into a final status is audited. A report that goes back to Queued is
            // updated without an audit entry.
            if (status != report.Status && status != UsageReportStatus.Queued)
                audit.Add(status == UsageReportStatus.Sent ? "usage.report_sent" : "usage.report_not_sent", null,
                    "UsageReport", report.Month, new { report.Month, Status = status.ToString(), mail.LastError },
                    actorType: "system");
            report.Status = status;
            report.SentAt = mail.SentAt;
            // The stored error is cut to 1000 characters. A mail without an error clears the
            // report's error.
            report.LastError = mail.LastError is null ? null : Cut(mail.LastError, 1000);
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>True when each of the last two reports failed, was cancelled or has been queued too long.</summary>
    public async Task<bool> NeedsAttentionAsync(CancellationToken ct = default)
    {
        await RefreshStatusAsync(ct);
        var cutOff = clock.GetUtcNow() - WaitingTooLong;
        var last = await db.UsageReports.AsNoTracking().OrderByDescending(r => r.Month).Take(2)
            .Select(r => new { r.Status, r.CreatedAt })
            .ToListAsync(ct);
        // Exactly two reports are needed. With only one report, this is never true, even when that
        // report failed.
        return last.Count == 2
            && last.All(r => r.Status is UsageReportStatus.Failed or UsageReportStatus.Cancelled
                || (r.Status == UsageReportStatus.Queued && r.CreatedAt < cutOff));
    }

    /// <summary>The overview for the page. It holds this month's figures, the last twelve reports, the
    /// installation and the recipient. The report statuses are refreshed first.</summary>
    public async Task<UsageOverview> OverviewAsync(bool sends, CancellationToken ct = default)
    {
        await RefreshStatusAsync(ct);
        var today = Today(clock);
        var monthKey = MonthKey(today);
        var figures = await db.UsageMonths.AsNoTracking().SingleOrDefaultAsync(m => m.Month == monthKey, ct);
        var prices = await PriceFileCheck.LoadAsync(db, ct);
        var last = await db.UsageReports.AsNoTracking().OrderByDescending(r => r.Month).Take(12).ToListAsync(ct);
        var installation = await InstallationIdAsync(ct);
        // When this month has no figures yet, a live count is made only if there are prices to
        // show with it. Otherwise Clients is 0.
        return new UsageOverview(figures, last, installation, To, sends) { Prices = prices, Clients = figures?.PeakTotal ?? (prices.Prices.Count > 0 ? (await CountAsync(ct)).Total : 0), Today = today };
    }

    /// <summary>The addresses of the active users with the Owner role, without the main recipient. These
    /// users get a copy of the report.</summary>
    private async Task<List<string>> OwnerAddressesAsync(CancellationToken ct)
    {
        var owner = await db.Roles.AsNoTracking().Where(r => r.Name == "Owner").Select(r => r.Id).ToListAsync(ct);
        var addresses = await db.UserRoles
            .Join(db.Users, ur => ur.UserId, u => u.Id, (ur, u) => new { ur.RoleId, u.IsActive, u.Email })
            .Where(u => owner.Contains(u.RoleId) && u.IsActive && u.Email != null)
            .Select(u => u.Email!)
            .ToListAsync(ct);
        // The main recipient is left out, with case ignored, so that it does not get a second
        // mail. Addresses that differ only in case are merged into one.
        return addresses.Select(e => e.Trim()).Where(e => e.Length > 0 && !string.Equals(e, To, StringComparison.OrdinalIgnoreCase))
            .DistinctBy(e => e.ToLowerInvariant()).OrderBy(e => e, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The text is cut to at most max characters, with no marker added.
    /// </summary>
    private static string Cut(string text, int max) => text.Length > max ? text[..max] : text;

    /// <summary>
    /// The date is the local calendar day of the server, not the UTC day.
    /// </summary>
    public static DateOnly Today(TimeProvider clock) => DateOnly.FromDateTime(
        TimeZoneInfo.ConvertTime(clock.GetUtcNow(), TimeZoneInfo.Local).DateTime);

    /// <summary>
    /// The key is "yyyy-MM" in the invariant culture, so its text order is also the month order.
    /// The OrderByDescending calls on Month depend on this.
    /// </summary>
    public static string MonthKey(DateOnly day) => day.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
}
