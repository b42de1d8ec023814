using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Pages.Admin.Email;

/// <summary>
/// The list is rebuilt on every request, so no copy of it is kept.
/// </summary>
[Authorize(Roles = "Owner")]
[ResponseCache(Location = ResponseCacheLocation.None, NoStore = true, Duration = 0)]
public class IndexModel(ApplicationDbContext db, IOptions<EmailOptions> options) : PageModel
{
    /// <summary>
    /// A queued mail and what has happened to it so far. The body stays
    /// behind this list: a row can carry an invitation link.
    /// </summary>
    public sealed class Row
    {
        public Guid Id { get; init; }
        public DateTimeOffset CreatedAt { get; init; }
        public string To { get; init; } = "";
        public string Subject { get; init; } = "";
        public EmailStatus Status { get; init; }
        public int Attempts { get; init; }
        public string? LastError { get; init; }
        public DateTimeOffset? SentAt { get; init; }
        public string? SentFrom { get; init; }
        public string? IntendedFrom { get; init; }
    }

    /// <summary>
    /// Problems with who the mail leaves as: keys into the shared
    /// ones, so every view says the same thing.
    /// </summary>
    public IReadOnlyList<string> AdvisorNotices { get; private set; } = [];

    /// <summary>
    /// The newest 300 mails, enough to see what went out and what is
    /// stuck without the page turning into a review tool.
    /// </summary>
    public List<Row> Messages { get; private set; } = [];
    /// <summary>
    /// Newest first and capped at 300; the projection leaves every column outside Row unread.
    /// </summary>
    public void OnGet() => Messages = db.QueuedEmails
        .OrderByDescending(m => m.CreatedAt)
        .Take(300)
        .Select(m => new Row
        {
            Id = m.Id,
            CreatedAt = m.CreatedAt,
            To = m.To,
            Subject = m.Subject,
            Status = m.Status,
            Attempts = m.Attempts,
            LastError = m.LastError,
            SentAt = m.SentAt,
            SentFrom = m.SentFrom,
            IntendedFrom = m.IntendedFrom
        })
        .ToList();

    public IActionResult OnPostRetry(Guid id)
    {
        // Only a failed mail starts again, and it starts at the first
        // delay: somebody pressed the button, not the middle of a
        // retry chain.
        var email = db.QueuedEmails
            .FirstOrDefault(m => m.Id == id && m.Status == EmailStatus.Failed);
        // An unknown id, or a mail that is no longer failed, changes nothing, and the page just
        // reloads.
        if (email is not null)
        {
            email.Status = EmailStatus.Waiting;
            email.Attempts = 0;
            email.LastError = null;
            email.NextAttemptAt = DateTimeOffset.UtcNow;
            // The window restarts from the press, so a mail that failed after its old window ran
            // out gets a full new one: with SendWindowMinutes at 60 it expires an hour after
            // Retry.
            email.ExpiresAt = DateTimeOffset.UtcNow
                + TimeSpan.FromMinutes(options.Value.SendWindowMinutes);
            db.SaveChanges();
        }

        // Redirecting after the post keeps a browser refresh from repeating it.
        return RedirectToPage();
    }

    public IActionResult OnPostSendSoon(Guid id)
    {
        // Skips the backed-off next_attempt_at so the next tick of
        // the sender tries it. Only a waiting mail: a sent one has
        // nothing to skip, and a failed one starts a new clock
        // ("Retry"), one that stopped for a delay wants the delay
        // removed, and one waiting because its invitation is expired
        // wants a new date ("Create"): all three would set a status
        // the mail is deleted over a moment later. Waiting out its
        // window is the point of the hint, so the retry waits are
        // waived while the date still is.
        var email = db.QueuedEmails.FirstOrDefault(
            m => m.Id == id && m.Status == EmailStatus.Waiting
                && m.LastError != EmailSender.ErrorDelayed);
        if (email?.LastError != null
            && EmailSender.DocumentError(email.LastError) is not null)
        {
            email = null;
        }
        if (email is not null)
        {
            var now = DateTimeOffset.UtcNow;
            // Inside the window: at once. Past it too, then as far in
            // past as the send runs will allow, so the rule below will
            // not override it: a mail whose window has run out is
            // there to be sent late.
            email.NextAttemptAt = email.PurposeHint is null
                || email.ExpiresAt > now
                    ? now
                    : now - TimeSpan.FromMinutes(options.Value.SendWindowMinutes);

            if (email.ExpiresAt <= now)
            {
                email.ExpiresAt = now;
            }

            db.SaveChanges();
        }

        return RedirectToPage();
    }

    public IActionResult OnPostCancel(Guid id)
    {
        // Only a mail that is still due in the near future: one past
        // its send window is going out since it has waited so long,
        // and turning that around unseen would drop it without a word.
        var email = db.QueuedEmails.FirstOrDefault(
            m => m.Id == id && m.Status == EmailStatus.Waiting
                && m.ExpiresAt > DateTimeOffset.UtcNow);
        // A mail past its window, or not waiting, is left alone without any message.
        if (email is not null)
        {
            db.DiscardQueuedMessage(email);
            db.SaveChanges();
        }

        return RedirectToPage();
    }

    public IActionResult OnPostCancelFailed()
    {
        // This takes every failed mail in the table, including any older than the 300 the page
        // lists.
        var failed = db.QueuedEmails.Where(m => m.Status == EmailStatus.Failed).ToList();
        foreach (var email in failed)
        {
            db.DiscardQueuedMessage(email);
        }

        // With no failed mails there is nothing to save, so the database is not written.
        if (failed.Count > 0)
        {
            db.SaveChanges();
        }

        return RedirectToPage();
    }
}
