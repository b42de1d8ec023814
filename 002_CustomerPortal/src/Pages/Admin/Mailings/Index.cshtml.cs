using System.Globalization;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Mailings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Mailings;

/// <summary>
/// The overview of the mailings the viewer may see, with pausing, resuming, duplicating,
/// deleting and testing per row.
/// </summary>
public class IndexModel : PageModel
{
    private readonly AppDbContext db;
    private readonly MailingAccess access;
    private readonly MailingRunner runner;
    private readonly AuditLog audit;
    private readonly PortalLinks links;
    private readonly TimeProvider clock;
    private readonly IStringLocalizer<SharedResource> L;

    public IndexModel(
        AppDbContext db,
        MailingAccess access,
        MailingRunner runner,
        AuditLog audit,
        PortalLinks links,
        TimeProvider clock,
        IStringLocalizer<SharedResource> L)
    {
        this.db = db;
        this.access = access;
        this.runner = runner;
        this.audit = audit;
        this.links = links;
        this.clock = clock;
        this.L = L;
        // The zone name is worked out once per page instance, from the zone the schedules use.
        ZoneName = MailingSchedule.ZoneName(MailingSchedule.Zone);
    }

    /// <summary>Whether the overview shows the archived mailings instead of the others.</summary>
    [BindProperty(SupportsGet = true)] public bool Archived { get; set; }

    /// <summary>Who is looking, and what the viewer may do.</summary>
    public MailingViewer Viewer { get; private set; } = null!;

    /// <summary>The mailings the viewer sees, and the result of each one's last send.</summary>
    public List<Row> Rows { get; private set; } = [];

    /// <summary>The name of the time zone the schedules run in, shown next to them.</summary>
    public string ZoneName { get; }

