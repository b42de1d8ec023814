/*
 * Page model for writing a secure message on a client's behalf and sending it. GET loads the
 * client, its contact choices, the signed-in user's external relations and form defaults. POST
 * reloads those lists and validates the audience's own fields, any conversation link, the consent
 * box and the uploaded files. It then creates the message, attaches the files, records consent and
 * sends an email, plus a text-message code for one-off recipients. A separate handler stores
 * images pasted into the editor in the client's message folder. Each POST handler, and GET when a
 * client is given, checks the action guard before any other work.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Documents;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Licensing;
using CustomerPortal.Services.SecureMessages;
using CustomerPortal.Services.Uploads;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;

namespace CustomerPortal.Pages.Admin.Messages;

/// <summary>
/// Send a secure message on behalf of a client (AVG art. 6, restapi.md §4):
///   1 to a contact person whose mobile number is known (TOTP as second factor),
///   2 to your own external relations (email link + SMS code),
///   3 to someone else, once (email link + SMS code).
/// The client is in charge of the message; the consent on whose behalf it was
/// sent is recorded and shown.
/// </summary>
[Authorize(Roles = AppRoles.AdminOrClerk)]
public class NewModel : PageModel
{
    /// <summary>
    /// Posted form. Only the fields of the chosen Audience are meant to count; OnPostAsync clears
    /// or ignores the others before building the recipient.
    /// </summary>
    public class InputModel
    {
        public SecureAudience Audience { get; set; }
        /// <summary>
        /// An array, but the Contacts audience is accepted only with exactly one id that is among
        /// this client's contacts.
        /// </summary>
        public string[] ContactIds { get; set; } = Array.Empty<string>();
        /// <summary>Which of the user's external relations; null for "someone else".</summary>
        public Guid? ExternalId { get; set; }

        [StringLength(200)] public string? Name { get; set; }
        [StringLength(200)] public string? Organisation { get; set; }
        [StringLength(320), EmailAddress] public string? Email { get; set; }
        [StringLength(25)] public string? Mobile { get; set; }
        /// <summary>In-chat link taken from a conversation message (restapi.md §16.7).</summary>
        [StringLength(200)] public string? ConversationId { get; set; }

        [StringLength(200)] public string? Subject { get; set; }
        [StringLength(100000)] public string? Body { get; set; }
        /// <summary>
        /// Passed unchanged to CreateAsync, which decides what the number means.
        /// </summary>
        public int Expires { get; set; }

        /// <summary>
        /// Model validation rejects an unticked box. OnPostAsync also checks Consent itself so that
        /// its localized message is shown with the other errors.
        /// </summary>
        [DeniedValues(false)]
        public bool Consent { get; set; }
    }

    private readonly PortalDbContext _db;
    private readonly UserManager<PortalUser> _userManager;
    private readonly SecureMessageService _messages;
    private readonly SecureMessageMailer _mailer;
    private readonly SmsService _sms;
    private readonly UploadService _uploads;
    private readonly DocumentNumbering _docNumbering;
    private readonly AuditService _audit;
    private readonly ActionGuard _guard;
    private IStringLocalizer<SharedResource> Localizer { get; }

    public NewModel(PortalDbContext db, UserManager<PortalUser> userManager,
        SecureMessageService messages, SecureMessageMailer mailer, SmsService sms,
        UploadService uploads, DocumentNumbering docNumbering, AuditService audit,
        ActionGuard guard, IStringLocalizer<SharedResource> localizer)
    {
        _db = db;
        _userManager = userManager;
        _messages = messages;
        _mailer = mailer;
        _sms = sms;
        _uploads = uploads;
        _docNumbering = docNumbering;
        _audit = audit;
        _guard = guard;
        Localizer = localizer;
    }

    /// <summary>
    /// GET without a client sets this to a blank customer with an empty name, so the view can still
    /// render.
    /// </summary>
    public Customer Customer { get; set; } = null!;
    public List<ContactChoice> Contacts { get; set; } = new List<ContactChoice>();
    public List<ExternalContact> Relations { get; set; } = new List<ExternalContact>();
    public bool SmsAvailable { get; set; }
    /// <summary>
    /// Retention period of one-off messages in whole days, shown on the form.
    /// </summary>
    public int OneOffDays { get; set; }
    /// <summary>The page was opened without a client in the address (from the main menu).</summary>
    public bool FromStart { get; set; }

    [BindProperty] public InputModel Input { get; set; } = new();
    [BindProperty] public List<IFormFile>? Files { get; set; }
    [TempData] public string? StatusMessage { get; set; }

    public async Task<IActionResult> OnGetAsync(Guid? customerId)
    {
        FromStart = customerId == null;
        if (customerId.HasValue)
        {
            // The guard is checked only when a client is given; the start-menu variant gets no
            // contacts or relations.
            if (!await _guard.AllowAsync(RestrictedAction.NewSecureMessage)) return Forbid();
            var found = await _db.Customers.FirstOrDefaultAsync(c => c.Id == customerId);
            if (found == null) return NotFound();
            Customer = found;
            Contacts = await _messages.ContactsAsync(customerId.Value);
            Relations = await _messages.RelationsAsync(_userManager.GetUserId(User)!);
        }
        else
        {
            Customer = new Customer { Name = "" };
        }
        SmsAvailable = _sms.Available;
        OneOffDays = _messages.Retention(SecureAudience.OneOff).Days;
        // The first audience offered becomes the default; First requires the service to return at
        // least one.
        Input.Audience = (await _messages.AvailableAudiencesAsync(customerId)).First();
        // Preselects the first relation, or null when the user has none, which is always the case
        // when opened from the start menu.
        Input.ExternalId = Relations.FirstOrDefault()?.Id;
        return Page();
    }

    /// <summary>
    /// Returns JSON with the file URL on success, or 400 with the upload error text so the editor
    /// can show it.
    /// </summary>
    public async Task<IActionResult> OnPostUploadImageAsync(Guid customerId, IFormFile image)
    {
        if (!await _guard.AllowAsync(RestrictedAction.NewSecureMessage)) return Forbid();
        try
        {
            var attachment = await _uploads.SaveAsync(customerId,
                SecureMessageService.MessageFolder, image, null, max: 1200, square: false);
            // The editor refers to the file by its folder URL until the message is sent.
            return new JsonResult(new { url = $"/api/customers/{customerId}/folder/file/{attachment.FolderFileId}" });
        }
        catch (UploadException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    public async Task<IActionResult> OnPostAsync(Guid customerId)
    {
        if (!await _guard.AllowAsync(RestrictedAction.NewSecureMessage)) return Forbid();

        // The lists are reloaded on every post because any failed check returns Page(), which
        // renders them again.
        Customer = (await _db.Customers.FirstOrDefaultAsync(c => c.Id == customerId))!;
        Contacts = await _messages.ContactsAsync(customerId);
        Relations = await _messages.RelationsAsync(_userManager.GetUserId(User)!);
        SmsAvailable = _sms.Available;
        OneOffDays = _messages.Retention(SecureAudience.OneOff).Days;
        // Empty file inputs are dropped, so they neither count as an attachment nor reach the
        // checks.
        var uploaded = (Files ?? []).Where(f => f is { Length: > 0 }).ToList();

        var errors = new List<string>();
        // Audience-specific fields (restapi.md §16.2.3) — only those of the chosen
        // audience are validated and kept, so a hidden field cannot hold anything.
        if (Input.Audience != SecureAudience.Contacts)
        {
            // For External the name and organisation come from the stored relation, so form values
            // are cleared. For OneOff the relation id is cleared, e.g. a stale ExternalId left
            // from switching tabs becomes null.
            if (Input.Audience != SecureAudience.External) Input.ExternalId = null;
            else { Input.Name = null; Input.Organisation = null; }
            if (Input.Audience == SecureAudience.OneOff)
            {
                // Only OneOff demands name, email and mobile, because it has no stored record to
                // fall back on.
                if (string.IsNullOrWhiteSpace(Input.Name)) errors.Add(Localizer["Enter the name of the recipient."]);
                if (string.IsNullOrWhiteSpace(Input.Email)) errors.Add(Localizer["Enter an email address - the link is sent there."]);
                else if (!new EmailAddressAttribute().IsValid(Input.Email)) errors.Add(Localizer["\"{0}\" is not a valid email address.", Input.Email]);
                // Two factors need two different channels (restapi.md §16.2.3).
                if (string.IsNullOrWhiteSpace(Input.Mobile)) errors.Add(Localizer["Enter the mobile number of the recipient - the code goes there by text message."]);
                else if (PhoneNumbers.NormalizeMobile(Input.Mobile) == null) errors.Add(Localizer["\"{0}\" is not a Dutch mobile number.", Input.Mobile]);
            }
        }
        else if (Input.ContactIds.Length != 1 || !Contacts.Any(c => c.UserId == Input.ContactIds[0]))
            errors.Add(Localizer["Choose one contact person of this client."]);
        if (string.IsNullOrWhiteSpace(Input.Subject)) errors.Add(Localizer["Enter a subject."]);
        // The body may be empty when there is a file or a conversation link.
        if (uploaded.Count == 0 && string.IsNullOrWhiteSpace(Input.Body)
            && string.IsNullOrWhiteSpace(Input.ConversationId))
            errors.Add(Localizer["Write a message or attach a file."]);
        // Linking to a conversation message (restapi.md §16.7): the same recipient.
        var linkChannel = SecureMessageChannel.Code;
        if (!string.IsNullOrWhiteSpace(Input.ConversationId))
        {
            // An unparsable id, or a message outside a thread of this client, yields null and one
            // shared error.
            var link = Guid.TryParse(Input.ConversationId, out var linkId)
                ? await _db.DirectMessages.AsNoTracking()
                    .Include(m => m.Thread).ThenInclude(t => t!.Participants)
                    .FirstOrDefaultAsync(m => m.Id == linkId && m.ThreadId != null
                        && m.Thread.CustomerId == customerId)
                : null;
            if (link == null) errors.Add(Localizer["This conversation message cannot be linked."]);
            else
            {
                // For Contacts this is the chosen id. Otherwise it is every contact whose email
                // matches the form email, ignoring case, so an external recipient can link only
                // when exactly one contact has that address.
                var recipientIds = Input.Audience == SecureAudience.Contacts
                    ? Input.ContactIds.ToHashSet()
                    : Contacts.Where(c => c.Email.Equals(Input.Email, StringComparison.OrdinalIgnoreCase))
                        .Select(c => c.UserId).ToHashSet();
                // The thread's participants must be exactly the sender and that one recipient.
                // Example: {sender, A} with recipient A switches the channel to Conversation;
                // {sender, A, B} adds the error.
                if (recipientIds.Count != 1
                    || link!.Thread!.Participants.Select(p => p.UserId).ToHashSet() is var ids
                    && (!ids.Contains(User.GetUserId()) || !ids.SetEquals(new[] { User.GetUserId(), recipientIds.First() })))
                    errors.Add(Localizer["Only a conversation with this client and with this recipient can be linked."]);
                else linkChannel = SecureMessageChannel.Conversation;
            }
        }
        if (!Input.Consent)
            errors.Add(Localizer["Confirm that the client gave this instruction."]);
        // Check returns an error text or null; every file is checked, so all problems are reported
        // together.
        foreach (var file in uploaded)
        {
            var check = _uploads.Check(file);
            if (check != null) errors.Add(check);
        }
        // Files are virus-scanned only when every earlier check passed, so a form that fails
        // anyway is not scanned.
        if (errors.Count == 0) foreach (var file in uploaded)
        {
            var virus = await _uploads.ScanAsync(file.OpenReadStream());
            if (virus != null) errors.Add(virus);
        }
        if (errors.Count > 0)
        {
            // All errors become one model-level message, joined with spaces.
            ModelState.AddModelError(string.Empty, string.Join(" ", errors));
            return Page();
        }

        ExternalContact? relation = null;
        // The relation is looked up only after validation. Its stored email and mobile win, and
        // empty ones are filled from the form.
        if (Input.Audience == SecureAudience.External)
        {
            relation = Relations.FirstOrDefault(r => r.Id == Input.ExternalId);
            if (relation == null) { ModelState.AddModelError(string.Empty, Localizer["Choose one of your external relations."].Value); return Page(); }
            relation.LastUsedUtc = DateTime.UtcNow;
            if (relation.Email == null) relation.Email = Input.Email;
            if (relation.Mobile == null) relation.Mobile = PhoneNumbers.NormalizeMobile(Input.Mobile);
        }

        var senderId = User.GetUserId();
        var sender = await _userManager.FindByIdAsync(senderId);
        var senderName = Services.PortalUsers.AccessPolicy.DisplayName(sender);

        // Relation values take precedence over the form. UserId is set only for Contacts, and
        // OneOffMobile only for OneOff, normalized the same way as during validation.
        var recipient = new SecureRecipient(
            Audience: Input.Audience,
            UserId: Input.Audience == SecureAudience.Contacts ? Input.ContactIds.FirstOrDefault() : null,
            ExternalId: relation?.Id,
            Name: relation?.Name ?? Input.Name!,
            Organisation: relation?.Organisation ?? Input.Organisation,
            Email: relation?.Email ?? Input.Email!,
            OneOffMobile: Input.Audience == SecureAudience.OneOff
                ? PhoneNumbers.NormalizeMobile(Input.Mobile) : null);
        // The returned flag decides below whether the external mail and code or the contact mail
        // is sent.
        var (message, external) = await _messages.CreateAsync(customerId, User.GetUserId()!,
            recipient, Input.Subject!, Input.Body ?? "", Input.Expires, Channel: linkChannel);

        // Attachments land in the client's folder, category "Berichten"
        // (restapi.md §16.3). On failure the message is withdrawn — no half delivery.
        try
        {
            // Files are stored only after the message exists, so they can be added to its
            // Attachments.
            foreach (var file in uploaded)
            {
                var attachment = await _uploads.SaveAsync(customerId,
                    SecureMessageService.MessageFolder, file);
                message.Attachments.Add(attachment);
            }
            await _db.SaveChangesAsync();
        }
        catch (UploadException ex)
        {
            _db.SecureMessages.Remove(message);
            await _db.SaveChangesAsync();
            ModelState.AddModelError(string.Empty, ex.Message);
            return Page();
        }

        // The consent — recorded twice: on the message and in the audit log.
        message.ConsentedByUserId = senderId;
        message.ConsentedByName = senderName;
        // Consent is saved only after the attachments succeeded, so a withdrawn message never gets
        // it.
        await _db.SaveChangesAsync();
        // The audit entry carries the recipient, the audience and the message number for later
        // tracing.
        await _audit.LogAsync(TrustLevel.Clerk, "securemessage.consent",
            User.Identity?.Name ?? "?", customerId, message.Id, "secure-message",
            $"Consent for a message to {message.ToName} <{message.ToEmail}> ({message.Audience}); number {message.MessageNumber}");

        // External recipients get an email link. A one-off recipient also gets the second code by
        // text message; otherwise the status tells the sender to pass the code on another way.
        if (external)
        {
            await _mailer.SendExternalAsync(message);
            if (message.OneOffMobile != null)
                await _sms.SendCodeAsync(message.OneOffMobile, message.SecondCode!);
            StatusMessage = Localizer[
                "An email has gone to {0}. {1}", message.ToEmail,
                message.OneOffMobile != null
                    ? Localizer["The second code went to {0} by text message.", message.OneOffMobile]
                    : Localizer["Agree the code through another channel, never by email."]];
        }
        else
        {
            // A contact gets a mail built without a code, since their second factor is their own
            // authenticator.
            MailService.Send(await _mailer.BuildContactMailAsync(message, null));
            StatusMessage = Localizer["An email has gone to {0}.", message.ToEmail];
        }

        // The status message survives the redirect through TempData, and the client page opens on
        // its messages tab.
        return RedirectToPage("Index", new { id = customerId, fragment = "tab-messages" });
    }
}
