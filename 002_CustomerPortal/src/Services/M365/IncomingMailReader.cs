using System.Globalization;
using System.Net;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Uploads;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace CustomerPortal.Services.M365;

/// <summary>
/// Leest de inbox van de mailbox van de portal en koppelt ieder nieuw bericht op grond van het
/// afzenderadres aan één klant.
///
/// <para>Bij een koppeling gaan de bijlagen naar de eigen documenten van de klant
/// (<c>UploadedByStaff = false</c>) en krijgt de accountmanager een melding. Past het adres niet
/// bij precies één klant met een bevestigd adres, dan blijft het bericht als <c>UnknownSender</c>
/// staan, met de mogelijke klanten erbij, tot een medewerker het koppelt of negeert.</para>
///
/// <para>Een automatische afzender zoals MAILER-DAEMON krijgt het status <c>Ignored</c>
/// zonder terugmelding. Verwerkte berichten kunnen naar het mapje <c>Verwerkd</c> worden
/// verplaatst; dat vraagt de toestemming Mail.ReadWrite.</para>
/// </summary>
public class IncomingMailReader(
    AppDbContext db,
    GraphConnector connector,
    MicrosoftSettingsStore settingsStore,
    StaffUploadService uploads,
    AuditLog audit,
    BrandingCache branding,
    LanguageSettings languages,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L,
    ILogger<IncomingMailReader> logger)
{
    /// <summary>Zet het inlezen uit zonder de instellingen aan te raken.</summary>
    public const string EnabledKey = "IncomingMail:Enabled";

    /// <summary>
    /// Of verwerkte berichten naar het mapje <see cref="FolderName"/> worden verplaatst. Daarvoor
    /// is de toestemming Mail.ReadWrite nodig; staat standaard uit.
    /// </summary>
    public const string MoveKey = "IncomingMail:MoveHandled";

    /// <summary>Het moment van de eerste poging; eerder ontvangen berichten worden niet ingelezen.</summary>
    public const string StartedAtKey = "IncomingMail:StartedAt";

    /// <summary>Id van het mapje <see cref="FolderName"/>.</summary>
    public const string FolderIdKey = "IncomingMail:FolderId";

    public const string LastPassKey = "IncomingMail:LastPass";
    public const string FolderName = "Verwerkd";

    /// <summary>Aantal berichten per opgehaalde pagina.</summary>
    public const int BatchSize = 20;

    /// <summary>Maximale lengte van de bewaarde tekst van een bericht.</summary>
    public const int MaxBodyLength = 20_000;

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, so JSON written with these
    /// options reads back with them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly Dictionary<string, string> Prefer = new()
    {
        // Alleen immutable ids blijven gelijk wanneer een bericht naar een ander mapje wordt verplaatst.
        ["Prefer"] = "outlook.body-content-type=\"text\", IdType=\"ImmutableId\"",
    };

    /// <summary>Domeinen van publieke maildiensten; die gelden nooit als domein van het kantoor.</summary>
    public static readonly HashSet<string> PublicMailDomains = new(StringComparer.Ordinal)
    {
        "gmail.com", "googlemail.com", "outlook.com", "outlook.nl", "hotmail.com", "hotmail.nl",
        "live.com", "live.nl", "msn.com", "icloud.com", "me.com", "mac.com", "yahoo.com",
        "yahoo.nl", "aol.com", "gmx.com", "gmx.net", "proton.me", "protonmail.com",
        "ziggo.nl", "kpnmail.nl", "kpnplanet.nl", "planet.nl", "home.nl", "hetnet.nl",
        "xs4all.nl", "casema.nl", "chello.nl", "upcmail.nl", "telfort.nl", "tele2.nl",
        "online.nl", "zeelandnet.nl", "quicknet.nl", "caiway.nl", "solcon.nl",
    };

    /// <summary>
    /// Any value other than "false" counts as enabled, including a missing setting. Moving, by
    /// contrast, needs exactly "true".
    /// </summary>
    public async Task<bool> EnabledAsync(CancellationToken ct = default) =>
        await settingsStore.GetValueAsync(EnabledKey, ct) is not "false";

    public async Task SetEnabledAsync(bool on, Guid userId, CancellationToken ct = default)
    {
        if (await settingsStore.SetAsync(EnabledKey, on ? "true" : "false", userId, ct))
            audit.Add("incoming_mail.setting_changed", newValue: new { on });
        await db.SaveChangesAsync(ct);
    }

    public async Task<bool> MovesHandledAsync(CancellationToken ct = default) =>
        await settingsStore.GetValueAsync(MoveKey, ct) is "true";

    public async Task SetMovesHandledAsync(bool move, Guid userId, CancellationToken ct = default)
    {
        if (await settingsStore.SetAsync(MoveKey, move ? "true" : "false", userId, ct))
            audit.Add("incoming_mail.setting_changed", newValue: new { moveHandled = move });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Het moment van de eerste poging; wordt bij de eerste keer vastgelegd.</summary>
    private async Task<DateTimeOffset> StartedAtAsync(CancellationToken ct)
    {
        // The value is written with the "o" format, so it parses back with its offset. An
        // unreadable value is replaced by the current time.
        if (DateTimeOffset.TryParse(await settingsStore.GetValueAsync(StartedAtKey, ct),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at))
            return at;

        at = clock.GetUtcNow();
        await settingsStore.SetAsync(StartedAtKey, at.ToString("o", CultureInfo.InvariantCulture), null, ct);
        await db.SaveChangesAsync(ct);
        return at;
    }

    /// <summary>De uitkomst van de laatste ronde, zoals die in de instellingen is bewaard.</summary>
    public async Task<IncomingMailPass?> LastPassAsync(CancellationToken ct = default)
    {
        string? raw = await settingsStore.GetValueAsync(LastPassKey, ct);
        try
        {
            // A missing or corrupt stored value gives null rather than an exception.
            return string.IsNullOrEmpty(raw) ? null : JsonSerializer.Deserialize<IncomingMailPass>(raw, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Eén ronde: leest de nieuwe berichten uit de inbox en verwerkt ze. Geeft <c>null</c> als het
    /// inlezen uit staat of Microsoft 365 niet gekoppeld is.
    /// </summary>
    public async Task<IncomingMailPass?> RunAsync(CancellationToken ct = default)
    {
        if (!await EnabledAsync(ct))
            return null;

        // If there is no connection, nothing is read and no last pass is stored, so the previous
        // LastPass stays.
        GraphConnection connection;
        try { connection = await connector.ConnectAsync(ct); }
        catch (GraphNotReadyException) { return null; }
        catch (Azure.Identity.AuthenticationFailedException) { return null; }

        var mailbox = connection.Settings.SenderMailbox.Trim();
        var box = Uri.EscapeDataString(mailbox);

        int read = 0, linked = 0, unknown = 0;
        string? problem = null;
        try
        {
            bool move = await MovesHandledAsync(ct);
            string? folderId = move ? await FolderAsync(connection.Graph, box, ct) : null;

            // Zonder verplaatsen blijven verwerkte berichten in de inbox: lees dan pas vanaf het
            // nieuwste bekende bericht, of vanaf de eerste poging.
            DateTimeOffset? after = folderId is not null
                ? null
                : await db.IncomingMails.AsNoTracking().OrderByDescending(m => m.ReceivedAt)
                    .Select(m => (DateTimeOffset?)m.ReceivedAt).FirstOrDefaultAsync(ct)
                  ?? await StartedAtAsync(ct);

            var page = await InboxAsync(connection.Graph, box, after, strict: false, ct);
            var (handledInPage, seenInPage) = await HandleBatchAsync(page);

            // Een volle pagina zonder één nieuw bericht: die berichten hebben allemaal dezelfde
            // ontvangsttijd. Lees dan verder vanaf het moment daarna.
            if (after.HasValue && handledInPage == 0 && seenInPage >= BatchSize)
            {
                var later = await InboxAsync(connection.Graph, box, after, strict: true, ct);
                await HandleBatchAsync(later);
            }

            // Aantal nieuw verwerkte en aantal bekeken berichten van een pagina.
            async Task<(int Handled, int Seen)> HandleBatchAsync(JsonElement messages)
            {
                int handled = 0, seen = 0;
                foreach (var message in messages.GetProperty("value").EnumerateArray())
                {
                    seen++;
                    var status = await ProcessAsync(connection, box, mailbox, folderId, message, ct);
                    if (status is not null)
                    {
                        handled++;
                        read++;
                        if (status == IncomingMailStatus.Linked) linked++;
                        if (status == IncomingMailStatus.UnknownSender) unknown++;
                    }
                }
                return (handled, seen);
            }
        }
        catch (GraphException ex) when (ex.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // 401 and 403 are reported as missing mailbox permission rather than as a general
            // failure.
            problem = L["The portal may not read its mailbox {0} yet. Do the Exchange step on Settings > Microsoft 365; Exchange can take up to two hours after that.", mailbox];
        }
        catch (GraphException ex)
        {
            logger.LogWarning("Reading the portal's mailbox failed: {Status} {Code}", ex.Status, ex.Code);
            problem = L["Microsoft 365 did not return the emails: {0}", ex.Message];
        }

        var result = new IncomingMailPass(clock.GetUtcNow(), read, linked, unknown, problem);
        // The pass is stored even when a problem occurred. The counts then include the messages
        // handled before the error.
        await settingsStore.SetAsync(LastPassKey, JsonSerializer.Serialize(result, Json), null, ct);
        await db.SaveChangesAsync(ct);
        return result;
    }

    private async Task<JsonElement> InboxAsync(GraphClient graph, string box, DateTimeOffset? after, bool strict, CancellationToken ct)
    {
        // The filter has whole-second precision. With "ge", the messages from the last known
        // second are read again; the duplicate check in ProcessAsync skips them, so none is lost
        // at a second boundary.
        string filter = after is null
            ? ""
            : "&$filter=receivedDateTime " + (strict ? "gt" : "ge") + " "
              + after.Value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        // Oudste eerst, zodat de voortgang op de ontvangsttijd kan doorlopen.
        return await graph.GetAsync(
            $"users/{box}/mailFolders/inbox/messages?$select=id,internetMessageId,subject,from,receivedDateTime,hasAttachments,body,internetMessageHeaders{filter}&$orderby=receivedDateTime&$top={BatchSize}",
            Prefer, ct);
    }

    private async Task<IncomingMailStatus?> ProcessAsync(
        GraphConnection connection, string box, string mailbox, string? folderId, JsonElement message, CancellationToken ct)
    {
        string id = message.GetProperty("id").GetString()!;
        string? internetId = Str(message, "internetMessageId");

        // A message counts as known by its Graph id or by its internet message id, so the same
        // mail is not stored twice. It returns null so the pass does not count it, but it is still
        // moved.
        if (await db.IncomingMails.AsNoTracking()
                .Where(m => m.MessageId == id || internetId != null && m.InternetMessageId == internetId)
                .Select(m => (IncomingMailStatus?)m.Status)
                .FirstOrDefaultAsync(ct) is { } existing)
        {
            // Al eerder verwerkt; alleen nog verplaatsen als dat aan staat.
            await MoveAsync(connection.Graph, box, id, folderId, ct);
            return null;
        }

        JsonElement sender = message.TryGetProperty("from", out var fromElement)
            && fromElement.TryGetProperty("emailAddress", out var emailAddress)
                ? emailAddress
                : default;
        // Spaces are removed from the address; FromAddress is also lower-cased before storing.
        string from = SenderAuthentication.Clean(Str(sender, "address"))
            .Replace(" ", "", StringComparison.Ordinal);
        var cleanName = SenderAuthentication.Clean(Str(sender, "name"));
        var fromName = cleanName is { Length: > 0 } ? cleanName : null;
        var body = message.TryGetProperty("body", out var b) ? Str(b, "content") ?? "" : "";

        // An internet message id longer than 400 characters is not stored, so only the Graph id
        // can find that mail again.
        var mail = new IncomingMail
        {
            Id = Guid.NewGuid(),
            MessageId = id,
            InternetMessageId = internetId is { Length: <= 400 } ? internetId : null,
            FromAddress = Cut(from.ToLowerInvariant(), 320),
            FromName = fromName is null ? null : Cut(LayoutVariants.WithoutBsn(fromName), 200),
            Subject = Cut(LayoutVariants.WithoutBsn(SenderAuthentication.Clean(Str(message, "subject"))), 500),
            BodyText = Cut(LayoutVariants.WithoutBsn(body.Replace("\r\n", "\n").Trim()), MaxBodyLength),
            ReceivedAt = DateTimeOffset.TryParse(Str(message, "receivedDateTime"),
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var received)
                ? received : clock.GetUtcNow(),
            CreatedAt = clock.GetUtcNow(),
            SenderCheck = SenderAuthentication.Evaluate(message),
        };

        var attachments = message.TryGetProperty("hasAttachments", out var hasAttachments)
            && hasAttachments.ValueKind == JsonValueKind.True
                ? await AttachmentListAsync(connection.Graph, box, id, ct)
                : new List<AttachmentInfo>();
        mail.AttachmentCount = attachments.Count;

        if (IsAutomatic(mail.FromAddress, mailbox))
        {
            mail.Status = IncomingMailStatus.Ignored;
            // For automatic mail the body is not kept, and no client matching is done.
            mail.BodyText = "";
            mail.HandledAt = clock.GetUtcNow();
            mail.HandledByName = "portal";
            db.IncomingMails.Add(mail);
            audit.Add("incoming_mail.ignored_automatic", entityType: "IncomingMail", entityKey: mail.Id.ToString(),
                newValue: new { mail.FromAddress, mail.Subject });
            await db.SaveChangesAsync(ct);
            await MoveAsync(connection.Graph, box, id, folderId, ct);
            return mail.Status;
        }

        var match = await MatchAsync(mail.FromAddress, ct);
        var customers = match.Customers;
        Guid? userId = match.UserId;

        // The order sets which reason wins. A failed sender check holds the mail even for an
        // office domain or a single confirmed match. An office domain holds it before the
        // unconfirmed case is looked at.
        mail.HoldReason = mail.SenderCheck == IncomingMailSenderCheck.Failed
            ? IncomingMailHoldReason.SenderNotVerified
            : match.OfficeDomain
                ? IncomingMailHoldReason.OfficeDomain
                : customers.Count == 0 && match.Candidates.Count > 0 && match.UnconfirmedOnly
                    ? IncomingMailHoldReason.AddressNotConfirmed
                    : IncomingMailHoldReason.None;

        // Automatic linking needs exactly one confirmed, non-archived client and no hold reason.
        // Zero or several clients leave the mail for staff.
        if (customers.Count == 1 && mail.HoldReason == IncomingMailHoldReason.None)
        {
            mail.Status = IncomingMailStatus.UnknownSender;
            mail.CandidateCustomerIds = customers[0].ToString();
            db.IncomingMails.Add(mail);
            // The mail row is saved before the attachments are fetched, held for staff with the
            // client as candidate, so a failure while downloading leaves it for staff. It becomes
            // Linked once the attachments are done.
            await db.SaveChangesAsync(ct);

            var customer = await db.Customers.SingleAsync(c => c.Id == customers[0], ct);
            await LinkAttachmentsAsync(connection, box, mail, customer, attachments, userId, ct);
            mail.Status = IncomingMailStatus.Linked;
            mail.CustomerId = customers[0];
            mail.CandidateCustomerIds = null;
            mail.HandledAt = clock.GetUtcNow();
            mail.HandledByName = "portal";
            audit.Add("incoming_mail.linked", customer.Id, "IncomingMail", mail.Id.ToString(),
                new { mail.FromAddress, mail.Subject, mail.AttachmentCount, by = "sender address", checkedBy = mail.SenderCheck.ToString() });
            await QueueAdvisorEmailAsync(customer, mail, ct);
        }
        else
        {
            // Blijft staan voor een medewerker, met de mogelijke klanten erbij.
            mail.Status = IncomingMailStatus.UnknownSender;
            // Held mail lists both the automatic matches and the candidates, each once. The list
            // is cut at 2000 characters, so with many clients the last id can be cut off.
            var candidates = customers.Concat(match.Candidates).Distinct().ToList();
            mail.CandidateCustomerIds = candidates.Count == 0 ? null
                : Cut(string.Join(',', candidates), 2000);
            db.IncomingMails.Add(mail);
            audit.Add("incoming_mail.unknown_sender", entityType: "IncomingMail", entityKey: mail.Id.ToString(),
                newValue: new
                {
                    mail.FromAddress, mail.Subject, mail.AttachmentCount, candidates = candidates.Count,
                    reason = mail.HoldReason.ToString(), checkedBy = mail.SenderCheck.ToString(),
                });
        }

        await db.SaveChangesAsync(ct);
        await MoveAsync(connection.Graph, box, id, folderId, ct);
        return mail.Status;
    }

    private static async Task<List<AttachmentInfo>> AttachmentListAsync(GraphClient graph, string box, string messageId, CancellationToken ct)
    {
        // Only real file attachments are taken. Inline images and item or reference attachments
        // are left out.
        var page = await graph.GetAsync($"users/{box}/messages/{Uri.EscapeDataString(messageId)}/attachments?$select=id,name,contentType,size,isInline", Prefer, ct);
        return page.GetProperty("value").EnumerateArray()
            .Where(a => Str(a, "@odata.type") == "#microsoft.graph.fileAttachment"
                        && !(a.TryGetProperty("isInline", out var inline) && inline.ValueKind == JsonValueKind.True))
            .Select(a => new AttachmentInfo(a.GetProperty("id").GetString()!, Str(a, "name") ?? "attachment"))
            .ToList();
    }

    /// <summary>Neemt de bijlagen over en vult de uitkomst per stuk in de mail uit.</summary>
    private async Task LinkAttachmentsAsync(GraphConnection connection, string box, IncomingMail mail, Customer customer,
        List<AttachmentInfo> attachments, Guid? userId, CancellationToken ct)
    {
        if (attachments.Count == 0)
            return;

        // Geen medewerker bekend, dan op naam van de accountmanager.
        Guid uploaderId = userId ?? await db.AccountManagers.AsNoTracking()
            .Where(m => m.Id == customer.AccountManagerId)
            .Select(m => m.UserId).SingleOrDefaultAsync(ct) ?? Guid.Empty;
        string senderName = mail.FromName is { Length: > 0 } name ? name : mail.FromAddress;
        string note = Cut(L["Email from {0}: {1}", mail.FromAddress, mail.Subject].Value, 1000);

        var results = new List<AttachmentOutcome>();
        Guid? noteId = null;
        foreach (var attachment in attachments)
        {
            var bytes = await connection.Graph.GetBytesAsync(
                $"users/{box}/messages/{Uri.EscapeDataString(mail.MessageId)}/attachments/{Uri.EscapeDataString(attachment.Id)}/$value",
                50 * 1024 * 1024, ct);
            // A null result means the file is over the 50 MB limit. It is recorded as not saved
            // and the loop goes on with the next attachment.
            if (bytes is null)
            {
                results.Add(new(attachment.Name, null, L["The file is larger than the limit of {0}.", UploadService.FormatSize(50L * 1024 * 1024)]));
                continue;
            }

            var (content, _) = bytes.Value;
            using var stream = new MemoryStream(content);
            IFormFile file = new FormFile(stream, 0, content.Length, "file", attachment.Name);

            var added = await uploads.AddFileAsync(customer, uploaderId, senderName, file,
                category: null, year: null, note, noteId, ct, source: "mail");

            // The first upload that creates a note passes its id to the next ones, so all
            // attachments of one mail share that note.
            noteId ??= added.NoteId;
            results.Add(new(added.FileName, added.UploadId, added.Error));

            if (added.UploadId is { } uploadId)
            {
                var upload = await db.Uploads.SingleOrDefaultAsync(u => u.Id == uploadId, ct);
                // The flag is set on the tracked upload and saved together with AttachmentResults
                // below.
                if (upload is not null) upload.UploadedByStaff = false; // dit komt van de klant, niet van het kantoor
            }
        }

        // The JSON is cut at 8000 characters. A cut result no longer parses, so the notification
        // then leaves the attachment list out.
        mail.AttachmentResults = Cut(JsonSerializer.Serialize(results, Json), 8000);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Zoekt de klanten bij een afzenderadres. Bevestigde adressen (de login van een klant, zijn
    /// lidmaatschappen, rollen en eigen persoon, en bevestigde bedrijfsadressen) koppelen
    /// automatisch; andere treffers worden alleen kandidaat. Een adres op een domein van het
    /// kantoor koppelt nooit automatisch.
    /// </summary>
    public async Task<MailMatch> MatchAsync(string address, CancellationToken ct = default)
    {
        string lower = address.Trim().ToLowerInvariant();
        // Input without an '@' returns an empty match, which leads to UnknownSender with no
        // candidates.
        if (lower.Length == 0 || !lower.Contains('@'))
            return new MailMatch([], null, [], false, false);
        // Users are compared on NormalizedEmail, which holds the upper-case form.
        string upper = lower.ToUpperInvariant();
        var today = DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);

        var confirmedAddresses = new HashSet<Guid>();
        var unconfirmedAddresses = new HashSet<Guid>();

        // 1. Actieve logins van klanten met dit adres.
        var users = await db.Users.AsNoTracking()
            .Where(u => u.UserType == UserType.Customer && u.IsActive && u.NormalizedEmail == upper)
            .Select(u => new { u.Id, u.PersonId, u.CustomerId }).ToListAsync(ct);
        var userIds = users.Select(u => u.Id).ToList();
        confirmedAddresses.UnionWith(users.Where(u => u.CustomerId.HasValue).Select(u => u.CustomerId!.Value));
        confirmedAddresses.UnionWith(
            await db.CustomerMemberships.AsNoTracking()
                .Where(m => userIds.Contains(m.UserId))
                .Select(m => m.CustomerId).ToListAsync(ct));

        var loginPersons = users.Where(u => u.PersonId.HasValue).Select(u => u.PersonId!.Value)
            .Distinct().ToList();
        confirmedAddresses.UnionWith(
            await db.PersonCompanyRoles.AsNoTracking()
                .Where(r => loginPersons.Contains(r.PersonId)
                            && (r.EndDate == null || r.EndDate >= today))
                .Select(r => r.CustomerId).ToListAsync(ct));
        confirmedAddresses.UnionWith(
            await db.Persons.AsNoTracking()
                .Where(p => loginPersons.Contains(p.Id) && p.ClientCustomerId != null)
                .Select(p => p.ClientCustomerId!.Value).ToListAsync(ct));

        // 2. Levende personen met dit adres en hun lopende rollen.
        var personRows = await db.Persons.AsNoTracking()
            .Where(p => p.Email != null && p.Email.ToLower() == lower
                        && p.DateOfDeath == null)
            .Select(p => new { p.Id, p.ClientCustomerId }).ToListAsync(ct);
        var personIds = personRows.Select(p => p.Id).ToList();
        unconfirmedAddresses.UnionWith(personRows.Where(p => p.ClientCustomerId.HasValue)
            .Select(p => p.ClientCustomerId!.Value));
        unconfirmedAddresses.UnionWith(
            await db.PersonCompanyRoles.AsNoTracking()
                .Where(r => personIds.Contains(r.PersonId)
                            && (r.EndDate == null || r.EndDate >= today))
                .Select(r => r.CustomerId).ToListAsync(ct));

        // 3. Bedrijfsadressen; alleen een bevestigd adres telt als bevestigd.
        var companyRows = await db.CompanyProfiles.AsNoTracking()
            .Where(p => p.Email != null && p.Email.ToLower() == lower
                        || p.InvoiceEmail != null && p.InvoiceEmail.ToLower() == lower)
            .Select(p => new
            {
                p.CustomerId, p.Email, p.InvoiceEmail,
                p.MailConfirmedEmail, p.MailConfirmedInvoiceEmail,
            }).ToListAsync(ct);
        foreach (var row in companyRows)
        {
            // A company address counts as confirmed only while the stored confirmed value still
            // equals it. Changing Email or InvoiceEmail therefore turns a former confirmation into
            // a candidate.
            bool confirmed = row.Email?.Trim().ToLowerInvariant() == lower && row.MailConfirmedEmail == lower
                || row.InvoiceEmail?.Trim().ToLowerInvariant() == lower && row.MailConfirmedInvoiceEmail == lower;
            (confirmed ? confirmedAddresses : unconfirmedAddresses).Add(row.CustomerId);
        }

        // Alleen klanten die niet gearchiveerd zijn.
        var all = confirmedAddresses.Concat(unconfirmedAddresses).ToList();
        var customers = await db.Customers.AsNoTracking()
            .Where(c => all.Contains(c.Id) && c.Status != CustomerStatus.Archived)
            .OrderBy(c => c.DisplayName).Select(c => c.Id).ToListAsync(ct);

        // The domain is the part after the last '@', matched against the office domains in lower
        // case.
        bool officeDomain = (await OfficeDomainsAsync(ct)).Contains(lower[(lower.LastIndexOf('@') + 1)..]);
        // On an office domain no client links automatically; every matched client becomes a
        // candidate instead.
        var automatic = officeDomain
            ? new List<Guid>()
            : customers.Where(confirmedAddresses.Contains).ToList();

        var candidates = customers.Where(id => !automatic.Contains(id)).ToList();

        // Alleen een onbevestigd bedrijfsadres en verder niets.
        bool unconfirmedOnly = automatic.Count == 0 && companyRows.Count > 0
            && personRows.Count == 0 && users.Count == 0;
        // A user id is passed on only when exactly one active login has this address, so uploads
        // are never attributed to one of several possible logins.
        return new MailMatch(automatic, users.Count == 1 ? users[0].Id : null, candidates,
            officeDomain, unconfirmedOnly);
    }

    /// <summary>
    /// Domeinen van het kantoor: die van de mailbox van de portal, van medewerkers en van
    /// accountmanagers, zonder publieke maildiensten.
    /// </summary>
    public async Task<HashSet<string>> OfficeDomainsAsync(CancellationToken ct = default)
    {
        var addresses = new List<string> { (await settingsStore.GetAsync(ct)).SenderMailbox };
        addresses.AddRange(await db.Users.AsNoTracking()
            .Where(u => u.UserType != UserType.Customer && u.UserType != UserType.External && u.Email != null)
            .Select(u => u.Email!).ToListAsync(ct));
        addresses.AddRange(await db.AccountManagers.AsNoTracking()
            .Select(m => m.Email).ToListAsync(ct));
        return addresses.Select(a => a?.Trim().ToLowerInvariant())
            .Where(a => a != null && a.Contains('@'))
            .Select(a => a![(a.LastIndexOf('@') + 1)..])
            .Where(d => d.Length > 0 && !PublicMailDomains.Contains(d))
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Koppelt een bericht van een onbekende afzender door een medewerker aan een klant. De
    /// bijlagen gaan naar de eigen documenten van de klant.
    /// </summary>
    public async Task<string?> LinkAsync(Guid mailId, Guid customerId, Guid staffUserId, string staffName,
        CancellationToken ct = default)
    {
        var mail = await db.IncomingMails.SingleOrDefaultAsync(m => m.Id == mailId && m.Status == IncomingMailStatus.UnknownSender, ct);
        var customer = await db.Customers.Include(c => c.AccountManager)
            .SingleOrDefaultAsync(c => c.Id == customerId && c.Status != CustomerStatus.Archived, ct);
        if (mail is null || customer is null)
            return L["This email or client no longer exists."];

        // A mail without attachments is linked without contacting Graph. If fetching the
        // attachments fails, the mail stays UnknownSender.
        if (mail.AttachmentCount > 0)
        {
            GraphConnection connection;
            try { connection = await connector.ConnectAsync(ct); }
            catch (GraphNotReadyException ex) { return ex.Message; }

            var box = Uri.EscapeDataString(connection.Settings.SenderMailbox.Trim());
            try
            {
                var attachments = await AttachmentListAsync(connection.Graph, box, mail.MessageId, ct);
                await LinkAttachmentsAsync(connection, box, mail, customer, attachments, staffUserId, ct);
            }
            catch (GraphException ex)
            {
                logger.LogWarning("Fetching the attachments of incoming mail {MailId} failed: {Status}", mail.Id, ex.Status);
                return L["The attachments could not be fetched from the mailbox: {0}", ex.Message];
            }
        }

        mail.Status = IncomingMailStatus.Linked;
        mail.CustomerId = customer.Id;
        mail.CandidateCustomerIds = null;
        mail.HandledAt = clock.GetUtcNow();
        mail.HandledByUserId = staffUserId;
        mail.HandledByName = staffName;
        audit.Add("incoming_mail.linked", customer.Id, "IncomingMail", mail.Id.ToString(),
            new { mail.FromAddress, mail.Subject, mail.AttachmentCount, by = "staff" }, staffUserId, staffName);
        // De accountmanager die zelf koppelt, hoeft geen melding.
        if (customer.AccountManager.UserId != staffUserId) await QueueAdvisorEmailAsync(customer, mail, ct);
        await db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>Sluit een bericht van een onbekende afzender af zonder het te koppelen.</summary>
    public async Task<bool> IgnoreAsync(Guid mailId, Guid staffUserId, string staffName, CancellationToken ct = default)
    {
        var mail = await db.IncomingMails.SingleOrDefaultAsync(m => m.Id == mailId && m.Status == IncomingMailStatus.UnknownSender, ct);
        if (mail is null) return false;
        mail.Status = IncomingMailStatus.Ignored;
        mail.BodyText = "";
        mail.CandidateCustomerIds = null;
        mail.HandledAt = clock.GetUtcNow();
        mail.HandledByUserId = staffUserId;
        mail.HandledByName = staffName;
        audit.Add("incoming_mail.ignored", entityType: "IncomingMail", entityKey: mail.Id.ToString(),
            newValue: new { mail.FromAddress, mail.Subject }, userId: staffUserId, userDisplayName: staffName);
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Berichten zonder afzender, van de eigen mailbox of van een automatische afzender.
    /// </summary>
    public static bool IsAutomatic(string from, string mailbox)
    {
        // Mail from the portal's own mailbox or with no sender address counts as automatic.
        if (from.Length == 0 || string.Equals(from, mailbox, StringComparison.OrdinalIgnoreCase)) return true;
        var local = from.Split('@')[0];
        return local == "postmaster" || local == "mailer-daemon" || local == "microsoftexchange329e71ec88ae4615bbc36ab6ce41109e";
    }

    private sealed record AttachmentInfo(string Id, string Name);

    /// <summary>
    /// Zet een melding over het gekoppelde bericht voor de accountmanager van de klant in de
    /// uitgaande mail, in de taal van die accountmanager.
    /// </summary>
    private async Task QueueAdvisorEmailAsync(Customer customer, IncomingMail mail, CancellationToken ct)
    {
        var manager = await db.AccountManagers.AsNoTracking().Include(m => m.User)
            .SingleOrDefaultAsync(m => m.Id == customer.AccountManagerId, ct);
        // Een inactieve accountmanager of een zonder adres krijgt geen melding.
        if (manager is null || !manager.IsActive || string.IsNullOrWhiteSpace(manager.Email)) return;
        string language = await languages.ForAsync(ct, manager.User?.Language, manager.Language);

        // All L lookups below resolve in the account manager's language until the scope is
        // disposed.
        using var _ = CultureScope.Use(language);

        string portalName = (await branding.GetAsync(ct)).Settings.PortalName;
        List<AttachmentOutcome> results;
        try
        {
            results = string.IsNullOrEmpty(mail.AttachmentResults)
                ? new List<AttachmentOutcome>()
                : JsonSerializer.Deserialize<List<AttachmentOutcome>>(mail.AttachmentResults, Json) ?? [];
        }
        catch (JsonException)
        {
            // A cut value no longer parses; the notice then goes without the attachment list.
            results = [];
        }

        var lines = new List<string>
        {
            customer.Reference is { Length: > 0 } reference
                ? L["Customer: {0} (your reference: {1})", customer.DisplayName, reference]
                : L["Customer: {0}", customer.DisplayName],
            "",
            L["An email arrived in the portal's mailbox and was linked to this client."],
            L["From: {0}", BrandedEmail.Plain(string.IsNullOrEmpty(mail.FromName) ? mail.FromAddress : $"{mail.FromName} <{mail.FromAddress}>")],
            L["Subject: {0}", BrandedEmail.Plain(mail.Subject)],
            L["Received: {0} UTC", mail.ReceivedAt.UtcDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)],
        };
        if (results.Count > 0)
        {
            lines.Add("");
            lines.Add(L["Attachments (saved with the client's documents):"]);
            lines.AddRange(results.Select(o => "- " + BrandedEmail.Plain(o.Name)
                + (o.Error is null ? "" : " (" + L["not saved: {0}", BrandedEmail.Plain(o.Error)] + ")")));
        }

        if (mail.BodyText.Length > 0)
        {
            lines.Add("");
            // The quoted body is limited to 1500 characters plus an ellipsis, while the stored
            // text can run to MaxBodyLength.
            lines.Add(BrandedEmail.Quote(mail.BodyText.Length > 1500 ? mail.BodyText[..1500] + "..." : mail.BodyText));
        }

        lines.Add("");
        lines.Add(L["The portal does not answer the sender. Reply from your own mailbox if needed."]);

        var now = clock.GetUtcNow();
        db.EmailOutbox.Add(new EmailOutboxMessage
        {
            Id = Guid.NewGuid(),
            Kind = EmailKind.StaffNotification,
            To = manager.Email,
            Subject = $"{portalName}: {customer.DisplayName} - {L["email received"]}",
            BodyText = string.Join("\n", lines),
            Language = language,
            RelatedCustomerId = customer.Id,
            Status = EmailStatus.Pending,
            CreatedAt = now,
            NextAttemptAt = now,
        });
    }

    /// <summary>Id van het mapje waar de portal verwerkte berichten naartoe zet; het wordt aangemaakt als het niet bestaat.</summary>
    private async Task<string?> FolderAsync(GraphClient graph, string box, CancellationToken ct)
    {
        string? stored = await settingsStore.GetValueAsync(FolderIdKey, ct);
        if (!string.IsNullOrEmpty(stored))
        {
            try
            {
                await graph.GetAsync($"users/{box}/mailFolders/{Uri.EscapeDataString(stored)}?$select=id", Prefer, ct);
                return stored;
            }
            catch (GraphException ex) when (ex.Status == HttpStatusCode.NotFound) { }
        }

        // Een mapje met die naam kan al bestaan; dan dat gebruiken.
        var page = await graph.GetAsync($"users/{box}/mailFolders?$filter={Uri.EscapeDataString($"displayName eq '{FolderName}'")}&$select=id", Prefer, ct);
        // If several folders carry the name, the first one returned is used.
        var existing = page.GetProperty("value").EnumerateArray().FirstOrDefault();
        string folderId = existing.ValueKind == JsonValueKind.Object
            ? existing.GetProperty("id").GetString()!
            : (await graph.PostAsync($"users/{box}/mailFolders", new { displayName = FolderName }, ct)).GetProperty("id").GetString()!;
        await settingsStore.SetAsync(FolderIdKey, folderId, null, ct);
        await db.SaveChangesAsync(ct);
        return folderId;
    }

    private async Task MoveAsync(GraphClient graph, string box, string messageId, string? folderId, CancellationToken ct)
    {
        // Without a folder id nothing is moved. A failed move is only logged, so the mail stays in
        // the inbox and is skipped later as already known.
        if (folderId is null) return;
        try
        {
            await graph.PostAsync($"users/{box}/messages/{Uri.EscapeDataString(messageId)}/move", new { destinationId = folderId }, ct);
        }
        catch (GraphException ex)
        {
            logger.LogWarning("Moving incoming mail to {Folder} failed: {Status}", FolderName, ex.Status);
        }
    }

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// The text is cut at exactly max characters, with no ellipsis.
    /// </summary>
    private static string Cut(string text, int max) => text.Length <= max ? text : text[..max];
}