    /// <summary>
    /// The birthday mailing, shown to viewers who see all mailings when the archive is not shown.
    /// </summary>
    public Mailing? Birthday { get; private set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        Viewer = await access.ForAsync(User, ct);

        // The birthday mailing is left out of the list below. It is loaded on its own and only for
        // viewers who see everything, and never in the archive view.
        if (Viewer.SeesAll && !Archived)
        {
            Birthday = await db.Mailings.AsNoTracking().SingleOrDefaultAsync(
                m => m.SystemKey == "birthday",
                ct);
        }

        // With Archived set, only archived mailings are listed; without it, every other status is.
        var mailings = await access.Visible(Viewer).AsNoTracking()
            .Where(m => Archived ? m.Status == MailingStatus.Archived : m.Status != MailingStatus.Archived)
            .Where(m => m.SystemKey == null)
            .OrderBy(m => m.Name)
            .ToListAsync(ct);

        // The ids are kept in a list so that Contains can be turned into an IN clause in the
        // query.
        var ids = mailings.Select(m => m.Id).ToList();
        List<MailingRun> runs = await db.MailingRuns.AsNoTracking()
            .Where(r => ids.Contains(r.MailingId))
            .ToListAsync(ct);

        // Only mailings that have at least one run get an entry here. The entry is the run with
        // the latest StartedAt, so a mailing with no runs has no last run.
        Dictionary<Guid, MailingRun> lastRun = runs
            .GroupBy(r => r.MailingId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(r => r.StartedAt).First());
        List<Guid> lastIds = lastRun.Values.Select(r => r.Id).ToList();

        // How many recipients of each last run got an email in the outbox.
        Dictionary<Guid, int> queued = await db.MailingRecipients.AsNoTracking()
            .Where(r => lastIds.Contains(r.RunId) && r.OutboxMessageId != null)
            .GroupBy(r => r.RunId)
            .Select(g => new { RunId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.RunId, g => g.Count, ct);

        // The join is an inner join, so recipients without an outbox message are left out. They
        // show up only as the gap between all recipients and Queued.
        var outcomes = await db.MailingRecipients.AsNoTracking()
            .Where(r => lastIds.Contains(r.RunId))
            .Join(db.EmailOutbox.AsNoTracking(),
                r => r.OutboxMessageId, m => (Guid?)m.Id,
                (r, m) => new { r.RunId, m.Status })
            .GroupBy(j => new { j.RunId, j.Status })
            .Select(g => new { g.Key.RunId, g.Key.Status, Count = g.Count() })
            .ToListAsync(ct);

        // Adds up the counts for the given statuses in one run. A run or status with no rows gives
        // 0, not an error.
        int Count(Guid runId, params EmailStatus[] statuses) =>
            outcomes.Where(c => c.RunId == runId && statuses.Contains(c.Status)).Sum(c => c.Count);

        Rows = mailings.Select(m =>
        {
            LastRun? last = lastRun.TryGetValue(m.Id, out MailingRun? run)
                ? new LastRun(
                    run,
                    queued.GetValueOrDefault(run.Id),
                    Count(run.Id, EmailStatus.Sent),
                    Count(run.Id, EmailStatus.Failed, EmailStatus.Cancelled),
                    Count(run.Id, EmailStatus.Pending))
                : null;
            return new Row(m, last, lastRun.ContainsKey(m.Id));
        }).ToList();
    }

    /// <summary>Pauses a scheduled mailing; it sends nothing until it is resumed.</summary>
    public async Task<IActionResult> OnPostPauseAsync(Guid id, CancellationToken ct)
    {
        Mailing? mailing = await FindAsync(id, ct);
        if (mailing == null) return NotFound();

        if (mailing.Status == MailingStatus.Scheduled)
        {
            mailing.Status = MailingStatus.Paused;
            // Clearing NextRunAt together with the status leaves the mailing with no due date
            // while it is paused.
            mailing.NextRunAt = null;
            mailing.UpdatedAt = clock.GetUtcNow();
            mailing.UpdatedByName = User.Identity?.Name;

            audit.Add("mailing.paused", null, "Mailing", mailing.Id.ToString(),
                new { mailing.Name });
            await db.SaveChangesAsync(ct);
            TempData["Message"] = L["Mailing {0} paused. It sends nothing until you resume it.",
                    mailing.Name].Value;
        }
        return RedirectToPage();
    }

    /// <summary>
    /// Resumes a paused mailing with its next run counted from now. When its last date has
    /// already passed, nothing is resumed and the viewer is told so.
    /// </summary>
    public async Task<IActionResult> OnPostResumeAsync(Guid id, CancellationToken ct)
    {
        Mailing? mailing = await FindAsync(id, ct);
        if (mailing == null) return NotFound();

        if (mailing.Status != MailingStatus.Paused)
        {
            return RedirectToPage();
        }

        DateTimeOffset now = clock.GetUtcNow();
        // The next run is counted from now, not from the stored NextRunAt, so a long pause skips
        // the dates it missed. Null means the schedule has no date left.
        DateTimeOffset? next = MailingSchedule.FirstRun(
            mailing, now, MailingSchedule.Zone, resuming: true);

        if (next == null)
        {
            TempData["Error"] = L["Mailing {0} has nothing left to send: its last date has passed. Edit it to choose new dates.",
                    mailing.Name].Value;
            return RedirectToPage();
        }

        mailing.Status = MailingStatus.Scheduled;
        mailing.NextRunAt = next;
        mailing.UpdatedAt = now;
        mailing.UpdatedByName = User.Identity?.Name;

        audit.Add("mailing.resumed", null, "Mailing", mailing.Id.ToString(),
            new { mailing.Name, next });
        await db.SaveChangesAsync(ct);
        TempData["Message"] = L["Mailing {0} resumed. Next run: {1}.",
                mailing.Name, MailingSchedule.Format(next, MailingSchedule.Zone)].Value;
        return RedirectToPage();
    }

    /// <summary>
    /// Duplicates the mailing into a new draft: the texts, the files, the recipient rules and
    /// the schedule. The copy opens at once.
    /// </summary>
    public async Task<IActionResult> OnPostDuplicateAsync(Guid id, CancellationToken ct)
    {
        Mailing? source = await FindAsync(id, ct);
        if (source == null) return NotFound();

        DateTimeOffset now = clock.GetUtcNow();
        Mailing copy = new()
        {
            Id = Guid.NewGuid(),
            Name = Cut(L["Copy of {0}", source.Name].Value, 200),
            Kind = source.Kind,
            // Never scheduled: the copy has to be reviewed before it sends something.
            Status = MailingStatus.Draft,
            Variants = (await db.MailingVariants.AsNoTracking()
                .Where(v => v.MailingId == source.Id).ToListAsync(ct))
                .Select(v => new MailingVariant
                {
                    Id = Guid.NewGuid(),
                    Key = v.Key,
                    SubjectNl = v.SubjectNl,
                    BodyNl = v.BodyNl,
                    SubjectEn = v.SubjectEn,
                    BodyEn = v.BodyEn,
                    IsHtml = v.IsHtml,
                })
                .ToList(),
            ToContacts = source.ToContacts,
            ToCompanyEmail = source.ToCompanyEmail,
            ConditionsJson = source.ConditionsJson,
            ScopeAccountManagerId = source.ScopeAccountManagerId,
            Repeat = source.Repeat,
            SendAt = source.SendAt,
            TimeOfDay = source.TimeOfDay,
            Weekday = source.Weekday,
            DayOfMonth = source.DayOfMonth,
            MonthOfYear = source.MonthOfYear,
            MonthOfPeriod = source.MonthOfPeriod,
            EndDate = source.EndDate,
            BaseUrl = links.Build(Request),
            CreatedByUserId = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!),
            CreatedByName = User.Identity?.Name,
            CreatedAt = now,
            UpdatedAt = now,
            UpdatedByName = User.Identity?.Name,
        };
        // The copy is added before its files, and each file points at copy.Id, so a single save
        // stores the mailing, its variants and its files.
        db.Mailings.Add(copy);

        // The files are copied rather than shared, and the image links in the HTML texts are
        // pointed at the copies.
        Guid userId = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
        foreach (MailingFile file in await db.MailingFiles.AsNoTracking()
            .Where(f => f.MailingId == source.Id && !f.Removed).ToListAsync(ct))
        {
            Guid fileId = Guid.NewGuid();
            db.MailingFiles.Add(new MailingFile
            {
                Id = fileId,
                MailingId = copy.Id,
                Kind = file.Kind,
                FileName = file.FileName,
                ContentType = file.ContentType,
                Content = file.Content,
                Size = file.Size,
                CreatedByUserId = userId,
                CreatedAt = now,
            });

            // This runs once per file, and each pass swaps that file's old image link for its new
            // one. After the loop, every HTML variant points only at the copied files. The match
            // is ordinal, so it is exact and case-sensitive.
            foreach (MailingVariant variant in copy.Variants.Where(v => v.IsHtml))
            {
                variant.BodyNl = variant.BodyNl?.Replace(
                    MailingHtml.ImageUrl(file.Id), MailingHtml.ImageUrl(fileId), StringComparison.Ordinal);
                variant.BodyEn = variant.BodyEn?.Replace(
                    MailingHtml.ImageUrl(file.Id), MailingHtml.ImageUrl(fileId), StringComparison.Ordinal);
            }
        }

        audit.Add("mailing.created", null, "Mailing", copy.Id.ToString(),
            new { copy.Name, Kind = copy.Kind.ToString(), Status = copy.Status.ToString(), DuplicatedFrom = source.Id });
        await db.SaveChangesAsync(ct);
        TempData["Message"] = L["Copy saved as a draft. Check it, then schedule it."].Value;
        return RedirectToPage("Edit", new { id = copy.Id });
    }

