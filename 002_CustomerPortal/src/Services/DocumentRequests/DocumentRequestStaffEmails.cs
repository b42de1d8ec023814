using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Uploads;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.Globalization;
using System.Text;

namespace CustomerPortal.Services.DocumentRequests;

/// <summary>
/// Notifications to staff about uploads to document requests. They go to the customer's account
/// manager, so the manager's preferred language matters here: subject and message are translated
/// for the staff member, and the customer's name stays as is in both.
/// </summary>
public class DocumentRequestStaffEmails(AppDbContext db, BrandingCache branding,
                                         LanguageSettings languages, PortalLinks links,
                                         IHttpContextAccessor http, TimeProvider clock,
                                         IStringLocalizer<SharedResource> L)
{
    /// <remarks>
    /// Several files typically arrive together, so one summary mail waits this long and is
    /// extended with each further upload instead of one mail per file.
    /// </remarks>
    public static readonly TimeSpan SummaryWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// A missing setting counts as on; only the exact value "false" turns the notification off.
    /// </summary>
    private async Task<bool> IsOnAsync(string key, CancellationToken ct) =>
        await db.Settings.AsNoTracking()
            .Where(s => s.Key == key)
            .Select(s => s.Value)
            .SingleOrDefaultAsync(ct) != "false";

    /// <summary>Queues or extends the summary mail for uploads to a batch of requests of this customer.</summary>
    public async Task QueueSummaryAsync(Customer customer, Guid batchId, CancellationToken ct = default)
    {
        var manager = await db.AccountManagers.AsNoTracking().Include(m => m.User)
            .SingleOrDefaultAsync(m => m.Id == customer.AccountManagerId, ct);
        // No manager, an inactive one or a disabled setting means nothing is queued and no error
        // is raised.
        if (manager is null || !manager.IsActive || !await IsOnAsync("Notifications:RequestUploads", ct)) return;

        var batch = await db.DocumentRequestBatches.AsNoTracking().SingleOrDefaultAsync(b => b.Id == batchId, ct);
        var items = await db.DocumentRequests.Where(r => r.BatchId == batchId).ToListAsync(ct);
        var language = await languages.ForAsync(ct, manager.User?.Language, manager.Language);
        // Translations below follow the manager's language until the scope is disposed at the end
        // of the method.
        using var _ = CultureScope.Use(language);

        var brand = await branding.GetAsync(ct);
        // The subject takes part in finding an open summary, so it must come out identical for the
        // same batch and language; otherwise a second mail is queued.
        var subject = Cut($"{brand.Settings.PortalName}: {customer.DisplayName} - {L["documents received for {0}", RequestName(batch, items)]}", 300);

        var now = clock.GetUtcNow();
        // Only a summary that is not about to be sent is extended.
        var safeAfter = now.AddSeconds(15);

        // A summary for the same customer, manager and request that is still waiting to be sent.
        var open = await db.EmailOutbox
            .Where(m => m.RelatedCustomerId == customer.Id && m.To == manager.Email && m.Subject == subject
                     && m.Status == EmailStatus.Pending && m.Attempts == 0 && !m.BodyProtected)
            .ToListAsync(ct);
        // The 15-second margin keeps the body from being rewritten while the outbox is about to
        // send it; a summary due sooner is left alone and a new one is queued instead, starting
        // its own window.
        var mail = open.Where(m => m.NextAttemptAt > safeAfter).OrderBy(m => m.CreatedAt).FirstOrDefault();

        // With an open summary, every file since it was created is listed again, so each rewrite
        // replaces the whole body; without one, only files from now on count.
        var since = mail?.CreatedAt ?? now;
        var ids = items.Select(i => i.Id).ToList();

        // Files saved already and those in the local change tracker, not saved yet.
        var saved = await db.DocumentRequestUploads
            .Where(u => ids.Contains(u.RequestId) && u.UploadId != null)
            .ToListAsync(ct);
        // The Local set brings in uploads completed in this unit of work but not yet saved, so the
        // file that triggered this call is listed; DistinctBy drops those present in both sets.
        var files = saved.Concat(db.DocumentRequestUploads.Local
                                   .Where(u => ids.Contains(u.RequestId) && u.UploadId != null))
                         .DistinctBy(u => u.Id)
                         .Where(u => u.CompletedAt >= since.AddSeconds(-1))
                         .OrderBy(u => u.CompletedAt)
                         .ToList();

        var uploadIds = files.Select(f => f.UploadId!.Value).ToList();
        var uploads = await db.Uploads.AsNoTracking().Where(u => uploadIds.Contains(u.Id))
            .Select(u => new { u.Id, u.SizeBytes, u.UserId, u.UploadNoteId }).ToListAsync(ct);
        var uploadlist = uploads
            .Concat(db.Uploads.Local.Where(u => uploadIds.Contains(u.Id))
                .Select(u => new { u.Id, u.SizeBytes, u.UserId, u.UploadNoteId }))
            .DistinctBy(u => u.Id)
            .ToDictionary(u => u.Id);

        // Messages the customer left with the uploads.
        var noteIds = uploadlist.Values.Where(u => u.UploadNoteId != null)
            .Select(u => u.UploadNoteId!.Value).Distinct().ToList();
        // Notes are matched to this customer, so a note id pointing at another customer's note is
        // not quoted.
        var notes = noteIds.Count == 0 ? new Dictionary<Guid, UploadNote>()
            : await db.UploadNotes.AsNoTracking()
                .Where(n => noteIds.Contains(n.Id) && n.CustomerId == customer.Id)
                .ToDictionaryAsync(n => n.Id, ct);

        // The user names are needed for the upload list.
        var userIds = uploadlist.Values.Select(u => u.UserId).Distinct().ToList();
        var users = await db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName, ct);

        var name = new Dictionary<Guid, string>();
        foreach (var i in items) name[i.Id] = i.Title;

        // Cancelled and not applicable requests are left out of the totals; with five requests,
        // one cancelled, two received and one accepted the line reads "3 of 4 received, 2 to
        // review".
        var complete = items.Where(i => i.Status != DocumentRequestStatus.Cancelled && i.Status != DocumentRequestStatus.NotApplicable).ToList();
        var doneCount = complete.Count(i => i.Status == DocumentRequestStatus.Received || i.Status == DocumentRequestStatus.Accepted);
        var reviewCount = complete.Count(i => i.Status == DocumentRequestStatus.Received);

        var body = new StringBuilder()
            .Append(CustomerLine(customer))
            .Append(L["{0}: {1} of {2} received for {3}, {4} to review.", customer.DisplayName, doneCount, complete.Count, RequestName(batch, items), reviewCount]).Append("\n\n")
            .Append(L["Files uploaded:"]).Append('\n');

        Guid? shownNote = null;
        foreach (var file in files)
        {
            var upload = uploadlist.GetValueOrDefault(file.UploadId!.Value);
            // Guid.Empty is only a lookup key that matches no user, so an unknown uploader or
            // missing upload row yields an empty name rather than an exception.
            var uploader = users.GetValueOrDefault(upload?.UserId ?? Guid.Empty) ?? "";

            // A message is shown once, above the files that came with it.
            var note = upload?.UploadNoteId is { } noteId ? notes.GetValueOrDefault(noteId) : null;
            // Files are ordered by completion time, so consecutive files sharing a note get the
            // quote once; the same note reappearing after a different one is quoted again.
            if (note is not null && note.Id != shownNote)
            {
                body.Append('\n').Append(L["Message from {0} with the files below:", uploader.Length > 0 ? uploader : L["the customer"].Value]).Append('\n')
                    .Append(BrandedEmail.Quote(note.Text)).Append('\n');
            }
            shownNote = note?.Id;

            body.Append("- ").Append(L["{0}: {1} ({2}), uploaded by {3}, {4} UTC",
                    name.GetValueOrDefault(file.RequestId, ""), file.FileName, UploadService.FormatSize(upload?.SizeBytes ?? 0), uploader,
                    file.CompletedAt.GetValueOrDefault(now).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)]).Append('\n');
        }

        body.Append('\n').Append(L["Review the files on the company's page: {0}",
            CompanyLink(customer.Id, items.Select(i => i.BaseUrl).FirstOrDefault(b => b != null))]);

        // An extended summary keeps its original NextAttemptAt, so the window runs from the first
        // upload and further uploads do not postpone sending.
        if (mail is not null) mail.BodyText = body.ToString();
        else db.EmailOutbox.Add(new EmailOutboxMessage
        {
            Id = Guid.NewGuid(), Kind = EmailKind.StaffNotification,
            To = manager.Email, Subject = subject, BodyText = body.ToString(),
            Language = language, RelatedCustomerId = customer.Id,
            Status = EmailStatus.Pending, CreatedAt = now, NextAttemptAt = now.Add(SummaryWindow),
        });
    }

    /// <summary>
    /// Queues the note that every file of a request has been received and accepted.
    /// </summary>
    public async Task<bool> QueueCompleteAsync(Customer customer, DocumentRequestBatch batch,
                                               IReadOnlyList<DocumentRequest> items, CancellationToken ct = default)
    {
        var manager = await db.AccountManagers.AsNoTracking().Include(m => m.User)
            .SingleOrDefaultAsync(m => m.Id == customer.AccountManagerId, ct);
        // False tells the caller nothing was queued.
        if (manager is null || !manager.IsActive || !await IsOnAsync("Notifications:RequestComplete", ct)) return false;

        var language = await languages.ForAsync(ct, manager.User?.Language, manager.Language);
        using var _ = CultureScope.Use(language);

        var brand = await branding.GetAsync(ct);
        var name = RequestName(batch, items);
        var now = clock.GetUtcNow();

        var body = new StringBuilder()
            .Append(CustomerLine(customer))
            .Append(L["All documents for {0} are in and accepted.", name]).Append("\n\n");
        foreach (var item in items.OrderBy(i => i.SortOrder))
            body.Append("- ").Append(item.Title).Append(": ")
                .Append(L[item.Status == DocumentRequestStatus.NotApplicable ? "Not applicable" : "Accepted"]).Append('\n');
        body.Append('\n').Append(L["The company's page: {0}",
            CompanyLink(customer.Id, items.Select(i => i.BaseUrl).FirstOrDefault(b => b != null))]);

        // NextAttemptAt equal to now means this mail is sent without the summary window.
        db.EmailOutbox.Add(new EmailOutboxMessage
        {
            Id = Guid.NewGuid(), Kind = EmailKind.StaffNotification,
            To = manager.Email,
            Subject = Cut($"{brand.Settings.PortalName}: {customer.DisplayName} - {L["request complete: {0}", name]}", 300),
            Language = language, RelatedCustomerId = customer.Id,
            Status = EmailStatus.Pending, CreatedAt = now, NextAttemptAt = now,
            BodyText = body.ToString(),
        });
        return true;
    }

    /// <summary>What the staff sees the request called: its title, or the file titles.</summary>
    public static string RequestName(DocumentRequestBatch? batch, IReadOnlyCollection<DocumentRequest> items)
    {
        // A batch title wins; a null batch or empty title falls back to the request titles.
        if (!string.IsNullOrEmpty(batch?.Title)) return batch!.Title!;
        var titles = items.OrderBy(i => i.SortOrder).Select(i => i.Title).ToList();
        // At most three titles are named, e.g. "A, B, C, ..." for five, then cut to 150
        // characters.
        return Cut(string.Join(", ", titles.Take(3)) + (titles.Count > 3 ? ", ..." : ""), 150);
    }

    private string CustomerLine(Customer customer)
        => (string.IsNullOrEmpty(customer.Reference)
            ? L["Customer: {0}", customer.DisplayName]
            : L["Customer: {0} (your reference: {1})", customer.DisplayName, customer.Reference]) + "\n";

    /// <summary>The request on the staff members' portal. baseUrl recorded at creation wins over the current request's address.</summary>
    private string CompanyLink(Guid customerId, string? baseUrl)
    {
        var path = $"/Admin/Customers/Details/{customerId}#document-requests";
        // A trailing slash is trimmed so the path does not start with a double slash.
        if (!string.IsNullOrWhiteSpace(baseUrl)) return baseUrl.TrimEnd('/') + path;

        var request = http.HttpContext?.Request;
        // Outside a request, such as in a background job, only the relative path is returned.
        return request is null ? path : links.Build(request, path);
    }

    /// <summary>
    /// The result has at most max characters including the "..." suffix; max must be at least 3.
    /// </summary>
    private static string Cut(string value, int max)
        => value.Length > max ? value[..(max - 3)] + "..." : value;
}
