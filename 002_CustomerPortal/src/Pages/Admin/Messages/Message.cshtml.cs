/*
 * Shows one secure message to staff who may manage its customer. Every handler starts with
 * LoadAsync, which loads the message and its recipients, checks scope and fills the page state;
 * any failure there becomes a 404. The reply, retract, remind and delete handlers hand the work to
 * SecureMessageService and then redirect. Their outcome travels through the TempData Notice and
 * Error properties, so it survives the redirect. A successful deletion goes to the list page
 * instead. The file handler returns the stream directly.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.SecureMessages;
using CustomerPortal.Services;
using CustomerPortal.Services.Mailings;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Messages;

/// <summary>One conversation in the staff area: the fan-out (who has read it), the thread,
/// a reply, reminders, withdrawal and deletion. Open only to staff who may manage the
/// message's customer.</summary>
// Replies can travel with files, so requests may be up to 52 MiB.
[RequestSizeLimit(52L * 1024 * 1024)]
[RequestFormLimits(MultipartBodyLengthLimit = 52L * 1024 * 1024)]
public class MessageModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly SecureMessageService _messages;
    /// <summary>
    /// Used only to learn whether SMS is available for the view.
    /// </summary>
    private readonly OneOffAccess _sms;
    private readonly StaffScopes _scopes;
    private readonly PortalLinks _links;
    private readonly TimeProvider _clock;
    private readonly IStringLocalizer<SharedResource> L;
    public MessageModel(AppDbContext db, SecureMessageService messages, OneOffAccess oneOff,
        StaffScopes scopes, PortalLinks links, TimeProvider clock,
        IStringLocalizer<SharedResource> L) =>
        (_db, _messages, _sms, _scopes, _links, _clock, this.L) =
            (db, messages, oneOff, scopes, links, clock, L);
    /// <summary>
    /// Runs before every handler, so whatever MailingEditorPage.AllowInlineStyles sets on the
    /// response applies to posts as well as the GET.
    /// </summary>
    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context) =>
        MailingEditorPage.AllowInlineStyles(Response);

    /// <summary>
    /// Bound from the route for every handler, posts included, so each one reloads the same
    /// message.
    /// </summary>
    [FromRoute] public Guid Id { get; set; }
    public SecureMessage Message { get; private set; } = default!;
    public Customer Customer { get; private set; } = default!;
    public string Subject { get; private set; } = "";
    public MessageRow Row { get; private set; } = default!;
    public List<PostView> Posts { get; private set; } = new();
    public bool SmsAvailable { get; private set; }
    [TempData] public string? Notice { get; set; }
    [TempData] public string? Error { get; set; }
    public bool MayDelete { get; private set; }
    /// <summary>
    /// Reads Message, so it only works after LoadAsync has returned true.
    /// </summary>
    public bool HasOutsiders => Message.Recipients.Any(r =>
        r.Kind is SecureRecipientKind.External or SecureRecipientKind.OneOff);
    public DateTimeOffset Now => _clock.GetUtcNow();

    /// <summary>
    /// Assumes a GUID NameIdentifier claim; Guid.Parse throws if the claim is missing or malformed.
    /// </summary>
    private Guid UserId => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
    /// <summary>
    /// Owner and Admin both count as admin for delete rights.
    /// </summary>
    private bool IsAdmin => User.IsInRole("Owner") || User.IsInRole("Admin");

    /// <summary>Loads the conversation and answers the manage-customer question; false = 404.</summary>
    private async Task<bool> LoadAsync(CancellationToken ct)
    {
        // Recipients are included because HasOutsiders and the view read them.
        var message = await _db.SecureMessages.Include(m => m.Recipients)
            .SingleOrDefaultAsync(m => m.Id == Id, ct);
        // A missing message and an out-of-scope one both return false, so the caller sees the same
        // 404 either way.
        if (message == null || !await _scopes.MayManageCustomerAsync(User, message.CustomerId, ct)) return false;
        Message = message;
        // SingleAsync throws if the customer row is absent.
        Customer = await _db.Customers.AsNoTracking().SingleAsync(c => c.Id == message.CustomerId, ct);
        Subject = _messages.Subject(message);
        var rows = await _messages.ForCustomerAsync(message.CustomerId, 500, ct);
        // Single throws if this message is not among the at most 500 rows returned for the
        // customer.
        Row = rows.Single(r => r.Id == message.Id);
        SmsAvailable = await _sms.SmsAvailableAsync(ct);
        MayDelete = SecureMessageService.MayDelete(message, UserId, IsAdmin);
        return true;
    }

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        if (!await LoadAsync(ct)) return NotFound();
        Posts = await _messages.PostsAsync(Message.Id, ct);
        // Reading the key consumes it, so the sent notice shows once.
        if (TempData["SecureMessageSent"] is string sent) Notice = sent; // after the create round trip
        return Page();
    }

    public async Task<IActionResult> OnPostReplyAsync(string? text, List<IFormFile>? files, CancellationToken ct)
    {
        if (!await LoadAsync(ct)) return NotFound();
        // A null files list becomes empty. ReplyAsync returns null on success or an error text to
        // show.
        var error = await _messages.ReplyAsync(Message.Id,
            new SecureAuthor(SecureAuthorKind.Staff, UserId, User.Identity?.Name ?? ""),
            text, files ?? [], _links.Build(Request), ct);
        if (error is null) Notice = L["Reply sent. The recipients get an email without content."];
        else Error = error;
        // Post-redirect-get: Notice or Error reaches the reloaded page through TempData.
        return RedirectToPage(new { id = Id });
    }

    public async Task<IActionResult> OnPostRetractAsync(CancellationToken ct)
    {
        if (!await LoadAsync(ct)) return NotFound();
        // A false result sets no notice; the page simply reloads.
        if (await _messages.RetractAsync(Message.Id, User.Identity?.Name, ct))
            Notice = L["Withdrawn. The recipients now see \"This message has been withdrawn\"."];
        return RedirectToPage(new { id = Id });
    }

    /// <summary>Nudges the recipients who haven't read: all at once, or one.</summary>
    public async Task<IActionResult> OnPostRemindAsync(Guid? recipientId, CancellationToken ct)
    {
        if (!await LoadAsync(ct)) return NotFound();
        // A null recipientId reminds all unread recipients. The result is a count, so with 3 sent
        // the notice reads "Reminder sent to 3 recipient(s)."
        var sent = await _messages.RemindAsync(Message.Id, recipientId,
            _links.Build(Request), ct);
        if (sent > 0) Notice = L["Reminder sent to {0} recipient(s).", sent];
        else Error = L["No reminder sent: everyone has read it, or the message is closed."];
        return RedirectToPage(new { id = Id });
    }

    public async Task<IActionResult> OnPostDeleteAsync(CancellationToken ct)
    {
        if (!await LoadAsync(ct)) return NotFound();
        // The caller is in scope here, so lacking delete rights gives 403 rather than 404.
        if (!MayDelete) return Forbid();
        var error = await _messages.DeleteAsync(Message.Id, UserId, IsAdmin, User.Identity?.Name, ct);
        if (error is not null) { Error = error; return RedirectToPage(new { id = Id }); }
        // .Value stores the plain string under Notice, the key the Index page reads.
        TempData["Notice"] = L["The secure message has been deleted."].Value;
        return RedirectToPage("Index");
    }

    public async Task<IActionResult> OnGetFileAsync(Guid fileId, CancellationToken ct)
    {
        if (!await LoadAsync(ct)) return NotFound();
        // Matching on MessageId keeps files of other messages out of reach through this message's
        // route.
        var file = await _db.SecureMessageFiles.AsNoTracking()
            .SingleOrDefaultAsync(f => f.Id == fileId && f.MessageId == Message.Id, ct);
        // A missing row and a failed open both lead to the same error redirect.
        if (file == null || await _messages.OpenAttachmentAsync(Message, file, null, null, ct) is not var (s, t, n))
        {
            Error = L["The file could not be fetched from SharePoint. Try again later."];
            return RedirectToPage(new { id = Id });
        }
        // The third value is sent as the download file name.
        return File(s, t, n);
    }

    /// <summary>Image upload from the reply editor, handled as on the new-message page.</summary>
    public async Task<IActionResult> OnPostUploadImageAsync(IFormFile? file, CancellationToken ct) =>
        await LoadAsync(ct) ? await NewModel.UploadImageAsync(_messages, file, UserId,
            User.Identity?.Name, L, ct)
        : NotFound();
}
