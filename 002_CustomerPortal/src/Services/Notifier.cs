using System.Globalization;
using System.Security.Claims;
using System.Text;
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Localization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services;

/// <summary>
/// Builds the notification emails the portal sends: a customer's edits and proposals for her
/// advisor, an invitation link, a two-step-sign-in reset. Every builder here adds an
/// <see cref="EmailOutboxMessage"/> in its caller's transaction; the message is delivered later.
/// </summary>
public partial class Notifier
{
    private readonly AppDbContext db;
    private readonly IDataProtectionProvider protection;
    private readonly BrandingCache branding;
    private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor http;
    private readonly TimeProvider clock;
    private readonly IStringLocalizer<SharedResource> L;
    private readonly LanguageSettings languages;

    private const int MaxFilesPerEmail = 50;

    public Notifier(AppDbContext db, IDataProtectionProvider protection, BrandingCache branding,
        Microsoft.AspNetCore.Http.IHttpContextAccessor http, TimeProvider clock,
        IStringLocalizer<SharedResource> L, LanguageSettings languages)
    {
        this.db = db;
        this.protection = protection;
        this.branding = branding;
        this.http = http;
        this.clock = clock;
        this.L = L;
        this.languages = languages;
    }

    /// <summary>
    /// Reports a customer's changes to her advisor. Call it when the change is saved: it writes
    /// straight into the outbox in the <b>same transaction</b> as the entity.
    /// Changes the advisor made himself are not reported; the advisor knows.
    /// </summary>
    public async Task QueueAsync(Customer customer, Guid accountManagerId, string summary,
        IEnumerable<string> changes, CancellationToken ct = default)
    {
        // The User row is loaded only to read its language preference.
        var manager = await db.AccountManagers.AsNoTracking().Include(m => m.User)
            .SingleOrDefaultAsync(m => m.Id == accountManagerId, ct);
        // A missing advisor and a deactivated one are both skipped silently, with nothing queued.
        if (manager is not { IsActive: true })
            return; // he is gone or switched off
        if (await IsOffAsync("Notifications:CustomerChanges", ct))
            return; // whole-portal master switch
        // An advisor is not told about changes he made himself.
        var current = http.HttpContext?.User;
        // The current user counts as this advisor when the email claim, or failing that the
        // identity name, matches his address case-insensitively, or when the user-id claim equals
        // his linked user id. Anonymous requests and background work are always reported.
        if (current?.Identity?.IsAuthenticated == true
            && (string.Equals(current.FindFirstValue(System.Security.Claims.ClaimTypes.Email) ?? current.Identity!.Name,
                    manager.Email, StringComparison.OrdinalIgnoreCase)
                || manager.UserId is { } mid && current.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) == mid.ToString()))
            return; // the manager himself made the change

