using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Licensing;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Mailings;
using CustomerPortal.Services.Uploads;
using CustomerPortal.Services.VirusScan;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.SecureMessages;

/// <summary>
/// Secure messages between the office and a client — its portal users or, with the client's consent,
/// an outsider who is reached by email and a text-message code.
/// </summary>
///
/// The body, the attachments and the answers stay on the server. A link in an email therefore only
/// identifies the message, it does not contain it, so a forwarded email cannot put it in reach before
/// the person has said who they are themselves.
public partial class SecureMessageService(
    AppDbContext db,
    IDataProtectionProvider protection,
    AuditLog audit,
    TimeProvider clock,
    GraphConnector connector,
    SharePointFiles sharePoint,
    UploadService uploads,
    UploadScan scan,
    BrandingCache branding,
    LanguageSettings languages,
    MicrosoftSettingsStore microsoft,
    SecureMessageSettings settings,
    OneOffAccess oneOff,
    OwnDomains ownDomains,
    IStringLocalizer<SharedResource> L,
    ILogger<SecureMessageService> logger,
    RestrictedMode restricted)
{
    public const string FolderName = "Berichten";

    public const int MaxSubjectLength = 200;

    /// At most ten files.
    public const int MaxFiles = 10;

    /// 25 MB per file.
    public const long MaxFileBytes = 25L * 1024 * 1024;

    /// 50 MB per message, in total.
    public const long MaxPostBytes = 50L * 1024 * 1024;

    /// The most that is forwarded as attachments to the adviser's mailbox. What doesn't fit stays in
    /// the portal.
    public const long MaxForwardBytes = 9L * 1024 * 1024;

    public const string StaffImagePath = "/Admin/Messages/Image/";

    /// <summary>
    /// Changing this purpose makes every subject, body and picture already stored unreadable,
    /// because they were protected under it.
    /// </summary>
    public const string ProtectionPurpose = "CustomerPortal.SecureMessages.v1";

    private IDataProtector Protector => protection.CreateProtector(ProtectionPurpose);

    public string Protect(string text) => Protector.Protect(text);

    public string Unprotect(string text)
    {
        // Text protected with keys this server doesn't have is shown as a note instead of failing
        // the whole page.
        try { return Protector.Unprotect(text); }
        catch (CryptographicException) { return L["(This text can't be read on this computer.)"]; }
    }

    private DateTimeOffset Now => clock.GetUtcNow();

    public static string CmMissing(IStringLocalizer L) => L["Connect CM.com first (Management > Integrations > CM.com) to send secure email to outsiders."];

    /// Outsiders: nobody is signed in with them. "External" is the Management relation, "One-off" the
    /// address filled in for this message. Everyone else has an account and signs in.
    private static bool IsOutsider(SecureMessageRecipient r) => r.Kind is SecureRecipientKind.External or SecureRecipientKind.OneOff;

    /// The people at the client who have an active portal account with an email address.
    public async Task<List<ContactChoice>> ContactChoicesAsync(Guid customerId, CancellationToken ct = default)
    {
        // The date is taken in UTC, because ContactUsers filters on the day.
        var today = DateOnly.FromDateTime(Now.UtcDateTime);
        var people = await db.ContactUsers(customerId, today)
            .AsNoTracking()
            .Where(u => u.IsActive && u.Email != null && u.Email != "")
            .Select(u => new { u.Id, u.DisplayName, u.Email })
            .ToListAsync(ct);
        // The display name falls back to the email address, because the query has already ensured
        // that one is present.
        return people.Select(u => new ContactChoice(u.Id,
                string.IsNullOrWhiteSpace(u.DisplayName) ? u.Email! : u.DisplayName!, u.Email!))
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// Starts a new message from staff to contact persons of the client, an external relation or a
    /// one-off recipient.
    public async Task<SendResult> SendAsync(
        SecureMessageDraft draft, SecureAuthor author, string baseUrl, CancellationToken ct = default)
    {
        // Restricted mode only stops new messages from staff. Replies are not checked here.
        if (author.Kind == SecureAuthorKind.Staff && await restricted.CheckAsync(RestrictedAction.NewSecureMessage, ct) is { } paused) return new(null, paused);

        var customer = await db.Customers.Include(c => c.AccountManager).SingleOrDefaultAsync(c => c.Id == draft.CustomerId, ct);
        if (customer is null || customer.Status != CustomerStatus.Active)
            return new(null, L["Secure messages can only be sent for an active client."]);

        var title = (draft.Subject ?? "").Trim();
        if (title.Length == 0) return new(null, L["Give the message a subject."]);
        if (title.Length > MaxSubjectLength) return new(null, L["The subject can be at most {0} characters.", MaxSubjectLength]);

        // Images first, so that their tags can be checked.
        var authorUser = author.UserId;
        // The author's pictures without a message are loaded before the HTML is prepared, because
        // PrepareHtml keeps only tags for ids in this set. With no user id the set is empty and
        // every picture is dropped.
        List<SecureMessageFile> images = await OwnImagesAsync(authorUser, null, ct);
        var html = PrepareHtml(draft.Html, images.Select(i => i.Id).ToHashSet());
        if (!MailingHtml.HasContent(html) && draft.Files.Count == 0)
            return new(null, L["Write a message or add a file."]);
        if (html.Length > 100_000) return new(null, L["The message is too long."]);

        var recipients = new List<SecureMessageRecipient>();

        switch (draft.Audience)
        {
            case SecureAudience.Contacts:
                var people = await ContactChoicesAsync(customer.Id, ct);
                // Selected ids are matched against the client's active contacts with email. An id
                // outside that set is ignored without a message, so staff can't address someone
                // from another client.
                var picked = people.Where(c => draft.ContactUserIds.Contains(c.UserId)).ToList();
                if (picked.Count == 0) return new(null, L["Choose at least one contact person."]);
                foreach (var c in picked)
                    recipients.Add(new SecureMessageRecipient
                    {
                        Id = Guid.NewGuid(), Kind = SecureRecipientKind.Contact, UserId = c.UserId,
                        Name = c.Name, Email = c.Email
                    });
                break;

            case SecureAudience.External:
                var externalId = draft.ExternalContactId;
                var external = externalId is null ? null : await db.ExternalContacts
                    .SingleOrDefaultAsync(e => e.Id == externalId && e.IsActive, ct);
                if (external is null) return new(null, L["Choose an external relation."]);
                if (PhoneNumbers.NormalizeMobile(external.Mobile) is null)
                    return new(null, L["{0} has no mobile number yet. Add it first under Management > External relations.", external.Name]);
                // Addresses in the office's own domains are refused as outsiders. Checking the
                // email here also covers a relation that was stored before the domain was added.
                if (await ownDomains.IsOwnAsync(external.Email, ct)) return new(null, ExternalContacts.OwnDomainError(L));
                recipients.Add(new SecureMessageRecipient
                {
                    Id = Guid.NewGuid(), Kind = SecureRecipientKind.External, ExternalContactId = external.Id,
                    Name = external.Name, Organisation = external.Organisation, Email = external.Email,
                    Mobile = PhoneNumbers.NormalizeMobile(external.Mobile)
                });
                break;

            case SecureAudience.OneOff:
                var name = (draft.OneOffName ?? "").Trim();
                var email = (draft.OneOffEmail ?? "").Trim();
                var mobile = PhoneNumbers.NormalizeMobile(draft.OneOffMobile);
                if (name.Length == 0 || name.Length > MaxSubjectLength) return new(null, L["Fill in the recipient's name."]);
                // The .NET email attribute accepts addresses without a dot in the domain, so a dot
                // is also required. 320 is the longest length allowed for an email address.
                if (email.Length > 320 || !new System.ComponentModel.DataAnnotations.EmailAddressAttribute().IsValid(email) || !email.Contains('.'))
                    return new(null, L["Fill in a valid email address."]);
                if (mobile is null) return new(null, L["Fill in a mobile number, for example 06 12345678."]);
                if (await ownDomains.IsOwnAsync(email, ct)) return new(null, ExternalContacts.OwnDomainError(L));
                recipients.Add(new SecureMessageRecipient
                {
                    Id = Guid.NewGuid(), Kind = SecureRecipientKind.OneOff, Name = name, Email = email, Mobile = mobile,
                    Organisation = string.IsNullOrWhiteSpace(draft.OneOffOrganisation) ? null : draft.OneOffOrganisation!.Trim()[..Math.Min(MaxSubjectLength, draft.OneOffOrganisation.Trim().Length)]
                });
                break;

            default:
                return new(null, L["Choose who gets the message."]);
        }
        var outside = draft.Audience is SecureAudience.External or SecureAudience.OneOff;
        if (outside && !await oneOff.SmsAvailableAsync(ct)) return new(null, CmMissing(L));
        if (outside && !draft.ClientConsent)
            return new(null, L["Tick that the client gave the instruction or permission for this. Without it nothing is shared with an outsider."]);

        var (files, fileProblem) = await CheckFilesAsync(customer.Id, draft.Files, author, ct);
        if (fileProblem is not null) return new(null, fileProblem);

        var now = Now;

        var message = new SecureMessage
        {
            Id = Guid.NewGuid(), CustomerId = customer.Id, SubjectProtected = Protect(title),
            CreatedByUserId = author.UserId, CreatedByName = author.Name,
            CreatedAt = now, LastActivityAt = now,
            ClientConsent = outside && draft.ClientConsent, ConsentByName = outside ? author.Name : null, ConsentAt = outside ? now : null,
            ExpiresAt = draft.ExpiresInDays is > 0 ? now.AddDays(Math.Min(draft.ExpiresInDays.Value, 3660)) : null
        };
        var item = NewItem(message.Id, author, html, now);
        var (stored, storeProblem) = await StoreFilesAsync(customer, message.Id, item.Id, files, author.UserId, ct);
        if (storeProblem is not null) return new(null, storeProblem);

        // The pictures that are used in this message belong to it now.
        foreach (var image in images.Where(i => html.Contains("cid:" + MailingHtml.ContentId(i.Id), StringComparison.Ordinal)))
        {
            image.MessageId = message.Id;
            image.ItemId = item.Id;
        }

        foreach (var r in recipients) r.MessageId = message.Id;
        db.SecureMessages.Add(message);
        db.SecureMessageItems.Add(item);
        db.SecureMessageRecipients.AddRange(recipients);
        db.SecureMessageFiles.AddRange(stored);
        audit.Add("securemsg.created", customer.Id, "SecureMessage", message.Id.ToString(),
            new { Audience = draft.Audience.ToString(), Recipients = recipients.Count, Files = stored.Count, message.ExpiresAt });
        // Only one recipient is ever created for an outside audience, so the first recipient is
        // that outsider.
        if (outside) audit.Add("securemsg.shared_externally", customer.Id, "SecureMessage", message.Id.ToString(),
            new { customer.DisplayName, Consent = true, ConsentBy = author.Name, To = recipients[0].Name, recipients[0].Organisation, Email = recipients[0].Email, Kind = recipients[0].Kind.ToString() });
        // This first save stores the message, its recipients and files before any notices are
        // queued. The second save stores the outbox mails, NotifiedAt and the send audit entries.
        // When queueing fails after this point, the message still exists without notices, and
        // RemindAsync can send them again.
        await db.SaveChangesAsync(ct);

        // Notices go one by one because each outsider gets a token of their own from IssueToken.
        foreach (var r in recipients) await NotifyAsync(message, customer, r, reminder: false, baseUrl, ct);
        await db.SaveChangesAsync(ct);
        return new(message.Id, null);
    }

    /// Starts a new message from the portal: the signed-in client is its only recipient (Kind
    /// Contact) and the adviser is told by email.
    public async Task<SendResult> StartFromClientAsync(Guid customerId, SecureAuthor author, string subject, string? text,
        IReadOnlyList<IFormFile> formFiles, string baseUrl, CancellationToken ct = default)
    {
        var customer = await db.Customers.Include(c => c.AccountManager)
            .SingleOrDefaultAsync(c => c.Id == customerId && c.Status == CustomerStatus.Active, ct);
        var uid = author.UserId;
        var user = uid is { } own ? await db.Users.AsNoTracking().SingleOrDefaultAsync(u => u.Id == own, ct) : null;
        if (customer is null || user is null) return new(null, L["Secure messages can only be sent for an active client."]);

        subject = (subject ?? "").Trim();
        if (subject.Length == 0 || subject.Length > MaxSubjectLength)
            return new(null, subject.Length == 0 ? L["Give the message a subject."] : L["The subject can be at most {0} characters.", MaxSubjectLength]);

        var html = MailingHtml.Sanitize(MailingHtml.FromPlain(text));
        if (!MailingHtml.HasContent(html) && formFiles.Count == 0)
            return new(null, L["Write a message or add a file."]);

        var (files, problem) = await CheckFilesAsync(customer.Id, formFiles, author, ct);
        if (problem is not null) return new(null, problem);

        var now = Now;
        var message = new SecureMessage { Id = Guid.NewGuid(), CustomerId = customer.Id, SubjectProtected = Protect(subject), StartedByClient = true,
            CreatedByUserId = author.UserId, CreatedByName = author.Name, CreatedAt = now, LastActivityAt = now };
        var item = NewItem(message.Id, author, html, now);
        var (stored, storeProblem) = await StoreFilesAsync(customer, message.Id, item.Id, files, author.UserId, ct);
        if (storeProblem is not null) return new(null, storeProblem);

        db.SecureMessages.Add(message);
        db.SecureMessageItems.Add(item);
        db.SecureMessageFiles.AddRange(stored);
        // The client who started the message is its only recipient and has already seen it, so it
        // doesn't show as unread to them.
        db.SecureMessageRecipients.Add(new SecureMessageRecipient
        {
            Id = Guid.NewGuid(), MessageId = message.Id, Kind = SecureRecipientKind.Contact, UserId = user.Id,
            Name = string.IsNullOrWhiteSpace(user.DisplayName) ? (user.Email ?? "") : user.DisplayName, Email = user.Email,
            ReadAt = now, LastSeenAt = now
        });
        audit.Add("securemsg.created", customer.Id, "SecureMessage", message.Id.ToString(), new { StartedByClient = true, Files = stored.Count });
        // The adviser's copy is queued before the single save, so the message and its outbox mail
        // are stored together or not at all.
        await ForwardToAdvisorAsync(message, customer, subject, item, html, files, baseUrl, isNew: true, ct);
        await db.SaveChangesAsync(ct);
        return new(message.Id, null);
    }

    /// Adds a reply to an existing message, from staff or from one of the participants. Staff replies
    /// notify every participant; a participant's reply goes to the adviser and to the other
    /// participants with an account.
    public async Task<string?> ReplyAsync(Guid messageId, SecureAuthor author, string? text,
        IReadOnlyList<IFormFile> formFiles, string baseUrl, CancellationToken ct = default)
    {
        var message = await db.SecureMessages
            .Include(m => m.Recipients)
            .SingleOrDefaultAsync(m => m.Id == messageId, ct);
        var customer = message is null ? null
            : await db.Customers.Include(c => c.AccountManager).SingleOrDefaultAsync(c => c.Id == message.CustomerId, ct);
        if (message is null || customer is null) return L["This message was not found."];
        // Withdrawn and expired messages take no additions from anyone, staff included.
        if (message.IsClosedFor(Now)) return L["This message has been withdrawn or has expired. Nothing can be added to it."];

        // Staff writing in a conversation with outsiders needs CM.com: without it the outsiders can't
        // get their code, for the same reason that a new outside message isn't offered then.
        if (author.Kind == SecureAuthorKind.Staff && message.Recipients.Any(IsOutsider)
            && !await oneOff.SmsAvailableAsync(ct)) return CmMissing(L);

        List<SecureMessageFile> images = [];
        if (author.Kind == SecureAuthorKind.Staff)
        {
            var authorUser = author.UserId;
            images = await OwnImagesAsync(authorUser, null, ct);
        }
        // Only staff may use HTML and pictures. What others write is turned from plain text into
        // HTML and sanitised.
        var html = author.Kind == SecureAuthorKind.Staff
            ? PrepareHtml(text, images.Select(i => i.Id).ToHashSet())
            : MailingHtml.Sanitize(MailingHtml.FromPlain(text));
        if (!MailingHtml.HasContent(html) && formFiles.Count == 0) return L["Write a message or add a file."];
        if (html.Length > 100_000) return L["The message is too long."];

        var (files, problem) = await CheckFilesAsync(customer.Id, formFiles, author, ct);
        if (problem is not null) return problem;

        var now = Now;
        var item = NewItem(message.Id, author, html, now);
        var (stored, storeProblem) = await StoreFilesAsync(customer, message.Id, item.Id, files, author.UserId, ct);
        if (storeProblem is not null) return storeProblem;

        foreach (var image in images.Where(i => html.Contains("cid:" + MailingHtml.ContentId(i.Id), StringComparison.Ordinal)))
        {
            image.MessageId = message.Id;
            image.ItemId = item.Id;
        }

        db.SecureMessageItems.Add(item);
        db.SecureMessageFiles.AddRange(stored);
        message.LastActivityAt = now;
        audit.Add("securemsg.replied", customer.Id, "SecureMessage", message.Id.ToString(),
            new { kind = author.Kind.ToString(), files = stored.Count },
            actorName: author.Kind == SecureAuthorKind.Staff ? null : author.Name);
        await db.SaveChangesAsync(ct);

        if (author.Kind == SecureAuthorKind.Staff)
        {
            foreach (var r in message.Recipients) await NotifyAsync(message, customer, r, reminder: false, baseUrl, ct);
        }
        else
        {
            // Writing counts as seeing the conversation, so one's own reply doesn't make it look
            // unread.
            if (author.RecipientId is { } own)
            {
                var me = message.Recipients.FirstOrDefault(r => r.Id == own);
                if (me is not null) me.LastSeenAt = now;
            }
            await ForwardToAdvisorAsync(message, customer, Unprotect(message.SubjectProtected), item, html, files, baseUrl, isNew: false, ct);
            // A participant's reply goes to the other account holders. The author is left out both
            // by recipient id and by user id. Outsiders are never emailed here, because that would
            // need a fresh token and SMS.
            foreach (var r in message.Recipients.Where(r => r.Id != author.RecipientId && r.UserId != author.UserId && !IsOutsider(r)))
                await NotifyAsync(message, customer, r, reminder: false, baseUrl, ct);
        }
        await db.SaveChangesAsync(ct);
        return null;
    }

    /// Withdraws a message. Nothing is deleted: the conversation remains readable.
    public async Task<bool> RetractAsync(Guid messageId, string byName, CancellationToken ct = default)
    {
        var message = await db.SecureMessages.SingleOrDefaultAsync(m => m.Id == messageId, ct);
        // Withdrawing twice returns false and keeps the first time and name.
        if (message is null || message.RetractedAt is not null) return false;
        message.RetractedAt = Now;
        message.RetractedByName = byName;
        audit.Add("securemsg.retracted", message.CustomerId, "SecureMessage", message.Id.ToString());
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// Who may delete a withdrawn message: an administrator, or the staff member who started it.
    /// Exposed separately so the page can show or hide the control without reimplementing the rule.
    public static bool MayDelete(SecureMessage message, Guid userId, bool isAdmin)
        => message.RetractedAt is not null
           && (isAdmin || (message.CreatedByUserId == userId && !message.StartedByClient));

    /// <summary>Deletes a withdrawn message for good, with its attachments in SharePoint. The
    /// attachments are removed first; when SharePoint can't be reached the message stays, and what was
    /// already removed is recorded in the audit trail. Only then are the rows removed, together with an
    /// audit entry that describes the deletion.</summary>
    public async Task<string?> DeleteAsync(Guid messageId, Guid userId, bool isAdmin, string byName, CancellationToken ct = default)
    {
        var message = await db.SecureMessages.Include(m => m.Files).SingleOrDefaultAsync(m => m.Id == messageId, ct);
        if (message is null) return L["This message was not found."];
        if (message.RetractedAt is null) return L["Only a withdrawn message can be deleted. Withdraw it first."];
        if (!MayDelete(message, userId, isAdmin)) return L["Only the person who sent this message, an administrator or an owner can delete it."];

        var attachments = message.Files.Where(f => f.Kind == SecureFileKind.Attachment && f.SharePointItemId is not null).ToList();
        int removed = 0;

        // With no SharePoint attachments, for example when there are only pictures or nothing was
        // stored, there is no connection attempt at all. The delete then can't fail on SharePoint.
        if (attachments.Count > 0)
        {
            // Connecting and removing happen before anything is changed in the database, so that exactly
            // the attachments that are actually gone from SharePoint are reported — and nothing is
            // removed when the first connection attempt fails. The rows themselves go only afterwards.
            try
            {
                var connection = await connector.ConnectAsync(ct);
                foreach (var f in attachments)
                {
                    // This uses the drive stored with the file. The connection's default drive is
                    // used only for rows without one. The item id is escaped because it goes into
                    // a URL path.
                    await RemoveFileAsync(connection.Graph, $"drives/{f.SharePointDriveId ?? connection.DriveId}/items/{Uri.EscapeDataString(f.SharePointItemId!)}", ct);
                    removed++;
                }
            }
            catch (Exception ex) when (ex is GraphNotReadyException or GraphException or HttpRequestException || ex is OperationCanceledException && !ct.IsCancellationRequested)
            {
                logger.LogWarning("A deleted secure message's files could not be removed from SharePoint: {Message}", ex.Message);
                // Files removed before the failure are gone for good. They are written to the
                // audit trail with message = false so that a later successful retry can be matched
                // to them. The message row itself stays.
                if (removed > 0)
                {
                    audit.Add("securemsg.deleted", message.CustomerId, "SecureMessage", message.Id.ToString(),
                        new { note = "Bijlagen van beveiligd bericht deels verwijderd", messageId = message.Id, removed, total = attachments.Count, message = false }, actorName: byName);
                    await db.SaveChangesAsync(ct);
                }
                return L["SharePoint can't be reached, so the attachments can't be removed. The message was not deleted. Try again later."];
            }
        }

        var customerName = await db.Customers.AsNoTracking().Where(c => c.Id == message.CustomerId).Select(c => c.DisplayName).SingleAsync(ct);
        audit.Add("securemsg.deleted", message.CustomerId, "SecureMessage", message.Id.ToString(),
            new { note = "Beveiligd bericht verwijderd", messageId = message.Id, customer = customerName, author = message.CreatedByName,
                created = message.CreatedAt, deletedBy = byName, attachments = attachments.Count, removed, message = true }, actorName: byName);

        // The rows go in the same transaction as the audit entry; a failure after this point rolls both
        // back together, so the trail can never describe a deletion that didn't happen.
        db.SecureMessages.Remove(message);

        await db.SaveChangesAsync(ct);
        return null;
    }

    /// Sends the recipients — or one of them — a reminder email with a fresh link.
    public async Task<int> RemindAsync(Guid messageId, Guid? recipientId, string baseUrl, CancellationToken ct = default)
    {
        var message = await db.SecureMessages.Include(m => m.Recipients).SingleOrDefaultAsync(m => m.Id == messageId, ct);
        if (message is null || message.IsClosedFor(Now)) return 0;
        var customer = await db.Customers.Include(c => c.AccountManager).SingleAsync(c => c.Id == message.CustomerId, ct);

        var sms = await oneOff.SmsAvailableAsync(ct);
        // Outsiders are reached only through the text-message code. Without SMS they are skipped
        // instead of being sent a link they can't use. The count returned holds only the notices
        // that were actually queued.
        var targets = message.Recipients
            .Where(r => recipientId is null || r.Id == recipientId)
            .Where(r => sms || !IsOutsider(r))
            .ToList();
        int sent = 0;
        foreach (var r in targets)
            if (await NotifyAsync(message, customer, r, reminder: true, baseUrl, ct))
            {
                // Only recipients whose notice was queued get a reminder time. NotifyAsync returns
                // false for a recipient without an email address.
                r.LastReminderAt = Now;
                sent++;
            }
        if (sent > 0) audit.Add("securemsg.reminder", message.CustomerId, "SecureMessage", message.Id.ToString(), new { count = sent });
        await db.SaveChangesAsync(ct);
        return sent;
    }

    /// The message was opened: the first reading is recorded in the audit trail, every opening
    /// updates when the recipient last saw it.
    public async Task MarkSeenAsync(SecureMessage message, SecureMessageRecipient recipient, string actorName, CancellationToken ct = default)
    {
        var now = Now;
        if (recipient.ReadAt is null)
        {
            recipient.ReadAt = now;
            audit.Add("securemsg.read", message.CustomerId, "SecureMessage", message.Id.ToString(),
                new { recipient = recipient.Name, kind = recipient.Kind.ToString() }, actorName: actorName);
        }
        recipient.LastSeenAt = now;
        await db.SaveChangesAsync(ct);
    }

    // ----- the conversation -----

    /// The messages with their replies, as both sides see them.
    public async Task<List<PostView>> PostsAsync(Guid messageId, CancellationToken ct = default)
    {
        var items = await db.SecureMessageItems.AsNoTracking().Where(i => i.MessageId == messageId).ToListAsync(ct);
        var files = await db.SecureMessageFiles.AsNoTracking().Where(f => f.MessageId == messageId && f.Kind == SecureFileKind.Attachment).ToListAsync(ct);
        return items.OrderBy(i => i.CreatedAt).Select(i => new PostView(i.Id, i.AuthorKind, i.AuthorName, i.CreatedAt, Unprotect(i.BodyProtected),
            files.Where(f => f.ItemId == i.Id)
                .OrderBy(f => f.FileName, StringComparer.CurrentCultureIgnoreCase).ToList())).ToList();
    }

    public string Subject(SecureMessage message) => Unprotect(message.SubjectProtected);

    /// Renders the stored body into the view: pictures are pulled from the message itself (they have
    /// been in the mail as cid pictures), no remote pictures remain.
    public static string Render(string html, Func<Guid, string> imageUrl) =>
        CidImage().Replace(html, m => Guid.TryParseExact(m.Groups[1].Value, "N", out var id) ? "src=\"" + WebUtility.HtmlEncode(imageUrl(id)) + "\"" : "src=\"\"");

    /// Fetches the attachment from SharePoint and marks who did so and when.
    public async Task<(byte[] Content, string ContentType, string FileName)?> OpenAttachmentAsync(
        SecureMessage message, SecureMessageFile file, SecureMessageRecipient? recipient, string actorName, CancellationToken ct = default)
    {
        // The file must be an attachment stored in SharePoint and must belong to this message. A
        // file id alone is never enough.
        if (file.Kind != SecureFileKind.Attachment || file.SharePointItemId is null || file.MessageId != message.Id) return null;

        byte[] content;
        try
        {
            var connection = await connector.ConnectAsync(ct);
            using var buffer = new MemoryStream();
            await connection.Graph.DownloadAsync($"drives/{file.SharePointDriveId ?? connection.DriveId}/items/{Uri.EscapeDataString(file.SharePointItemId)}/content", buffer, ct);
            content = buffer.ToArray();
        }
        catch (Exception ex) when (ex is GraphNotReadyException or GraphException or HttpRequestException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            logger.LogWarning("A secure message attachment could not be fetched from SharePoint: {Message}", ex.Message);
            return null;
        }

        // Only the first download is kept on the recipient. Every download, staff ones included,
        // goes into the audit trail.
        if (recipient is not null && recipient.DownloadedAt is null)
        {
            recipient.DownloadedAt = Now;
        }
        audit.Add("securemsg.file_downloaded", message.CustomerId, "SecureMessageFile", file.Id.ToString(),
            new { file = file.FileName, MessageId = message.Id, recipient = recipient?.Name }, actorName: actorName);
        await db.SaveChangesAsync(ct);

        return (content, file.ContentType, file.FileName);
    }

    /// A picture in a message, to show in the browser.
    public (byte[] Content, string ContentType)? Image(SecureMessageFile file)
    {
        if (file.Kind != SecureFileKind.Image || file.ContentProtected is null) return null;
        // A picture protected under other keys gives null instead of an error.
        try { return (Protector.Unprotect(file.ContentProtected), file.ContentType); }
        catch (CryptographicException) { return null; }
    }

    /// A picture that the author adds to a message being written. It belongs to no message until the
    /// message is sent; pictures left unsent for a week are removed when a new one is added.
    public async Task<(SecureMessageFile? File, string? Problem)> AddImageAsync(string? fileName, byte[] content,
        Guid userId, string userName, CancellationToken ct = default)
    {
        if (content.Length == 0) return (null, L["The file is empty."]);
        var type = MailingFiles.ImageType(content);
        if (type is null) return (null, L["Only PNG, JPEG or GIF pictures can go in an email."]);
        // The limit is 1 MB (1,048,576 bytes). The check runs after the type check, so a large
        // file that isn't a picture gets the type message.
        if (content.Length > 1024 * 1024) return (null, L["The picture is too large (at most {0} MB). Make it smaller first.", 1]);

        var name = FileChecks.CleanName(fileName) ?? "picture";
        var verdict = await scan.CheckBytesAsync(content, new ScanSubject("message", name, null, userId, userName), ct);
        if (!verdict.Allowed) return (null, verdict.Message ?? L["This file was refused."]);

        var stale = Now.AddDays(-7);
        // Pictures left unsent for more than seven days are deleted in bulk while a new picture is
        // added. This runs straight against the database and doesn't wait for SaveChanges.
        await db.SecureMessageFiles.Where(f => f.MessageId == null && f.CreatedAt < stale).ExecuteDeleteAsync(ct);

        var file = new SecureMessageFile
        {
            Id = Guid.NewGuid(), Kind = SecureFileKind.Image, FileName = name, ContentType = type,
            Size = content.Length, ContentProtected = Protector.Protect(content), CreatedByUserId = userId, CreatedAt = Now
        };
        db.SecureMessageFiles.Add(file);
        await db.SaveChangesAsync(ct);
        return (file, null);
    }

    // ----- lists -----

    /// The messages of a client, from newest to oldest, with the number of replies and new things.
    public Task<List<MessageRow>> ForCustomerAsync(Guid customerId, int take = 50, CancellationToken ct = default)
        => RowsAsync(db.SecureMessages.AsNoTracking().Where(m => m.CustomerId == customerId), take, ct);

    /// All messages of the clients within the relation's scope that staff can see (regardless of
    /// whether they are the contact person), most recently active first.
    public async Task<List<MessageRow>> ForScopeAsync(StaffScope scope, int take = 100, CancellationToken ct = default)
    {
        var customers = StaffScopes.Customers(db.Customers, scope).Select(c => c.Id);
        return await RowsAsync(db.SecureMessages.AsNoTracking().Where(m => customers.Contains(m.CustomerId)), take, ct);
    }

    private async Task<List<MessageRow>> RowsAsync(IQueryable<SecureMessage> query, int take, CancellationToken ct)
    {
        var messages = await query.OrderByDescending(m => m.LastActivityAt).Take(take)
            .Select(m => new { Message = m, Customer = m.Customer.DisplayName })
            .ToListAsync(ct);
        var ids = messages.Select(m => m.Message.Id).ToList();
        var recipients = await db.SecureMessageRecipients.AsNoTracking().Where(r => ids.Contains(r.MessageId)).ToListAsync(ct);
        var items = await db.SecureMessageItems.AsNoTracking().Where(i => ids.Contains(i.MessageId))
            .Select(i => new { i.MessageId, i.AuthorKind, i.CreatedAt })
            .ToListAsync(ct);
        var files = await db.SecureMessageFiles.AsNoTracking()
            .Where(f => f.MessageId != null && ids.Contains(f.MessageId!.Value) && f.Kind == SecureFileKind.Attachment)
            .GroupBy(f => f.MessageId).Select(g => new { g.Key, Count = g.Count() })
            .ToListAsync(ct);
        return messages.Select(row => new MessageRow(row.Message.Id, row.Message.CustomerId, row.Customer!, Unprotect(row.Message.SubjectProtected),
            row.Message.CreatedAt, row.Message.CreatedByName, row.Message.LastActivityAt, row.Message.StartedByClient, row.Message.RetractedAt is not null,
            row.Message.ExpiresAt, row.Message.ClientConsent, row.Message.ConsentByName, row.Message.ConsentAt,
            recipients.Where(r => r.MessageId == row.Message.Id).OrderBy(r => r.Name)
                .Select(r => new RecipientStatus(r.Id, r.Kind, r.Name, r.Organisation, r.Email, r.Mobile,
                    r.NotifiedAt, r.ReadAt, r.DownloadedAt, r.LastReminderAt, r.AccessExpiresAt)).ToList(),
            items.Count(i => i.MessageId == row.Message.Id),
            // An answer waits when the last post is not the office's.
            items.Where(i => i.MessageId == row.Message.Id).OrderBy(i => i.CreatedAt).Last().AuthorKind != SecureAuthorKind.Staff,
            files.FirstOrDefault(f => f.Key == row.Message.Id)?.Count ?? 0)).ToList();
    }

    /// The number of open conversations in which something new arrived since the recipient last
    /// looked, not counting what the person wrote themselves.
    public async Task<int> UnreadAsync(System.Linq.Expressions.Expression<Func<SecureMessageRecipient, bool>> mine,
        Guid? userId, CancellationToken ct = default)
    {
        var now = Now;
        // Only withdrawn or expired messages are left out; the same rule as IsClosedFor is written
        // inline so the database can filter it. "now" is taken once so every row is judged at the
        // same moment.
        var rows = await db.SecureMessageRecipients.AsNoTracking().Where(mine)
            .Join(db.SecureMessages.Where(m => m.RetractedAt == null && (m.ExpiresAt == null || m.ExpiresAt > now)),
                r => r.MessageId, m => m.Id, (r, m) => new { r.MessageId, r.Id, r.LastSeenAt })
            .ToListAsync(ct);
        if (rows.Count == 0) return 0;
        var ids = rows.Select(r => r.MessageId).ToList();
        var posts = await db.SecureMessageItems.AsNoTracking().Where(i => ids.Contains(i.MessageId))
            .Select(i => new { i.MessageId, i.CreatedAt, i.AuthorUserId, i.AuthorRecipientId })
            .ToListAsync(ct);
        // A conversation counts once, however many posts are new. A post is new when it came after
        // the recipient last looked, or at any time when they never looked. Posts written as this
        // recipient, or by this user when a user id is given, never count.
        return rows.Count(r => posts.Any(p => p.MessageId == r.MessageId
            && (r.LastSeenAt == null || p.CreatedAt > r.LastSeenAt)
            && p.AuthorRecipientId != r.Id
            && (userId == null || p.AuthorUserId != userId)));
    }

    /// The messages of a recipient in the portal, most recently active first, at most
    /// <paramref name="take"/>.
    public async Task<List<InboxRow>> InboxAsync(System.Linq.Expressions.Expression<Func<SecureMessageRecipient, bool>> mine,
        int take = 100, CancellationToken ct = default)
    {
        var now = Now;
        var rows = await db.SecureMessageRecipients.AsNoTracking().Where(mine)
            .Join(db.SecureMessages, r => r.MessageId, m => m.Id, (r, m) => new { Recipient = r, Message = m, Customer = m.Customer.DisplayName })
            .OrderByDescending(x => x.Message.LastActivityAt).Take(take)
            .ToListAsync(ct);
        var ids = rows.Select(r => r.Message.Id).ToList();
        var posts = await db.SecureMessageItems.AsNoTracking().Where(i => ids.Contains(i.MessageId))
            .Select(i => new { i.MessageId, i.CreatedAt, i.AuthorRecipientId, i.AuthorUserId, i.AuthorName })
            .ToListAsync(ct);
        return rows.Select(x =>
        {
            var r = x.Recipient;
            var m = x.Message;
            var closed = m.IsClosedFor(now);
            var datedPosts = posts.Where(p => p.MessageId == m.Id).OrderBy(p => p.CreatedAt).ToList();
            // A closed message never shows as new, and its subject is blanked just below. Posts
            // count as the reader's own when they were written as this recipient or by the same
            // account, so writing through another recipient row on that account still counts as
            // your own.
            var newPost = !closed && datedPosts.Any(p => (r.LastSeenAt == null || p.CreatedAt > r.LastSeenAt)
                && !(r.Id == p.AuthorRecipientId || (r.UserId is not null && p.AuthorUserId == r.UserId)));
            return new InboxRow(m.Id, r.Id, closed ? "" : Unprotect(m.SubjectProtected), x.Customer, m.LastActivityAt, newPost, closed,
                datedPosts.FirstOrDefault()?.AuthorName ?? "");
        }).ToList();
    }

    /// Why a message can't be replied to, for the page and for an attempted reply. Null when it
    /// can still be responded to.
    public string? ClosedText(SecureMessage message)
    {
        if (message.RetractedAt is not null) return L["This message has been withdrawn."].Value;
        if (message.IsClosedFor(Now)) return L["This message has expired. Ask the office if you still need it."].Value;
        return null;
    }

    /// One picture from an active message. The id in the URL isn't enough on its own: it must also
    /// belong to the message.
    public async Task<(byte[] Content, string ContentType)?> ImageOfAsync(SecureMessage message, Guid fileId, CancellationToken ct = default)
    {
        // Pictures of withdrawn or expired messages are no longer served, even by a valid id.
        if (message.IsClosedFor(Now)) return null;
        var file = await db.SecureMessageFiles.AsNoTracking()
            .SingleOrDefaultAsync(f => f.Id == fileId && f.MessageId == message.Id && f.Kind == SecureFileKind.Image, ct);
        return file is null ? null : Image(file);
    }

    /// An attachment of an active message, for the link holder.
    public async Task<(byte[] Content, string ContentType, string FileName)?> AttachmentForAsync(SecureMessage message,
        SecureMessageRecipient recipient, Guid fileId, CancellationToken ct = default)
    {
        if (message.IsClosedFor(Now)) return null;
        var file = await db.SecureMessageFiles.AsNoTracking()
            .SingleOrDefaultAsync(f => f.Id == fileId && f.MessageId == message.Id, ct);
        return file is null ? null : await OpenAttachmentAsync(message, file, recipient, recipient.Name, ct);
    }

    // ----- internal -----

    private SecureMessageItem NewItem(Guid messageId, SecureAuthor author, string html, DateTimeOffset now) => new()
    {
        Id = Guid.NewGuid(), MessageId = messageId, AuthorKind = author.Kind, AuthorUserId = author.UserId,
        AuthorRecipientId = author.RecipientId, AuthorName = string.IsNullOrWhiteSpace(author.Name) ? "?" : author.Name[..Math.Min(320, author.Name.Length)],
        BodyProtected = Protect(html), CreatedAt = now
    };

    /// <summary>
    /// With messageId null this returns pictures still being written. EF Core translates the
    /// comparison with a null value to IS NULL. Only the author's own pictures are returned, so one
    /// staff member can't embed another's unsent picture by guessing its id.
    /// </summary>
    private async Task<List<SecureMessageFile>> OwnImagesAsync(Guid? userId, Guid? messageId, CancellationToken ct) =>
        userId is null ? [] : await db.SecureMessageFiles
            .Where(f => f.Kind == SecureFileKind.Image && f.MessageId == messageId && f.CreatedByUserId == userId)
            .ToListAsync(ct);

    /// The input must only contain pictures that the sender may use: the sanitisation deliberately
    /// removes remote pictures and unknown cid pictures.
    public static string PrepareHtml(string? html, IReadOnlySet<Guid> allowedImages)
    {
        // Staff pictures arrive as portal URLs under /Admin/Messages/Image/ with a dashed GUID,
        // optionally with host and query. Each one becomes a cid reference such as "cid:img-"
        // followed by the 32-digit form of the id, but only when the id is among the author's own
        // pictures. Any other picture gets an empty src before sanitising.
        var text = MailingHtml.Sanitize(StaffImage().Replace(html ?? "", m =>
            Guid.TryParse(m.Groups[1].Value, out var id) && allowedImages.Contains(id)
                ? $"src=\"cid:{MailingHtml.ContentId(id)}\""
                : "src=\"\"")); // a picture that doesn't belong to this message is empty

        // Every picture that survives must be one of the allowed cid pictures; any other image tag
        // is removed.
        return ImageTag().Replace(text, m => CidImage().Match(m.Value) is { Success: true } cid
            && Guid.TryParseExact(cid.Groups[1].Value, "N", out var id) && allowedImages.Contains(id) ? m.Value : "");
    }

    private async Task<(List<CheckedFile> Files, string? Problem)> CheckFilesAsync(Guid customerId,
        IReadOnlyList<IFormFile> formFiles, SecureAuthor author, CancellationToken ct)
    {
        var result = new List<CheckedFile>();
        if (formFiles.Count == 0) return (result, null);
        if (formFiles.Count > MaxFiles) return (result, L["At most {0} files at once.", MaxFiles]);
        // The total size is checked before any file is read, so an oversize post costs no reading.
        // Example: 3 files of 20 MB make 60 MB, which is over the 50 MB limit.
        if (formFiles.Sum(f => f.Length) > MaxPostBytes) return (result, L["The files together are larger than the limit of {0}.", UploadService.FormatSize(MaxPostBytes)]);

        var policy = await uploads.GetPolicyAsync(customerId, ct);
        // The stricter of the client's policy and the 25 MB limit applies.
        var maxBytes = Math.Min(policy.MaxFileBytes, MaxFileBytes);
        var allowed = UploadService.AllowedExtensions(policy);

        foreach (var formFile in formFiles)
        {
            var name = FileChecks.CleanName(Path.GetFileName(formFile.FileName));
            string? problem = null, code = "";
            byte[] content = [];
            if (name is null) { problem = L["This file name can't be used. Rename the file and try again."]; code = "invalid_name"; }
            else
            {
                var extension = FileChecks.Extension(name);
                if (!allowed.Contains(extension) || UploadRules.Blocked.Contains(extension))
                {
                    problem = L["Files of this type ({0}) can't be uploaded.", extension.Length > 0 ? extension : L["no extension"].Value];
                    code = "type_not_allowed";
                }
                else if (formFile.Length <= 0) { problem = L["The file is empty."]; code = "empty"; }
                else if (formFile.Length > maxBytes) { problem = L["The file is larger than the limit of {0}.", UploadService.FormatSize(maxBytes)]; code = "too_large"; }
                else
                {
                    // The cast to int is fine, because the length has already been checked against
                    // at most 25 MB.
                    using var memory = new MemoryStream((int)formFile.Length);
                    await formFile.CopyToAsync(memory, ct);
                    content = memory.ToArray();
                    // Only the first 64 KB are compared against the signature expected for the
                    // extension.
                    if (!FileChecks.ContentMatchesExtension(FileChecks.Extension(name), content.AsSpan(0, Math.Min(content.Length, 64 * 1024))))
                    { problem = L["The file's content does not match its type, so it was not accepted."]; code = "content_mismatch"; }
                    else
                    {
                        var verdict = await scan.CheckBytesAsync(content, new ScanSubject("message", name, customerId, author.UserId, author.Name), ct);
                        if (!verdict.Allowed) { problem = verdict.Message ?? L["This file was refused."]; code = verdict.Code ?? "refused"; }
                    }
                }
            }
            if (problem is not null)
            {
                audit.Add("securemsg.file_refused", customerId, null, null,
                    new { File = (name ?? formFile.FileName)?[..Math.Min((name ?? formFile.FileName ?? "").Length, 260)], code },
                    actorName: author.Kind == SecureAuthorKind.Staff ? null : author.Name);
                // The refusal is saved right away, because the caller returns without saving once
                // a problem is found. The first bad file stops the whole post, and nothing is
                // returned.
                await db.SaveChangesAsync(ct);
                return ([], (name ?? formFile.FileName) + ": " + problem);
            }
            // The content type follows from the cleaned file name. Unknown extensions become
            // application/octet-stream.
            result.Add(new(name!, ContentTypes.TryGetContentType(name!, out var type) ? type : "application/octet-stream", content));
        }
        return (result, null);
    }

    /// Stores the checked files in the client's SharePoint folder for messages, as attachments of the
    /// given post.
    private async Task<(List<SecureMessageFile> Stored, string? Problem)> StoreFilesAsync(Customer customer,
        Guid messageId, Guid itemId, List<CheckedFile> files, Guid? userId, CancellationToken ct)
    {
        var stored = new List<SecureMessageFile>();
        if (files.Count == 0) return (stored, null);

        try
        {
            var connection = await connector.ConnectAsync(ct);
            var folder = await sharePoint.SubfolderAsync(connection, customer.Id, FolderName, ct);
            foreach (var file in files)
            {
                // The file name can be changed on upload when a name is already taken, so the
                // stored name is taken from SharePoint's answer and cut to 260 characters.
                var f = await sharePoint.UploadAsync(connection, folder, file.FileName, file.Content, ct);
                stored.Add(new SecureMessageFile
                {
                    Id = Guid.NewGuid(), MessageId = messageId, ItemId = itemId, Kind = SecureFileKind.Attachment,
                    FileName = f.Name.Length <= 260 ? f.Name : f.Name[..260],
                    ContentType = file.ContentType, Size = file.Content.Length,
                    SharePointDriveId = folder.DriveId, SharePointItemId = f.Id, CreatedByUserId = userId, CreatedAt = Now
                });
            }
        }
        catch (Exception ex) when (ex is GraphNotReadyException or GraphException or HttpRequestException or InvalidOperationException || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            logger.LogWarning("Secure message files for {CustomerKey} not saved in SharePoint: {Message}", customer.CustomerKey, ex.Message);
            return ([], L["SharePoint did not accept the file. Please try again later."]);
        }
        return (stored, null);
    }

    private async Task<bool> NotifyAsync(SecureMessage message, Customer customer, SecureMessageRecipient recipient, bool reminder, string baseUrl, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(recipient.Email)) return false;

        var brand = await branding.GetAsync(ct);
        var uid = recipient.UserId;
        var accountLanguage = uid is null ? null : await db.Users.AsNoTracking().Where(u => u.Id == uid).Select(u => u.Language).SingleOrDefaultAsync(ct);
        // The account's language comes first. The client's preferred language is used only for the
        // client's own contacts, never for outsiders. The culture scope makes every localised
        // string below use that language.
        var language = await languages.ForAsync(ct, accountLanguage, recipient.Kind == SecureRecipientKind.Contact ? customer.PreferredLanguage : null);
        using var _ = CultureScope.Use(language);
        var office = brand.Settings.CompanyName ?? brand.DisplayName;
        var root = baseUrl.TrimEnd('/');

        var text = new StringBuilder()
            .Append(L["Dear {0},", BrandedEmail.Plain(recipient.Name, false)]).Append("\n\n");
        bool secret = false;
        if (recipient.Kind is SecureRecipientKind.External or SecureRecipientKind.OneOff)
        {
            var options = await settings.GetAsync(ct);
            // Each notice, a reminder included, issues a new token valid for the configured number
            // of days. The expiry date printed a few lines down is read from
            // recipient.AccessExpiresAt, so that value must be set by the time it is read.
            var token = oneOff.IssueToken(recipient, options.OneOffDays);
            var url = root + "/Bericht/" + token;
            secret = true;
            text.Append(L["There is a secure message from {0} waiting for you. Open it with the button below.", BrandedEmail.Plain(office, false)]).Append("\n\n")
                .Append(BrandedEmail.Button(L["Open the message"], url)).Append("\n\n")
                .Append(L["The portal then asks for a code. You receive it by text message on your mobile number ending in {0}.", recipient.Mobile is { Length: > 4 } m ? m[^4..] : "?"])
                .Append(' ').Append(L["The link works until {0}.", recipient.AccessExpiresAt!.Value.ToLocalTime().ToString("d MMMM yyyy", LocalizerCulture.FormatCulture(L))]).Append("\n\n");
        }
        else
        {
            var url = $"{root}/Portal/Messages/View/{message.Id}";
            text.Append(L["There is a message from {0} waiting for you in the client portal. Sign in to read it.", BrandedEmail.Plain(office, false)]).Append("\n\n")
                .Append(BrandedEmail.Button(L["Open the message"], url)).Append("\n\n");
        }
        text.Append(L["For your security this email does not contain the message itself, and nobody from {0} will ask you for your password or code by email.", BrandedEmail.Plain(office, false)]);

        var now = Now;
        var body = text.ToString();
        db.EmailOutbox.Add(new()
        {
            Id = Guid.NewGuid(), Kind = EmailKind.SecureMessage, To = recipient.Email.Trim(),
            Subject = reminder ? L["Reminder: a secure message is waiting for you"] : L["A secure message is waiting for you"],
            BodyText = secret ? protection.CreateProtector("CustomerPortal.EmailBody.v1").Protect(body) : body, BodyProtected = secret,
            Language = language, RelatedCustomerId = customer.Id,
            Status = EmailStatus.Pending, CreatedAt = now, NextAttemptAt = now
        });
        // NotifiedAt keeps the first notice. Reminders leave it alone and set LastReminderAt
        // instead.
        recipient.NotifiedAt ??= now;
        audit.Add("securemsg.sent", customer.Id, "SecureMessage", message.Id.ToString(),
            new { to = recipient.Email, recipient.Name, Kind = recipient.Kind.ToString(), reminder });
        return true;
    }

    /// Tells the account manager — or, without one, the sender mailbox — that a client wrote in a
    /// secure message: either a notice with a link, or the text itself with the attachments that fit.
    private async Task ForwardToAdvisorAsync(SecureMessage message, Customer customer, string subject,
        SecureMessageItem item, string html, List<CheckedFile> files, string baseUrl, bool isNew, CancellationToken ct)
    {
        // Mail goes to the account manager only when that person is active and has an email
        // address. Otherwise it goes to the configured sender mailbox. With neither, nothing is
        // sent and nothing is audited.
        var manager = customer.AccountManager is { IsActive: true } m && !string.IsNullOrWhiteSpace(m.Email) ? m : null;
        var to = manager?.Email.Trim() ?? (await microsoft.GetAsync(ct)).SenderMailbox?.Trim();
        if (string.IsNullOrWhiteSpace(to)) return;

        var managerUser = manager?.UserId;
        var managerLanguage = managerUser is null ? null : await db.Users.AsNoTracking().Where(u => u.Id == managerUser).Select(u => u.Language).SingleOrDefaultAsync(ct);
        var language = await languages.ForAsync(ct, managerLanguage, manager?.Language);
        using var localized = CultureScope.Use(language);
        var options = await settings.GetAsync(ct);
        var link = $"{baseUrl.TrimEnd('/')}/Admin/Messages/Message/{message.Id}";
        var brand = await branding.GetAsync(ct);
        var author = BrandedEmail.Plain(item.AuthorName, false);
        var topic = isNew ? L["{0}: new secure message from {1} ({2})", brand.Settings.PortalName, item.AuthorName, customer.DisplayName]
            : L["{0}: reply to a secure message from {1} ({2})", brand.Settings.PortalName, item.AuthorName, customer.DisplayName];
        var protector = protection.CreateProtector("CustomerPortal.EmailBody.v1");
        var now = Now;

        var mail = new EmailOutboxMessage
        {
            Id = Guid.NewGuid(), Kind = EmailKind.StaffNotification, To = to, Subject = topic,
            Language = language, RelatedCustomerId = customer.Id, Status = EmailStatus.Pending,
            CreatedAt = now, NextAttemptAt = now, BodyProtected = true
        };
        // In notice-only mode the adviser's copy contains no text and no attachments, only who
        // wrote and a link.
        if (options.ReplyNoticeOnly)
        {
            var text = new StringBuilder()
                .Append(isNew ? L["{0} sent a secure message about {1}.", author, BrandedEmail.Plain(customer.DisplayName, false)]
                    : L["{0} replied to a secure message about {1}.", author, BrandedEmail.Plain(customer.DisplayName, false)])
                .Append("\n\n").Append(BrandedEmail.Button(L["Open the message"], link));
            mail.BodyText = protector.Protect(text.ToString());
            db.EmailOutbox.Add(mail);
            audit.Add("securemsg.reply_forwarded", customer.Id, "SecureMessage", message.Id.ToString(), new { to, noticeOnly = true, contactPerson = manager is not null }, actorName: item.AuthorName);
            return;
        }

        // As many attachments as fit under the forwarding limit, smallest first, so that one large
        // file doesn't keep the others out of the mail.
        var forward = new List<CheckedFile>();
        long forwardBytes = 0;
        // Example: with files of 1, 3, 6 and 8 MB and a 9 MB limit, the 1 MB and 3 MB files are
        // added (4 MB in total). The 6 MB file would bring the total to 10 MB, so it is skipped,
        // and so is the 8 MB one. A file further down the list can still be added if it fits.
        foreach (var c in files.OrderBy(f => f.Content.Length))
            if (forwardBytes + c.Content.Length <= MaxForwardBytes)
            {
                forward.Add(c);
                forwardBytes += c.Content.Length;
            }

        var html_ = new StringBuilder("<p>")
            .Append(WebUtility.HtmlEncode(isNew ? L["{0} sent a secure message about {1}.", item.AuthorName, customer.DisplayName]
                : L["{0} replied to a secure message about {1}.", item.AuthorName, customer.DisplayName]))
            .Append("<br>").Append(WebUtility.HtmlEncode(L["Subject: {0}", subject])).Append("</p>");
        if (files.Count > forward.Count)
            html_.Append("<p>").Append(WebUtility.HtmlEncode(L["Some attachments are too large for email. Open them in the portal."])).Append("</p>");
        var link_ = $"<hr><p><a href=\"{WebUtility.HtmlEncode(link)}\">{WebUtility.HtmlEncode(L["Open the message in the portal"])}</a></p>";
        // The quoted body is stripped of its pictures; they aren't needed in this mailbox.
        var rendered = "<blockquote>" + ImageTag().Replace(html, "") + "</blockquote>" + link_;
        // The whole body is sanitised once more after being put together. Author name, customer
        // and subject are HTML-encoded first, because they come from users.
        var body = MailingHtml.Sanitize(html_ + rendered.ToString());
        mail.BodyHtml = protector.Protect(body);
        // The plain-text version is made from the sanitised HTML, so both versions say the same.
        // Both are encrypted, as BodyProtected is set on the mail.
        mail.BodyText = protector.Protect(MailingHtml.ToText(body));

        db.EmailOutbox.Add(mail);
        var addedAttachments = new List<EmailOutboxAttachment>(forward.Count);
        foreach (var c in forward)
            addedAttachments.Add(new() { Id = Guid.NewGuid(), MessageId = mail.Id, FileName = c.FileName, ContentType = c.ContentType, Content = c.Content });
        db.EmailOutboxAttachments.AddRange(addedAttachments);
        audit.Add("securemsg.reply_forwarded", customer.Id, "SecureMessage", message.Id.ToString(),
            new { to, noticeOnly = false, contactPerson = manager is not null }, actorName: item.AuthorName);
    }

    /// <summary>
    /// This matches a portal image URL, relative or with an http(s) host, with a dashed GUID and an
    /// optional query string. The host part can't contain a slash, quote or whitespace, so the
    /// match can't run past the src attribute.
    /// </summary>
    [GeneratedRegex("src=\"(?:https?://[^\"/\\s]+)?/Admin/Messages/Image/([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})(?:\\?[^\"]*)?\"", RegexOptions.IgnoreCase)]
    private static partial Regex StaffImage();

    /// <summary>
    /// This matches the form written by PrepareHtml: "cid:img-" followed by 32 hex digits, which is
    /// the "N" form of a GUID. It is case-sensitive and needs the exact quoting, so only markup
    /// this class produced matches.
    /// </summary>
    [GeneratedRegex("src=\"cid:img-([0-9a-fA-F]{32})\"")]
    private static partial Regex CidImage();

    [GeneratedRegex("<img\\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex ImageTag();

    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    /// Removes an attachment from SharePoint; one that is already gone counts as removed.
    private static async Task RemoveFileAsync(GraphClient graph, string path, CancellationToken ct)
    {
        try { await graph.DeleteAsync(path, ct); }
        catch (GraphException e) when (e.Status == HttpStatusCode.NotFound) { }
    }

    private sealed record CheckedFile(string FileName, string ContentType, byte[] Content);
}

#if SECURE_MESSAGE_SERVICE_REPEATS // repeats of ContactChoice and SendResult; SecureMessageModels.cs holds the copies callers use
/// A contact person at the client who can receive messages, for selection in the new message screen.
public record ContactChoice(Guid UserId, string Name, string Email);

public record SendResult(Guid? Id, string? Error);
#endif