    /// <summary>
    /// Deletes the mailing when it has never sent something. A mailing with send history is
    /// archived instead, so the list keeps showing what already went out.
    /// </summary>
    public async Task<IActionResult> OnPostDeleteAsync(Guid id, CancellationToken ct)
    {
        Mailing? mailing = await FindAsync(id, ct);
        if (mailing == null) return NotFound();

        // Any run counts as history, including refused runs. So a mailing that only ever had
        // refused sends is archived rather than deleted.
        if (await db.MailingRuns.AnyAsync(r => r.MailingId == mailing.Id, ct))
        {
            mailing.Status = MailingStatus.Archived;
            mailing.NextRunAt = null;
            mailing.UpdatedAt = clock.GetUtcNow();
            mailing.UpdatedByName = User.Identity?.Name;

            audit.Add("mailing.archived", null, "Mailing", mailing.Id.ToString(),
                new { mailing.Name });
            TempData["Message"] = L["Mailing {0} has been sent before, so it was archived instead of deleted. It sends nothing more.",
                    mailing.Name].Value;
        }
        else
        {
            db.Mailings.Remove(mailing);
            audit.Add("mailing.deleted", null, "Mailing", mailing.Id.ToString(),
                new { mailing.Name });
            TempData["Message"] = L["Mailing {0} deleted.", mailing.Name].Value;
        }

        // One save covers both branches, so the change and its audit entry are stored together.
        await db.SaveChangesAsync(ct);
        return RedirectToPage();
    }

    /// <summary>
    /// Sends every variant of the mailing as a test email to the viewer's own address.
    /// </summary>
    public async Task<IActionResult> OnPostTestAsync(Guid id, CancellationToken ct)
    {
        Mailing? mailing = await FindAsync(id, ct);
        if (mailing == null) return NotFound();

        // Viewer is only assigned by FindAsync in a POST handler, because OnGetAsync does not run
        // for posts. This line must stay after the FindAsync call, or Viewer is still null here.
        AppUser me = await db.Users.AsNoTracking().SingleAsync(u => u.Id == Viewer.UserId, ct);
        List<MailingVariant> variants = await db.MailingVariants.AsNoTracking()
            .Where(v => v.MailingId == mailing.Id).ToListAsync(ct);

        int queued = await runner.SendTestAsync(
            mailing, variants, me, links.Build(Request), null, ct);

        // When the runner queues nothing, the viewer is told that the mailing has no text yet.
        TempData["Message"] = queued == 0
            ? L["Nothing to test: the mailing has no text yet."].Value
            : L["{0} test email(s) queued to {1}. They go out within a minute.", queued, me.Email ?? ""].Value;
        return RedirectToPage();
    }

