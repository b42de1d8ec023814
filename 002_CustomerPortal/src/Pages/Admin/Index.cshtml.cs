using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Backup;
using CustomerPortal.Services.Integrations;
using CustomerPortal.Services.Licensing;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Security;
using CustomerPortal.Services.Uploads;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace CustomerPortal.Pages.Admin;

public class IndexModel(AppDbContext db, HomeDashboard dashboard, AdvisorMail advisorMail, BackupSettingsStore backups, IntegrationOverview integrations, UsageReporting usage, TimeProvider clock, MoveService moving, SecurityDecisions security) : PageModel
{
    /// <summary>
    /// Assigned on every GET before the page renders, hence the null-forgiving default.
    /// </summary>
    public HomeDashboardView View { get; private set; } = null!;
    public bool IsAdmin { get; private set; }
    public IntegrationOverviewResult? Integrations { get; private set; }
    public bool IsOwner { get; private set; }
    public DateTimeOffset Now { get; private set; }
    public (bool Warn, DateTimeOffset? LastUtc)? BackupWarning { get; private set; }
    public MoveRestored? MoveRestored { get; private set; }

    public int PendingEmails { get; private set; }
    public int FailedEmails { get; private set; }
    public int UnknownSenders { get; private set; }
    public string? EmailProblem { get; private set; }
    public List<string> AdvisorMailNotices { get; private set; } = new();
    public int NewSecurityAlerts { get; private set; }
    public SecuritySummary? SecurityRed { get; private set; }
    public bool UsageReportNotSent { get; private set; }
    public int DuplicatesRemoved { get; private set; }

    public async Task OnGetAsync()
    {
        var ct = HttpContext.RequestAborted;
        var viewer = await dashboard.ViewerAsync(User, ct);
        // A missing or non-Guid NameIdentifier is not an error: TryParse leaves clientScope as
        // Guid.Empty and the dashboard still loads with that scope.
        Guid.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var clientScope);
        View = await dashboard.LoadAsync(viewer, clientScope, ct);
        // Everything below needs SeesAll; other viewers get only View and zero or null values.
        IsAdmin = viewer.SeesAll;

        if (IsAdmin)
        {
            // Email: is anything stuck?
            PendingEmails = await db.EmailOutbox.CountAsync(m => m.Status == EmailStatus.Pending, ct);
            FailedEmails = await db.EmailOutbox.CountAsync(m => m.Status == EmailStatus.Failed, ct);
            UnknownSenders = await db.IncomingMails.CountAsync(m => m.Status == IncomingMailStatus.UnknownSender, ct);
            // Shows one sample error: among pending mails that have failed before, the one with
            // the latest NextAttemptAt. Null when no pending mail has an error.
            EmailProblem = await db.EmailOutbox.Where(m => m.Status == EmailStatus.Pending && m.LastError != null)
                .OrderByDescending(m => m.NextAttemptAt).Select(m => m.LastError).FirstOrDefaultAsync(ct);
            DuplicatesRemoved = await DuplicateUploadCleanup.RemovedCountAsync(db, ct: ct);

            // Signals from the advisor mailbox.
            var group = await advisorMail.GroupNameAsync(ct);
            var notices = await advisorMail.NoticesAsync(ct);
            // All notices share one group name, fetched once.
            AdvisorMailNotices = notices.Select(n => advisorMail.NoticeText(n, group)).ToList();

            Integrations = await integrations.BuildAsync(ct);
            // Now stays default for non-admins, so the page should read it only when IsAdmin is
            // true.
            Now = clock.GetUtcNow();
            IsOwner = User.IsInRole("Owner");
            if (IsOwner)
            {
                // Null means no backup is set up; otherwise the tuple says whether the last success is
                // too old, and when it was.
                BackupWarning = await backups.WarningAsync(clock.GetUtcNow(), ct);
                MoveRestored = await moving.RestoredAsync(ct);
                // Counts alerts never marked as seen, regardless of age.
                NewSecurityAlerts = await db.SecurityAlerts.CountAsync(a => a.SeenAt == null, ct);

                // Only admins (and above) can decide the usage report, so the reminder belongs here
                // rather than on Integrations, which clients can also open.
                UsageReportNotSent = await usage.NeedsAttentionAsync(ct);

                // Clients also get a "security status" card on the dashboard and can run their own
                // check, so this alert must stay about the company as a whole.
                var summary = await security.SummaryAsync(ct);
                // SecurityRed is set only when the summary reports at least one red item; a null
                // summary or Red of zero leaves it null, so the page can test it alone.
                SecurityRed = summary is { Red: > 0 } ? summary : null;
            }
        }
    }
}
