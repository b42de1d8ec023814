using System.Text;
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Localization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.DocumentRequests;

// The emails of the document requests: the reminder that documents are needed and the notice that an
// uploaded file was rejected. They go to the person a request is for, or else to the customer's contacts
// with portal login, and as a last resort to the customer's own address. Every address receives a mail
// once, and each recipient reads it in his own language.
public class DocumentRequestEmails(
    AppDbContext db, BrandingCache branding, LanguageSettings languages, PortalLinks links,
    IHttpContextAccessor http, TimeProvider clock, IStringLocalizer<SharedResource> L)
{
    // Adds the reminder mails to the outbox without saving; they are stored with the caller's changes.
    public async Task<int> QueueAsync(
        Customer customer, IReadOnlyList<DocumentRequest> items, DocumentRequestEmailKind kind,
        string baseUrl, CancellationToken ct = default, string? batchTitle = null)
    {
        // An inactive customer or an empty list queues nothing and returns zero.
        if (items.Count == 0 || customer.Status is not CustomerStatus.Active)
            return 0;

        // The person of the first item decides the recipients for the whole list, so the caller
        // passes items of one person.
        var (contacts, forName) = await RecipientsAsync(customer.Id, items[0].PersonId, ct);
        // With nobody to reach, neither branding nor the account manager is loaded.
        if (contacts.Count == 0)
            return 0;

        var brand = (await branding.GetAsync(ct)).Settings;
        var manager = await db.AccountManagers.AsNoTracking()
            .SingleOrDefaultAsync(m => m.Id == customer.AccountManagerId, ct);

        var link = PortalLink(baseUrl);
        var now = clock.GetUtcNow();
        // The outbox message is tied to a batch only when all items share one; items from several
        // batches leave it unlinked, so they never appear in that batch's mail state.
        var batchId = items.Select(i => i.BatchId).Distinct().Count() == 1 ? items[0].BatchId : (Guid?)null;

        foreach (var contact in contacts)
        {
            var culture = await languages.ForAsync(ct, contact.Language, customer.PreferredLanguage);
            // The culture stays in force until the end of this iteration, so every localized
            // string and date below is in this contact's language.
            using var _ = CultureScope.Use(culture);

            // A brand without a visible company name falls back to the localized word for "we".
            var company = Plain(brand.CompanyName) is { Length: > 0 } name ? name : L["We"].Value;
            var body = new StringBuilder()
                .Append(L["Hello {0},", Plain(contact.DisplayName)]).Append("\n\n")
                .Append(kind switch
                {
                    // A person is addressed directly; everyone else reads on the customer's behalf.
                    DocumentRequestEmailKind.DueSoon when contact.IsPerson
                        => L["A friendly reminder: {0} still needs the following documents from you, due soon:", company],
                    DocumentRequestEmailKind.Overdue when contact.IsPerson
                        => L["{0} still needs the following documents from you. The due date has passed:", company],
                    _ when contact.IsPerson => L["{0} asks you for the following documents:", company],
                    DocumentRequestEmailKind.DueSoon
                        => L["A friendly reminder: {0} still needs the following documents from {1}, due soon:", company, Plain(customer.DisplayName)],
                    DocumentRequestEmailKind.Overdue
                        => L["{0} still needs the following documents from {1}. The due date has passed:", company, Plain(customer.DisplayName)],
                    _ => L["{0} asks {1} for the following documents:", company, Plain(customer.DisplayName)],
                }).Append('\n');

            // The title of the request, when it has one.
            if (!string.IsNullOrWhiteSpace(batchTitle))
                body.Append(Plain(batchTitle)).Append('\n');

            // Only readers on the customer's behalf are told whom the documents are for; the
            // person himself is addressed directly.
            if (forName is not null && !contact.IsPerson)
                body.Append(L["These documents are for {0}.", Plain(forName)]).Append('\n');

            string? section = null;
            // Items are sorted by batch and order so that items of one section stand together; a
            // heading is written only where the section changes, and an item without a section
            // keeps the previous one.
            foreach (var item in items.OrderBy(i => i.BatchId).ThenBy(i => i.SortOrder))
            {
                if (item.Section is { } s && s != section)
                    body.Append('\n').Append(Plain(s)).Append('\n');
                section = item.Section;

                body.Append("- ").Append(Plain(item.Title));
                if (item.DueDate is { } due)
                    body.Append(" (").Append(L["due {0}", due.ToString(L["d MMMM yyyy"], LocalizerCulture.FormatCulture(L))]).Append(')');
                if (!string.IsNullOrWhiteSpace(item.Description))
                    body.Append(": ").Append(Plain(item.Description));
                body.Append('\n');
            }

            body.Append('\n').Append(L["Sign in to the portal and upload each document next to its name in the list. Your advisor sees right away what has arrived."]).Append("\n\n")
                .Append(BrandedEmail.Button(L["Open the portal"], link)).Append("\n\n");

            if (manager is not null && manager.IsActive)
                body.Append(L["Questions? Reply to this email or contact your advisor, {0} ({1}).", Plain(manager.DisplayName), Plain(manager.Email)]).Append("\n\n");

            body.Append(L["{0} will never ask for your password or sign-in code by email or phone.", company]).Append("\n\n")
                .Append(L["Button not working? Copy this address into your browser:"]).Append('\n').Append(link);

            var subject = kind switch
            {
                DocumentRequestEmailKind.DueSoon => L["{0}: reminder, documents due soon", brand.PortalName],
                DocumentRequestEmailKind.Overdue => L["{0}: reminder, documents we still need", brand.PortalName],
                _ => L["{0}: documents we need from you", brand.PortalName],
            };

            db.EmailOutbox.Add(new EmailOutboxMessage
            {
                Id = Guid.NewGuid(),
                Kind = kind == DocumentRequestEmailKind.Requested ? EmailKind.DocumentRequest : EmailKind.DocumentReminder,
                To = contact.Email,
                Subject = subject.Value.Length <= 300 ? subject : subject.Value[..297] + "...",
                BodyText = body.ToString(),
                Language = culture,
                RelatedCustomerId = customer.Id,
                RelatedRequestBatchId = batchId,
                Status = EmailStatus.Pending,
                CreatedAt = now,
                NextAttemptAt = now,
            });
        }

        // The count is the number of mails queued, one per distinct address.
        return contacts.Count;
    }

    // The mail for an uploaded file that was rejected: it asks the recipients of the request, chosen as for
    // the reminder above, to upload the document again and gives the reason. Like the reminder, it is
    // added to the outbox without saving.
    public async Task<int> QueueRejectedAsync(
        Customer customer, DocumentRequest item, string fileName, string reason,
        string baseUrl, CancellationToken ct = default)
    {
        if (customer.Status is not CustomerStatus.Active)
            return 0;

        // The rejection notice needs no name of the person, so only the contacts are used; with
        // none, the loop queues nothing and zero is returned.
        var contacts = (await RecipientsAsync(customer.Id, item.PersonId, ct)).Contacts;
        var brand = (await branding.GetAsync(ct)).Settings;

        var link = PortalLink(baseUrl);
        var now = clock.GetUtcNow();

        foreach (var contact in contacts)
        {
            var culture = await languages.ForAsync(ct, contact.Language, customer.PreferredLanguage);
            using var _ = CultureScope.Use(culture);

            var company = Plain(brand.CompanyName) is { Length: > 0 } name ? name : L["We"].Value;
            var body = new StringBuilder()
                .Append(L["Hello {0},", Plain(contact.DisplayName)]).Append("\n\n")
                .Append(L["{0} looked at the file {1} you uploaded for \"{2}\" and needs it again. The reason:", company, Plain(fileName), Plain(item.Title)]).Append("\n\n")
                .Append(Plain(reason)).Append("\n\n")
                .Append(L["Please sign in and upload the document again next to its name in the list."]).Append("\n\n")
                .Append(BrandedEmail.Button(L["Open the portal"], link)).Append("\n\n")
                .Append(L["{0} will never ask for your password or sign-in code by email or phone.", company]).Append("\n\n")
                .Append(L["Button not working? Copy this address into your browser:"]).Append('\n').Append(link);

            var subject = L["{0}: please upload {1} again", brand.PortalName, Plain(item.Title)].Value;

            db.EmailOutbox.Add(new EmailOutboxMessage
            {
                Id = Guid.NewGuid(),
                Kind = EmailKind.DocumentRejected,
                To = contact.Email,
                Subject = subject.Length <= 300 ? subject : subject[..297] + "...",
                BodyText = body.ToString(),
                Language = culture,
                RelatedCustomerId = customer.Id,
                Status = EmailStatus.Pending,
                CreatedAt = now,
                NextAttemptAt = now,
            });
        }

        return contacts.Count;
    }

    // Who the mails of one request reach, and the name of the person the request is for; that name is
    // null for a request of the customer as a whole or when the person has died.
    public async Task<(List<RequestRecipient> Contacts, string? For)> RecipientsAsync(
        Guid customerId, Guid? personId = null, CancellationToken ct = default)
    {
        var all = await RecipientsAsync([(customerId, personId)], ct);

        var forName = personId is { } id
            ? await db.Persons.AsNoTracking()
                .Where(p => p.Id == id && p.DateOfDeath == null)
                .Select(p => p.DisplayName)
                .SingleOrDefaultAsync(ct)
            : null;

        // The key is always present, since the batch overload adds an entry, possibly empty, for
        // every key it is given.
        return (all[(customerId, personId)], forName);
    }

    // The recipients of many requests at once, answered in a few queries rather than a set of queries
    // per request.
    public async Task<Dictionary<(Guid CustomerId, Guid? PersonId), List<RequestRecipient>>> RecipientsAsync(
        IEnumerable<(Guid CustomerId, Guid? PersonId)> keys, CancellationToken ct = default)
    {
        // Duplicate keys are answered once; an empty set makes no query.
        var all = keys.Distinct().ToList();
        var recipients = new Dictionary<(Guid CustomerId, Guid? PersonId), List<RequestRecipient>>();
        if (all.Count == 0)
            return recipients;

        var customerIds = all.Select(k => k.CustomerId).Distinct().ToList();
        var personIds = all.Where(k => k.PersonId is not null).Select(k => k.PersonId!.Value).Distinct().ToList();

        // The contact memberships of those customers as they stand today. A login of the customer that is
        // not among them only holds a stake in the customer and is not reminded.
        var contactLogins = db.ContactMemberships(DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime))
            .Where(m => customerIds.Contains(m.CustomerId));

        // The active portal logins of those customers.
        var logins = (await db.CustomerMemberships.AsNoTracking()
            .Where(m => customerIds.Contains(m.CustomerId)
                && m.User.UserType == UserType.Customer && m.User.IsActive && m.User.Email != null)
            .Select(m => new
            {
                m.CustomerId,
                m.User.Email,
                m.User.DisplayName,
                m.User.Language,
                m.User.PersonId,
                StakeholderOnly = !contactLogins.Any(c => c.UserId == m.UserId && c.CustomerId == m.CustomerId),
            })
            .ToListAsync(ct))
            .Where(c => !string.IsNullOrWhiteSpace(c.Email))
            .ToLookup(c => c.CustomerId);

        // The customers' own addresses, the last resort when nobody else is reached.
        var customersWithContacts = (await db.Customers.AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .Select(c => new { c.Id, c.DisplayName, c.PreferredLanguage, Email = c.Profile == null ? null : c.Profile.Email })
            .ToListAsync(ct))
            .ToDictionary(c => c.Id);

        // The living people of those requests, with the address of their record.
        var people = (personIds.Count == 0 ? [] : await db.Persons.AsNoTracking()
            .Where(p => personIds.Contains(p.Id) && p.DateOfDeath == null)
            .Select(p => new { p.Id, p.DisplayName, p.PreferredLanguage, p.Email })
            .ToListAsync(ct))
            .ToDictionary(p => p.Id);

        // The active portal accounts of those people, one per person, for when the record has no address.
        var appointedOnlyByPerson = (personIds.Count == 0 ? [] : await db.Users.AsNoTracking()
            .Where(u => u.PersonId != null && personIds.Contains(u.PersonId.Value)
                && u.UserType == UserType.Customer && u.IsActive && u.Email != null)
            .Select(u => new { PersonId = u.PersonId!.Value, u.Email, u.Language })
            .ToListAsync(ct))
            .Where(u => !string.IsNullOrWhiteSpace(u.Email))
            .GroupBy(u => u.PersonId)
            .ToDictionary(g => g.Key, g => g.OrderBy(u => u.Email, StringComparer.Ordinal).First());

        foreach (var (customerId, personId) in all)
        {
            var list = new List<RequestRecipient>();
            // Addresses are compared trimmed and without regard to case, so the same mailbox
            // spelled differently receives one mail per request.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Two accounts sharing an address receive the mail once.
            void Add(RequestRecipient r)
            {
                var email = r.Email.Trim();
                if (seen.Add(email))
                    list.Add(r with { Email = email });
            }

            var onRequest = logins[customerId].ToList();

            if (personId is { } pid && people.TryGetValue(pid, out var person))
            {
                // The logins of the person the request is for each read their own reminder.
                var appointed = onRequest.Where(c => c.PersonId == pid)
                    .OrderBy(c => c.Email, StringComparer.Ordinal).ToList();
                // Ordered by address so the recipient list, and the order of the mails, is the
                // same on every call.
                foreach (var c in appointed)
                    Add(new RequestRecipient(c.Email, c.DisplayName, c.Language, true, false));

                // Without a login among the contacts, the person is reached on the address of his record,
                // else on that of his own account, and the customer's contacts are reminded as well.
                if (appointed.Count == 0)
                {
                    var account = appointedOnlyByPerson.GetValueOrDefault(pid);
                    // The record's address wins over the account's; an account is only consulted
                    // when the record's address is blank, so a person with neither is not mailed
                    // at all.
                    var email = string.IsNullOrWhiteSpace(person.Email) ? account?.Email : person.Email.Trim();
                    if (email is not null)
                        Add(new RequestRecipient(
                            email, person.DisplayName, person.PreferredLanguage ?? account?.Language, true, false));

                    // Because the person has no login among the contacts, the contacts who are not
                    // mere stakeholders are reminded too, so the request still reaches someone who
                    // can act on it.
                    foreach (var c in onRequest.Where(c => !c.StakeholderOnly))
                        Add(new RequestRecipient(c.Email, c.DisplayName, c.Language, false, false));
                }
            }
            else
            {
                // A request of the customer as a whole reaches all of the customer's contacts.
                foreach (var c in onRequest.Where(c => !c.StakeholderOnly))
                    Add(new RequestRecipient(c.Email, c.DisplayName, c.Language, false, false));
            }

            // The customer's own address is used only when no person or contact was reached, and
            // only if it holds an '@'; such a recipient is flagged as the last resort.
            if (list.Count == 0 && customersWithContacts.TryGetValue(customerId, out var customer))
            {
                var email = customer.Email?.Trim();
                if (email is { Length: > 0 } && email.Contains('@'))
                    Add(new RequestRecipient(email, customer.DisplayName, customer.PreferredLanguage, false, true));
            }

            recipients[(customerId, personId)] = list;
        }

        return recipients;
    }

    // The mail state of each request on a page: whether and when it was emailed, the reminders still
    // waiting in the outbox since then, and who a reminder would reach now.
    public async Task<Dictionary<Guid, RequestMailView>> MailViewsAsync(
        IEnumerable<(Guid RequestId, Guid CustomerId, Guid? PersonId)> requests, CancellationToken ct = default)
    {
        // A request listed twice gets one view; the first entry's customer and person are used.
        var all = requests.DistinctBy(r => r.RequestId).ToList();
        if (all.Count == 0)
            return new Dictionary<Guid, RequestMailView>();

        var ids = all.Select(r => r.RequestId).ToList();

        var batches = await db.DocumentRequestBatches.AsNoTracking()
            .Where(b => ids.Contains(b.Id))
            .Select(b => new { b.Id, b.EmailState, b.EmailedAt })
            .ToDictionaryAsync(b => b.Id, ct);

        var messages = await db.EmailOutbox.AsNoTracking()
            .Where(m => m.RelatedRequestBatchId != null && ids.Contains(m.RelatedRequestBatchId.Value)
                && m.Kind == EmailKind.DocumentRequest)
            .Select(m => new { BatchId = m.RelatedRequestBatchId!.Value, m.CreatedAt, m.Status, m.To })
            .ToListAsync(ct);
        var messagesByRequest = messages.ToLookup(m => m.BatchId);

        var recipients = await RecipientsAsync(
            all.Select(r => (r.CustomerId, r.PersonId)), ct);

        var views = new Dictionary<Guid, RequestMailView>();
        foreach (var (requestId, customerId, personId) in all)
        {
            // A request without a batch row is shown as never asked.
            var state = batches.GetValueOrDefault(requestId);
            // Only reminders created at or after the last mailing count; with no mailing time
            // recorded, every reminder of the request counts.
            var pending = messagesByRequest[requestId]
                .Where(m => state?.EmailedAt is not { } sent || m.CreatedAt >= sent).ToList();
            // Still being emailed: the request is queued and every reminder since its last mailing waits
            // in the outbox.
            var pendingNow = state?.EmailState == DocumentRequestEmailState.Queued
                && pending.Count > 0 && pending.All(m => m.Status is EmailStatus.Pending);
            views[requestId] = new RequestMailView(
                state?.EmailState ?? DocumentRequestEmailState.NotAsked,
                state?.EmailedAt,
                pendingNow,
                pending.Where(m => m.Status is EmailStatus.Pending).Select(m => m.To).ToList(),
                recipients[(customerId, personId)].Select(x => x.Email).ToList());
        }

        return views;
    }

    // The portal's address: from the given base, else from the current web request.
    private string PortalLink(string? baseUrl)
    {
        if (!string.IsNullOrWhiteSpace(baseUrl))
            return baseUrl.TrimEnd('/') + "/Portal";

        // Outside a web request, and with no base given, the link is the relative path only.
        return http.HttpContext?.Request is { } request
            ? links.Build(request, "/Portal")
            : "/Portal"; // Without a web context only the relative path is known.
    }

    /// <summary>
    /// Control characters, line breaks included, are removed from every value put into a mail, so
    /// no value can add lines of its own; null becomes an empty string.
    /// </summary>
    private static string Plain(string? value) => new((value ?? "").Where(c => !char.IsControl(c)).ToArray());
}