        // Their own language, else their login page's, else the portal's.
        var language = await languages.ForAsync(ct, manager.User?.Language, manager.Language);
        // Every L[...] lookup below depends on this culture. The scope ends when the method
        // returns.
        using var _ = CultureScope.Use(language);
        var brand = (await branding.GetAsync(ct)).Settings;
        var now = clock.GetUtcNow();
        var body = CustomerLine(customer)
            + L[summary] + "\n\n"
            + string.Join("\n", changes.Select(c => "- " + BrandedEmail.Plain(TranslateChange(c))))
            + "\n\n" + L["Time (UTC): {0}", now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)];

        db.EmailOutbox.Add(new EmailOutboxMessage
        {
            Id = Guid.NewGuid(),
            Kind = EmailKind.StaffNotification,
            To = manager.Email,
            Subject = $"{brand.PortalName}: {customer.DisplayName} - {L[summary]}",
            BodyText = body,
            Language = language,
            RelatedCustomerId = customer.Id,
            Status = EmailStatus.Pending,
            CreatedAt = now,
            NextAttemptAt = now,
        });
    }

    /// <summary>
    /// A customer's own proposals reach her advisor in a few minutes instead of the next digest.
    /// Proposals made while an earlier message still waits are added to that message, so a burst
    /// of additions produces one e-mail, sent <see cref="ProposalBatchWindow"/> after the first.
    /// </summary>
    public async Task QueueProposalsAsync(Customer customer, IEnumerable<string> lines, string reviewUrl, CancellationToken ct = default)
    {
        var manager = await db.AccountManagers.AsNoTracking().Include(m => m.User)
            .SingleOrDefaultAsync(m => m.Id == customer.AccountManagerId, ct);
        if (manager is not { IsActive: true })
            return;
        if (await IsOffAsync("Notifications:CustomerChanges", ct))
            return; // whole-portal master switch

        var language = await languages.ForAsync(ct, manager.User?.Language, manager.Language);
        using var _ = CultureScope.Use(language);
        var brand = (await branding.GetAsync(ct)).Settings;
        var subject = $"{brand.PortalName}: {customer.DisplayName} - {L["details proposed for review"]}";
        var now = clock.GetUtcNow();
        var block = string.Join("\n", lines.Select(l => "- " + BrandedEmail.Plain(l)));
        // Only a pending message more than 15 seconds from its send time is joined, so the sender
        // cannot pick it up while lines are still being appended to it.
        var safeAfter = now + TimeSpan.FromSeconds(15);
        // The subject holds the translated caption, so a message in another language or for
        // another advisor address never matches and a new one starts. Attempts == 0 and
        // !BodyProtected mean only untried plain-text bodies are extended.
        var open = (await db.EmailOutbox
            .Where(m => m.RelatedCustomerId == customer.Id && m.To == manager.Email && m.Subject == subject
                     && m.Status == EmailStatus.Pending && m.Attempts == 0 && !m.BodyProtected)
            .ToListAsync(ct))
            .Where(m => m.NextAttemptAt > safeAfter)
            .OrderBy(m => m.CreatedAt)
            .FirstOrDefault();
        if (open != null)
        {
            // The message is tracked, so this append is saved by the caller's SaveChanges together
            // with the proposal itself.
            open.BodyText += "\n" + block;
            return;
        }

        db.EmailOutbox.Add(new EmailOutboxMessage
        {
            Id = Guid.NewGuid(),
            Kind = EmailKind.StaffNotification,
            To = manager.Email,
            Subject = subject,
            BodyText = CustomerLine(customer) + L["The customer proposed these details in the portal. Nothing changes until you approve them: {0}", reviewUrl]
                + "\n\n" + block,
            Language = language,
            RelatedCustomerId = customer.Id,
            Status = EmailStatus.Pending,
            CreatedAt = now,
            NextAttemptAt = now + ProposalBatchWindow,
        });
    }

    /// <summary>
    /// Tells the advisor that a customer uploaded a file. Files the same person uploads while an
    /// earlier message still waits are added to it, so a bulk upload produces one e-mail, sent
    /// <see cref="UploadBatchWindow"/> after the first file and listing at most
    /// <see cref="MaxFilesPerEmail"/> files; the note sent with the files is quoted once.
    /// </summary>
    public async Task QueueUploadAsync(Customer customer, string fileName, long size, string? senderName, string? senderEmail,
        CancellationToken ct = default, UploadNote? note = null)
    {
        var manager = await db.AccountManagers.AsNoTracking().Include(m => m.User)
            .SingleOrDefaultAsync(m => m.Id == customer.AccountManagerId, ct);
        if (manager is not { IsActive: true })
            return;
        if (await IsOffAsync(NotificationSettings.UploadsKey, ct))
            return;

        var language = await languages.ForAsync(ct, manager.User?.Language, manager.Language);
        using var _ = CultureScope.Use(language);
        var brand = (await branding.GetAsync(ct)).Settings;
        var author = senderName ?? senderEmail ?? "";
        var subject = $"{brand.PortalName}: {customer.DisplayName} - {L["new files uploaded"]}";
        var now = clock.GetUtcNow();
        var line = "- " + BrandedEmail.Plain(fileName) + " (" + Uploads.UploadService.FormatSize(size) + ")"
            + (author.Length > 0 ? " " + L["by {0}", BrandedEmail.Plain(author)] : "")
            + ", " + now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";
        var safeAfter = now + TimeSpan.FromSeconds(15);
        var open = (await db.EmailOutbox
            .Where(m => m.RelatedCustomerId == customer.Id && m.To == manager.Email && m.Subject == subject
                     && m.Status == EmailStatus.Pending && m.Attempts == 0 && !m.BodyProtected)
            .ToListAsync(ct))
            .Where(m => m.NextAttemptAt > safeAfter && m.BodyText.Split('\n').Count(l => l.StartsWith("- ")) < MaxFilesPerEmail)
            .OrderBy(m => m.CreatedAt)
            .FirstOrDefault();
        var noteBlock = note is null ? "" : NoteBlock(note, author);
        if (open != null)
        {
            open.BodyText += "\n" + line;
            if (noteBlock.Length > 0 && !open.BodyText.Contains(noteBlock))
                open.BodyText += "\n" + noteBlock;
            return;
        }

        db.EmailOutbox.Add(new EmailOutboxMessage
        {
            Id = Guid.NewGuid(),
            Kind = EmailKind.StaffNotification,
            To = manager.Email,
            Subject = subject,
            BodyText = CustomerLine(customer) + L["The customer uploaded these files in the portal:"]
                + (customer.SharePointFolderUrl is { Length: > 0 } folder ? " " + folder : "") + "\n\n" + line
                + (noteBlock.Length > 0 ? "\n" + noteBlock : ""),
            Language = language,
            RelatedCustomerId = customer.Id,
            Status = EmailStatus.Pending,
            CreatedAt = now,
            NextAttemptAt = now + UploadBatchWindow,
        });
    }

    /// <summary>The note as the outbox will read it back.</summary>
    private string NoteBlock(UploadNote note, string author)
        => "\n" + L["Message from {0} with the files below:", string.IsNullOrWhiteSpace(author) ? L["the customer"].Value : author]
            + "\n" + BrandedEmail.Quote(note.Text);

    private string CustomerLine(Customer customer)
        => (customer.Reference is { Length: > 0 } r
               ? L["Customer: {0} (your reference: {1})", customer.DisplayName, r]
               : L["Customer: {0}", customer.DisplayName])
           + "\n";

    /// <summary>
    /// Turns one recorded change ("Street: old -> new") into the recipient's language. The
    /// field names and the yes/no toggles are translation keys here, and the
    /// values the customer typed pass through untouched. Strings this build does not recognise
    /// are sent as they are.
    /// </summary>
    private string TranslateChange(string change)
    {
        // The whole change string is tried as a key first, for fixed messages that have a full
        // translation.
        if (!L[change].ResourceNotFound)
            return L[change];
        var i = change.IndexOf(": ", StringComparison.Ordinal);
        // With no ": " separator, or one at position 0 (an empty field name), the text is sent
        // unchanged.
        if (i <= 0)
            return change;
        // The split is at the first ": ". For "Street: Main 1 -> Main 2" the field is "Street" and
        // the value is "Main 1 -> Main 2".
        var field = change[..i];
        var value = change[(i + 2)..];
        // Only the fixed " (deleted)" suffix is translated. The customer's typed value before it
        // stays as typed.
        if (value.EndsWith(" (deleted)", StringComparison.Ordinal))
            value = value[..^" (deleted)".Length] + " " + L["(deleted)"];
        if (field == "Status")
            value = StatusValuePattern.Replace(value, m => "'" + L[m.Groups[1].Value] + "'");
        if (field is "Employer" or "Landlord" or "ZZP")
            value = YesNoPattern.Replace(value, m => "'" + L[m.Groups[1].Value] + "'");
        // A field name with no translation keeps its recorded name.
        return (L[field].ResourceNotFound ? field : L[field]) + ": " + value;
    }

    /// <summary>
    /// Only a stored value of exactly "false" turns the feature off. A missing row, or any other
    /// value, leaves it on.
    /// </summary>
    private async Task<bool> IsOffAsync(string key, CancellationToken ct)
        => await db.Settings.AsNoTracking().Where(s => s.Key == key).Select(s => s.Value).SingleOrDefaultAsync(ct) == "false";

    /// <summary>
    /// Sends the secure-link email for an invitation. The invitation must already be stored, so
    /// the caller can remove it again if the mail cannot be queued.
    /// </summary>
    public async Task QueueInvitationAsync(Invitation invitation, string link, CancellationToken ct = default)
    {
        var brand = (await branding.GetAsync(ct)).Settings;
        var inviter = await db.Users.AsNoTracking().Where(u => u.Id == invitation.CreatedByUserId).Select(u => u.DisplayName)
            .SingleOrDefaultAsync(ct);
        var customer = invitation.CustomerId is { } customerId
            ? await db.Customers.AsNoTracking().Include(c => c.AccountManager).SingleOrDefaultAsync(c => c.Id == customerId, ct)
            : null;
        // Their own language, else the customer's, else the portal's.
        var language = await languages.ForAsync(ct, invitation.Language, customer?.PreferredLanguage);
        using var _ = CultureScope.Use(language);
        var manager = customer?.AccountManager;
        var now = clock.GetUtcNow();
        var body = InvitationText(invitation.Kind, invitation.DisplayName, invitation.Email,
            brand.CompanyName, brand.PortalName, inviter,
            manager is { IsActive: true } ? manager : null,
            link, invitation.ExpiresAt, TimeZoneInfo.Local, L);
        // Protected: the body puts a sign-in link in the outbox table, so it is stored encrypted
        // with the portal's data protection keys.
        db.EmailOutbox.Add(new EmailOutboxMessage
        {
            Id = Guid.NewGuid(),
            Kind = EmailKind.Invitation,
            To = invitation.Email,
            Subject = brand.CompanyName is { } cn
                ? L["Your invitation to {0} from {1}", brand.PortalName, cn]
                : L["Your invitation to {0}", brand.PortalName],
            BodyText = protection.CreateProtector("CustomerPortal.EmailBody.v1").Protect(body),
            BodyProtected = true,
            Language = language,
            RelatedCustomerId = invitation.CustomerId,
            RelatedInvitationId = invitation.Id,
            Status = EmailStatus.Pending,
            CreatedAt = now,
            NextAttemptAt = now,
        });
    }

    /// <summary>
    /// The invitation's text in the recipient's language: who invites her, the link, how signing
    /// up works, for whom and until when the link is valid, her advisor when there is one, and a
    /// warning that nobody will ask for her password.
    /// </summary>
    public static string InvitationText(InvitationKind kind, string name, string email, string? companyName,
        string portalName, string? inviter, AccountManager? manager, string link, DateTimeOffset expires,
        TimeZoneInfo timeZone, IStringLocalizer L)
    {
        var company = Plain(companyName);
        // When both names are present: "Anna from Acme". With only one, that one is used. With
        // neither, the translated "We" is used.
        var from = Plain(inviter) is { Length: > 0 } who
            ? company.Length > 0 ? L["{0} from {1}", who, company].Value : who
            : company.Length > 0 ? company : L["We"].Value;
        // The same fallback without the inviter's name, for sentences that name the receiving
        // organisation.
        var who_from = company.Length > 0 ? company : L["us"].Value;
        var what = Plain(portalName);
        var opening = kind switch
        {
            InvitationKind.Admin => L["{0} has invited you to {1} as an administrator. You will manage customers, advisors and the portal's settings.", from, what],
            InvitationKind.Manager => L["{0} has invited you to {1} as an advisor. You will add and look after your own customers and invite their contacts.", from, what],
            InvitationKind.External => L["{0} has invited you to {1}, to receive secure messages from {2}. After signing in you only see the messages sent to you.", from, what, who_from],
            _ => L["{0} has invited you to {1}, the secure portal for sending files to {2}. Files you upload there are stored safely at {2} instead of travelling by email.", from, what, who_from],
        };
        // The expiry is shown in the given zone. The caller passes the server's local zone, not
        // the recipient's.
        var local = TimeZoneInfo.ConvertTime(expires, timeZone);
        var offset = local.Offset;
        // The date pattern itself is a translation key, so each language orders day, month and
        // year its own way.
        var date = local.ToString(L["d MMMM yyyy 'at' HH:mm"], Localization.LocalizerCulture.FormatCulture(L))
                   + $" (UTC{(offset < TimeSpan.Zero ? "-" : "+")}{offset:hh\\:mm})";
        var site = new Uri(link).GetLeftPart(UriPartial.Authority) + "/";
        var text = new StringBuilder()
            .Append(L["Hello {0},", Plain(name)]).Append("\n\n")
            .Append(opening).Append("\n\n")
            .Append(BrandedEmail.Button(L["Accept the invitation"], link)).Append("\n\n")
            .Append(L["How it works:"]).Append('\n')
            .Append(L["1. Select Accept the invitation."]).Append('\n')
            .Append(L["2. Choose a password."]).Append('\n')
            .Append(L["3. Set up two-step sign-in with an authenticator app on your phone, such as Microsoft Authenticator or Google Authenticator. This takes about two minutes."]).Append('\n')
            .Append(L["After that you sign in at {0}", site]).Append("\n\n")
            .Append(L["This invitation is personal: it is for {0} only, works once and is valid until {1}.", Plain(email), date]).Append("\n\n");
        // The contact sentence is left out when there is no active advisor.
        if (manager is not null)
            text.Append(L["Questions? Reply to this email or contact your advisor, {0} ({1}).", Plain(manager.DisplayName), Plain(manager.Email)]).Append("\n\n");
        text.Append(L["{0} will never ask for your password or sign-in code by email or phone.", company.Length > 0 ? company : L["We"].Value]).Append(' ')
            .Append(L["Not expecting this invitation? Then you can ignore this email: no account is created without the link."]).Append("\n\n")
            .Append(L["Button not working? Copy this address into your browser:"]).Append('\n').Append(link);
        return text.ToString();
    }

    /// <summary>
    /// Drops control characters, so a line break typed into a name cannot change the layout of
    /// the mail.
    /// </summary>
    private static string Plain(string? value)
        => new(((value ?? "").Where(c => !char.IsControl(c))).ToArray());

    /// <summary>
    /// Sends a one-time "set up two-step sign-in again" link to the user's own inbox. Unlike
    /// <see cref="QueueInvitationAsync"/> this is for somebody who <em>already has</em> an account,
    /// so it goes to that account's own address.
    /// </summary>
    public async Task QueueTwoFactorResetAsync(AppUser user, string link, CancellationToken ct = default)
    {
        // An account without an address gets no reset mail, and the caller is not told.
        if (string.IsNullOrEmpty(user.Email))
            return;
        var language = await languages.ForAsync(ct, user.Language);
        using var _ = CultureScope.Use(language);
        var portal = (await branding.GetAsync(ct)).Settings.PortalName;
        var now = clock.GetUtcNow();
        // The display name is not passed through Plain here, unlike in the invitation.
        var body = L["Hello {0},", user.DisplayName] + "\n\n"
            + L["The two-factor sign-in for your {0} account was reset on {1} UTC.", portal, now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)] + "\n\n"
            + L["Select the button, enter your password and set up your authenticator app again:"] + "\n"
            + BrandedEmail.Button(L["Set up two-step sign-in"], link) + "\n\n"
            + L["The link works once and expires after 24 hours."] + "\n"
            + L["If you did not ask for this, contact your advisor right away."] + "\n\n"
            + L["Button not working? Copy this address into your browser:"] + "\n" + link;
        db.EmailOutbox.Add(new EmailOutboxMessage
        {
            Id = Guid.NewGuid(), Kind = EmailKind.TwoFactorReset, To = user.Email,
            Subject = L["{0}: your two-factor sign-in was reset", portal],
            BodyText = protection.CreateProtector("CustomerPortal.EmailBody.v1").Protect(body), BodyProtected = true,
            Language = language,
            RelatedCustomerId = user.CustomerId,
            Status = EmailStatus.Pending, CreatedAt = now, NextAttemptAt = now,
        });
    }

}
