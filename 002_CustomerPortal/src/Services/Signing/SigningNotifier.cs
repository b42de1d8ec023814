using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Localization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Signing;

/// <summary>
/// Queues the signing mails in the e-mail outbox. Staff mails are only notifications; the customer follows the
/// link to the portal and signs there.
/// <para>
/// Every recipient gets the mail in <i>his</i> language: a signer in his own (or the customer's), a member of
/// staff in the language of his user account. The language is stored with each outbox message.
/// </para>
/// </summary>
public class SigningNotifier(
    AppDbContext db,
    BrandingCache branding,
    LanguageSettings languages,
    IOptions<PortalOptions> options,
    IHttpContextAccessor http,
    TimeProvider clock,
    Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> L)
{
    /// <summary>The usual mail limit (3 MB); above it the signed PDF is stored only and the mail links to the download.</summary>
    public const long MaxAttachmentBytes = 3L << 20;

    /// <summary>Everyone must sign: the mail with the link to the portal signing page.</summary>
    public async Task QueueRequestAsync(SigningRequest request, Customer customer, CancellationToken ct = default)
    {
        var brand = (await branding.GetAsync(ct)).Settings;
        foreach (var signer in request.Signers)
        {
            var to = await SignerAsync(signer, customer, ct);
            // The scope sets the culture for the localizer calls below; it is disposed at the end
            // of each pass, so the next recipient starts from the outer culture.
            using var culture = CultureScope.Use(to.Language);

            var sender = Plain(request.CreatedByName);
            var body = new System.Text.StringBuilder()
                .Append(L["Hello {0},", Plain(to.Name)]).Append("\n\n");
            body.Append(to.IsStaff ? L["{0} asks you to sign \"{1}\" for {2}.", sender, Plain(request.Title), Plain(customer.DisplayName)]
                                   : brand.CompanyName is { } company
                                       ? L["{0} from {1} asks you to sign \"{2}\".", sender, Plain(company), Plain(request.Title)]
                                       : L["{0} asks you to sign \"{1}\".", sender, Plain(request.Title)]);
            body.Append("\n\n");
            if (!string.IsNullOrWhiteSpace(request.Message))
                body.Append(L["Message from {0}:", sender]).Append('\n').Append(Plain(request.Message, keepLines: true)).Append("\n\n");
            // Staff signers sign in the admin area, customers in the portal; the link must match
            // the area the signer can sign in to.
            var path = signer.IsStaff ? "/Admin/Signing/Sign/" + request.Id : "/Portal/Signing/Sign/" + request.Id;
            var link = Link(path);
            body.Append(BrandedEmail.Button(L["Open the document in the portal"], link)).Append("\n\n")
                .Append(L["How to sign: sign in to the portal with your password and authenticator app, open the PDF and read it, type your full name, tick the box and enter a new code from your authenticator app."]).Append("\n\n")
                .Append(L["This link only opens the portal. Nothing is signed until you sign there yourself."]).Append(' ')
                .Append(L["{0} will never ask for your password or sign-in code by email or phone.", Plain(brand.CompanyName) is { Length: > 0 } c ? c : L["We"].Value]).Append("\n\n")
                .Append(L["Button not working? Copy this address into your browser:"]).Append('\n').Append(link);

            Add(to, L["{0}: please sign \"{1}\"", brand.PortalName, Plain(request.Title)], body.ToString(),
                request.CustomerId);
        }
    }

    /// <summary>The sender changed his mind: every signer still asked is told the request is closed.</summary>
    public async Task QueueWithdrawnAsync(SigningRequest request, Customer customer, CancellationToken ct = default)
    {
        var locale = (await branding.GetAsync(ct)).Settings.PortalName;
        // Signers who declined are not told; signers still pending and those who already signed
        // are.
        foreach (var signer in request.Signers.Where(s => s.Status != SignerStatus.Declined))
        {
            var to = await SignerAsync(signer, customer, ct);
            using var culture = CultureScope.Use(to.Language);

            var body = L["Hello {0},", Plain(to.Name)] + "\n\n"
                     + L["{0} withdrew the request to sign \"{1}\". You no longer need to sign it.", Plain(request.WithdrawnByName), Plain(request.Title)];
            if (!string.IsNullOrWhiteSpace(request.WithdrawReason))
                body += "\n\n" + L["Reason: {0}", Plain(request.WithdrawReason, keepLines: true)];
            // Only signers who already signed get this line, since for the others there is no
            // signature to void.
            if (signer.Status == SignerStatus.Signed)
                body += "\n\n" + L["Your signature on it no longer counts: the document will not be completed."];
            Add(to, L["{0}: signing request \"{1}\" withdrawn", locale, Plain(request.Title)], body, request.CustomerId);
        }
    }

    /// <summary>One signer refused: the request is closed, the team sees why.</summary>
    public async Task QueueDeclinedAsync(SigningRequest request, Customer customer, SigningSigner decliner,
        CancellationToken ct = default)
    {
        var locale = (await branding.GetAsync(ct)).Settings.PortalName;
        foreach (var to in await StaffAsync(request, customer, ct))
        {
            // The decliner is skipped when he is also staff, matched by address without case; he
            // already knows he declined.
            if (string.Equals(to.Email, decliner.Email, StringComparison.OrdinalIgnoreCase))
                continue;
            using var culture = CultureScope.Use(to.Language);
            var link = Link("/Admin/Signing/Details/" + request.Id);
            var body = L["Hello {0},", Plain(to.Name)] + "\n\n"
                     + L["{0} ({1}) of {2} declined to sign \"{3}\".", Plain(decliner.Name), Plain(decliner.Email), Plain(customer.DisplayName), Plain(request.Title)] + "\n\n"
                     + L["Reason: {0}", Plain(decliner.DeclineReason, keepLines: true)] + "\n\n"
                     + L["The request is closed. Send a new one when the document has been changed."] + "\n\n"
                     + BrandedEmail.Button(L["View the request"], link);
            Add(to, L["{0}: {1} declined to sign \"{2}\"", locale, Plain(decliner.Name), Plain(request.Title)], body,
                request.CustomerId);
        }
    }

    /// <summary>Everyone signed: staff and the signers get the mail with the signed PDF.</summary>
    public async Task QueueCompletedAsync(SigningRequest request, Customer customer, byte[] signedPdf,
        CancellationToken ct = default)
    {
        var locale = (await branding.GetAsync(ct)).Settings.PortalName;
        // Every signer first (in his own language), then the staff; the same person asked twice is one mail.
        var recipients = new List<Recipient>();
        foreach (var signer in request.Signers)
            recipients.Add(await SignerAsync(signer, customer, ct));
        recipients.AddRange(await StaffAsync(request, customer, ct));
        // 3 << 20 is 3,145,728 bytes; a PDF of exactly that size is still attached, one byte more
        // and every mail only links to the download.
        var attachment = signedPdf.Length <= MaxAttachmentBytes;
        foreach (var group in recipients.GroupBy(r => r.Email, StringComparer.OrdinalIgnoreCase))
        {
            // When a person is both signer and staff, the staff entry wins, so he gets the admin
            // details link and his account language rather than the signer's.
            var to = group.FirstOrDefault(r => r.IsStaff) ?? group.First();
            using var culture = CultureScope.Use(to.Language);

            var link = Link(to.IsStaff ? "/Admin/Signing/Details/" + request.Id : "/Portal/Signing/Sign/" + request.Id);
            var body = new System.Text.StringBuilder()
                .Append(L["Hello {0},", Plain(to.Name)]).Append("\n\n")
                .Append(L["\"{0}\" for {1} has been signed by everyone:", Plain(request.Title), Plain(customer.DisplayName)]).Append('\n');
            foreach (var s in request.Signers.OrderBy(s => s.Order))
                body.Append("- ").Append(L["{0} ({1}), signed {2} UTC", Plain(s.TypedName ?? s.Name), Plain(s.Email), s.SignedAt?.UtcDateTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "-"]).Append('\n');
            body.Append('\n').Append(L["The signed PDF ends with a signing certificate page and carries a digital seal: your PDF reader shows it when the file was changed afterwards."]).Append("\n\n")
                .Append(attachment ? L["The signed PDF is attached. You can also download it from the portal:"]
                                   : L["The signed PDF is larger than 3 MB, so it is not attached. Download it from the portal:"])
                .Append('\n').Append(BrandedEmail.Button(L["Open in the portal"], link));

            var message = Add(to, L["{0}: \"{1}\" has been signed", locale, Plain(request.Title)], body.ToString(),
                request.CustomerId);
            // The attachment is linked to this message's own Id, so every recipient's message
            // carries its own copy of the PDF row.
            if (attachment)
                db.EmailOutboxAttachments.Add(new EmailOutboxAttachment
                {
                    Id = Guid.NewGuid(),
                    MessageId = message.Id,
                    FileName = request.SignedFileName ?? "signed.pdf",
                    ContentType = "application/pdf",
                    Content = signedPdf
                });
        }
    }

    /// <summary>
    /// One person who gets a mail. <see cref="IsStaff"/> picks the portal's admin link and the kind of the mail.
    /// </summary>
    private sealed record Recipient(string Email, string Name, string Language, bool IsStaff);

    /// <summary>One signer, in his own language (the user account's, if he has one).</summary>
    private async Task<Recipient> SignerAsync(SigningSigner signer, Customer customer, CancellationToken ct)
    {
        var user = signer.UserId is { } uid
            ? await db.Users.AsNoTracking().Where(u => u.Id == uid)
                  .Select(u => new { u.Email, u.DisplayName, u.Language }).SingleOrDefaultAsync(ct)
            : null;
        // Staff use only their account language; a customer signer falls back to the customer's
        // preferred language when he has no account language.
        var language = signer.IsStaff
            ? await languages.ForAsync(ct, user?.Language)
            : await languages.ForAsync(ct, user?.Language, customer.PreferredLanguage);
        // The account's address and name take precedence over those stored on the signer; a signer
        // with no account or an unknown UserId keeps the stored values.
        return new Recipient(user?.Email ?? signer.Email, user?.DisplayName ?? signer.Name, language, signer.IsStaff);
    }

    /// <summary>The customer's account manager (when active) and the sender of the request, each in his own language.</summary>
    private async Task<List<Recipient>> StaffAsync(SigningRequest request, Customer customer, CancellationToken ct)
    {
        var recipients = new List<Recipient>();
        var owner = await db.AccountManagers.AsNoTracking().Include(m => m.User)
            .SingleOrDefaultAsync(m => m.Id == customer.AccountManagerId, ct);
        // An inactive or missing account manager gets nothing; the list can then be empty and no
        // staff mail is queued.
        if (owner is { IsActive: true })
            recipients.Add(new Recipient(owner.Email, owner.DisplayName,
                await languages.ForAsync(ct, owner.User?.Language, owner.Language), true));
        // Inactive users and users without an address are left out, so the null-forgiving use of
        // Email below always holds.
        var sender = await db.Users.AsNoTracking()
            .Where(u => u.Id == request.CreatedByUserId && u.IsActive && u.Email != null)
            .Select(u => new { u.Email, u.DisplayName, u.Language }).SingleOrDefaultAsync(ct);
        // The sender is added only when his address differs from the account manager's, so one
        // person in both roles gets one mail.
        if (sender is not null && !recipients.Any(r => string.Equals(r.Email, sender.Email, StringComparison.OrdinalIgnoreCase)))
            recipients.Add(new Recipient(sender.Email!, sender.DisplayName, await languages.ForAsync(ct, sender.Language), true));
        return recipients;
    }

    private EmailOutboxMessage Add(Recipient recipient, string subject, string body, Guid customerId)
    {
        // One timestamp is used for both creation and the first attempt, so the message is due at
        // once.
        var now = clock.GetUtcNow();
        var message = new EmailOutboxMessage
        {
            Id = Guid.NewGuid(),
            Kind = recipient.IsStaff ? EmailKind.StaffNotification : EmailKind.SigningRequest,
            To = recipient.Email,
            Subject = subject.Length <= 300 ? subject : subject[..297] + "...",
            BodyText = body,
            Language = recipient.Language,
            RelatedCustomerId = customerId,
            Status = EmailStatus.Pending,
            CreatedAt = now,
            NextAttemptAt = now
        };
        db.EmailOutbox.Add(message);
        return message;
    }

    private string Link(string path)
    {
        // The owner's own address (PortalOptions.PublicBaseUrl) wins over the address of the request.
        var baseUrl = options.Value.PublicBaseUrl;
        // The request's own scheme, host and base path are used only when no base address is set
        // and an HTTP request is present; otherwise the link stays relative.
        if (string.IsNullOrWhiteSpace(baseUrl) && http.HttpContext?.Request is { } request)
            baseUrl = $"{request.Scheme}://{request.Host}{request.PathBase}";
        // Trailing slashes are trimmed because every path passed in starts with "/".
        return (baseUrl ?? "").TrimEnd('/') + path;
    }

    /// <summary>
    /// Control characters are removed from user text so names and titles cannot break lines in the
    /// subject or body; only newlines survive, and only with keepLines. Null becomes the empty
    /// string.
    /// </summary>
    private static string Plain(string? value, bool keepLines = false) =>
        new((value ?? "").Where(c => !char.IsControl(c) || (keepLines && c == '\n')).ToArray());
}
