/*
 * Lets admins view and manage the email outbox. On GET it loads the newest outbox rows as
 * read-only Row records. It also turns each advisor mail notice into text using the group name.
 * Each POST handler hands its action to EmailSender and stores a localized outcome in TempData
 * under "Message" or "Error". It then redirects back here, so the GET runs again and shows that
 * outcome. Cancellations are written to the audit log only when something was actually cancelled.
 */
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.M365;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Email;

[Authorize(Policy = "Admin")]
public class IndexModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly EmailSender _sender;
    private readonly AdvisorMail _advisorMail;
    private readonly AuditLog _audit;
    private readonly IStringLocalizer<SharedResource> _loc;

    public IndexModel(AppDbContext db, EmailSender sender, AdvisorMail advisorMail, AuditLog audit,
        IStringLocalizer<SharedResource> L)
    {
        _db = db;
        _sender = sender;
        _advisorMail = advisorMail;
        _audit = audit;
        _loc = L;
        Messages = [];
        AdvisorNotices = [];
    }

    public List<Row> Messages { get; private set; }

    public List<string> AdvisorNotices { get; private set; }

    public async Task OnGetAsync()
    {
        // Newest first and capped at 100 rows, so older messages never appear on this page; the
        // projection reads only the columns Row needs.
        Messages = await _db.EmailOutbox
            .AsNoTracking()
            .OrderByDescending(m => m.CreatedAt)
            .Take(100)
            .Select(m => new Row(m.Id, m.To, m.Subject, m.Status, m.Attempts, m.CreatedAt, m.SentAt, m.LastError, m.SentFrom, m.IntendedFrom))
            .ToListAsync();
        var group = await _advisorMail.GroupNameAsync();
        var notices = await _advisorMail.NoticesAsync();
        // The group name is fetched once and passed to every notice.
        AdvisorNotices = notices.Select(n => _advisorMail.NoticeText(n, group)).ToList();
    }

    public async Task<IActionResult> OnPostSendNowAsync()
    {
        // At most 50 due messages are sent per click; a non-null Blocked means the run was
        // refused, and its reason is shown instead of counts.
        var run = await _sender.SendDueAsync(50);
        if (run.Blocked != null)
        {
            // A human looked at this page: say why nothing went out.
            TempData["Error"] = _loc["Emails can't be sent yet: {0}", run.Blocked].Value;
        }
        else
        {
            // For example, Sent 3 and Failed 1 shows "3 sent, 1 failed."; both zero shows "No
            // emails were due."
            TempData["Message"] = run.Sent + run.Failed == 0
                ? _loc["No emails were due."].Value
                : _loc["{0} sent, {1} failed.", run.Sent, run.Failed].Value;
        }
        // TempData keeps the outcome across the redirect, and refreshing the result page does not
        // repeat the post.
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRetryAsync(Guid id)
    {
        if (await _sender.RetryAsync(id))
        {
            TempData["Message"] = _loc["The email is queued again."].Value;
        }
        else
        {
            TempData["Error"] = _loc["This email can't be retried. For an invitation, create a new one."].Value;
        }
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCancelAsync(Guid id)
    {
        // The recipient is read before cancelling so the audit entry can name it; it is null when
        // no message has this id.
        string? to = await _db.EmailOutbox.Where(m => m.Id == id).Select(m => m.To).SingleOrDefaultAsync();
        if (await _sender.CancelAsync(id))
        {
            await _audit.WriteAsync("email.cancelled", null, "email", id.ToString(), new { to });
            TempData["Message"] = _loc["Sending this email was cancelled."].Value;
        }
        else
        {
            TempData["Error"] = _loc["This email was already sent or cancelled."].Value;
        }
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCancelFailedAsync()
    {
        int count = await _sender.CancelFailedAsync();
        if (count > 0)
        {
            // The audit entry is skipped when nothing was cancelled, but the count message is
            // still shown, even for zero.
            await _audit.WriteAsync("email.cancelled", null, "email", details: new { count });
        }
        TempData["Message"] = _loc["{0} failed emails cancelled.", count].Value;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostSendSoonAsync(Guid id)
    {
        if (await _sender.SendSoonAsync(id))
        {
            TempData["Message"] = _loc["The email goes out within a minute."].Value;
        }
        else
        {
            TempData["Error"] = _loc["This email is not waiting any more."].Value;
        }
        return RedirectToPage();
    }

    /// <summary>
    /// SentFrom and IntendedFrom are optional here, but the outbox query always fills them.
    /// </summary>
    public record Row(Guid Id, string To, string Subject, EmailStatus Status, int Attempts,
        DateTimeOffset CreatedAt, DateTimeOffset? SentAt, string? LastError,
        string? SentFrom = null, string? IntendedFrom = null);
}