    /// <summary>The mailing within reach of the viewer, or none at all.</summary>
    private async Task<Mailing?> FindAsync(Guid id, CancellationToken ct)
    {
        // Each POST handler rebuilds the viewer itself, so every action is limited to the mailings
        // this viewer can see. A mailing outside that set gives NotFound, not an error.
        Viewer = await access.ForAsync(User, ct);
        return await access.Visible(Viewer)
            .SingleOrDefaultAsync(m => m.Id == id && m.SystemKey == null, ct);
    }

    /// <summary>The reason a run was refused, in words, from the code the run carries.</summary>
    public static string RefusedText(IStringLocalizer L, MailingRun run) =>
        run.RefusedReason switch
        {
            "daily_limit" =>
                L["Not sent: {0} recipient(s) plus the {1} email(s) of the last 24 hours would pass the sender mailbox's limit of {2} recipients a day. Send it later or to fewer recipients.",
                    run.RecipientCount, run.SentLast24Hours.GetValueOrDefault(), 10000].Value,
            "restricted_mode" =>
                L["Not sent: the portal works in restricted mode (an open payment at Rennevo IT)."].Value,
            "restricted_license_check" =>
                L["Not sent: the portal works in restricted mode (the license check did not succeed for 28 days)."].Value,
            _ => L["Not sent."].Value,
        };

    /// <summary>The schedule of a repeating mailing in words, or null.</summary>
    public static string? ScheduleText(IStringLocalizer L, Mailing m)
    {
        // Returns null for one-off mailings and for repeating ones that have no time of day. It
        // also returns null when the fields a repeat type needs are missing or out of range.
        if (!MailingSchedule.IsRepeating(m.Repeat) || m.TimeOfDay is not { } time) return null;
        DateTimeFormatInfo formats = CultureInfo.CurrentUICulture.DateTimeFormat;
        // The invariant culture and 24-hour format give the same text in every language. For
        // example, 9:05 in the evening becomes "21:05".
        string at = time.ToString("HH:mm", CultureInfo.InvariantCulture);
        string? text = m.Repeat switch
        {
            MailingRepeat.Daily =>
                L["Every day at {0}", at].Value,
            MailingRepeat.Weekly when m.Weekday is { } weekday =>
                L["Every week on {0} at {1}", formats.DayNames[(int)weekday], at].Value,
            MailingRepeat.Monthly when m.DayOfMonth is { } day =>
                L["Every month on day {0} at {1}", day, at].Value,
            MailingRepeat.Yearly
                when m.DayOfMonth is { } day && m.MonthOfYear is >= 1 and <= 12 =>
                L["Every year on {0} at {1}", $"{day} {formats.MonthNames[m.MonthOfYear.Value - 1]}", at].Value,
            MailingRepeat.Quarterly
                when m.DayOfMonth is { } day && m.MonthOfPeriod is >= 1 and <= 3 =>
                L["Every quarter on day {0} of month {1} at {2}", day, m.MonthOfPeriod.Value, at].Value,
            MailingRepeat.HalfYearly
                when m.DayOfMonth is { } day && m.MonthOfPeriod is >= 1 and <= 6 =>
                L["Every half year on day {0} of month {1} at {2}", day, m.MonthOfPeriod.Value, at].Value,
            _ => null,
        };
        if (text != null && m.EndDate is { } end)
        {
            // The end date uses the fixed yyyy-MM-dd format, whatever the viewer's culture.
            text = L["{0}, until {1}", text, end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)].Value;
        }
        return text;
    }

    private static string Cut(string value, int length) =>
        value.Length <= length ? value : value[..length];

    /// <summary>One mailing on the overview with what its last send achieved.</summary>
    public record Row(Mailing Mailing, LastRun? Last, bool HasRuns);

    /// <summary>
    /// What one send achieved to date: how many recipients got an email queued, how many were
    /// sent, how many failed or were cancelled, and how many are still waiting.
    /// </summary>
    public record LastRun(MailingRun Run, int Queued, int Sent, int Failed, int Waiting);
}
