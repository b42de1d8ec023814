using System.Globalization;
using CustomerPortal.Data;
using CustomerPortal.Services.Documents;
using CustomerPortal.Services.Licensing;
using CustomerPortal.Services.Uploads;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.DocumentRequests;

/// <summary>The home of document requests and their rules. Staff pages, the customer page,
/// template runs, schedules and the menu badge go through here, so "what does overdue mean" and
/// "when is a batch complete" have exactly one answer. The service never saves: callers save
/// once they are done.</summary>
public class DocumentRequestService(AppDbContext db, AuditLog audit, DocumentRequestEmails emails, DocumentRequestStaffEmails staffEmails, TimeProvider clock, IStringLocalizer<SharedResource> L, StaffScopes scopes, RestrictedMode restricted)
{
    /// <summary>The most items one request may ask for.</summary>
    public const int MaxItemsPerBatch = 30;

    private readonly RestrictedMode restricted = restricted;

    /// <summary>Why sending was refused because no address is on file — the page shows this beside
    /// the warning. One place to keep the wording, so the manual path and the schedule agree.</summary>
    public const string NoAddressMessage = "There is no email address for this company or a contact. Add an email address first.";

    // ---- Permission ----

    /// <summary>What the signed-in staff member may see — everything, or only customers of the
    /// account manager they work with.</summary>
    public async Task<DocumentRequestViewer> ViewerAsync(System.Security.Claims.ClaimsPrincipal user, CancellationToken ct = default)
    {
        var scope = await scopes.ForAsync(user, ct);
        return new DocumentRequestViewer(scope.SeesAll, scope.AccountManagerId);
    }

    // ---- Queries ----

    /// <summary>The customers a viewer may see, as a query the page can join onto its own data.</summary>
    public IQueryable<Customer> VisibleCustomers(DocumentRequestViewer viewer)
    {
        // Without an account manager the filter matches no customer, so such a viewer sees an
        // empty list rather than everything.
        return viewer.SeesAll
            ? db.Customers
            : db.Customers.Where(c => viewer.AccountManagerId != null && c.AccountManagerId == viewer.AccountManagerId);
    }

    /// <summary>
    /// "Today" is the server's local calendar date. For example, 23:30 UTC on 31 December can
    /// already be 1 January locally.
    /// </summary>
    public static DateOnly Today(TimeProvider clock)
        => DateOnly.FromDateTime(System.TimeZoneInfo.ConvertTime(clock.GetUtcNow(), System.TimeZoneInfo.Local).DateTime);

    public DateOnly Today() => Today(clock);

    // ---- Status, overdue, badge ----

    /// <summary>Overdue is never stored: still open and the due date has passed.</summary>
    public static bool IsOverdue(DocumentRequest r, DateOnly today)
        => r.Status == DocumentRequestStatus.Open && r.DueDate != null && r.DueDate < today;

    /// <summary>Finished one way or the other — counts as progress, never as overdue.</summary>
    public static bool IsDone(DocumentRequestStatus status)
        => status is DocumentRequestStatus.Accepted or DocumentRequestStatus.NotApplicable;

    /// <summary>"Received" means a file is waiting for review: that is the thing staff need to
    /// see, so it — not the word "received" — is the label.</summary>
    public static string StatusText(DocumentRequest r, DateOnly today)
    {
        if (IsOverdue(r, today))
        {
            return "Overdue";
        }

        return r.Status switch
        {
            DocumentRequestStatus.Received => "To review",
            DocumentRequestStatus.NotApplicable => "Not applicable",
            _ => r.Status.ToString()
        };
    }

    public static string Badge(DocumentRequest r, DateOnly today)
    {
        if (IsOverdue(r, today))
        {
            return "text-bg-danger";
        }

        return r.Status switch
        {
            DocumentRequestStatus.Received => "text-bg-warning",
            DocumentRequestStatus.Accepted => "text-bg-success",
            DocumentRequestStatus.Cancelled or DocumentRequestStatus.NotApplicable => "text-bg-secondary",
            _ => "text-bg-primary"
        };
    }

    /// <summary>Overdue items the signed-in staff member may see, for the side-menu badge. Called
    /// on every staff page, so it is cheap: the visibility filter plus a count.</summary>
    public static async Task<int> MenuCountAsync(HttpContext http)
    {
        var service = http.RequestServices.GetRequiredService<DocumentRequestService>();
        var viewer = await service.ViewerAsync(http.User, http.RequestAborted);
        // With neither full view nor an account manager, the badge is always zero.
        if (!viewer.SeesAll && viewer.AccountManagerId == null)
        {
            // Someone who runs no accounts must not see or count anyone's overdue work.
            return 0;
        }

        var today = service.Today();
        // This condition is written out in the query so the database can count it. Keep it in step
        // with IsOverdue.
        return await service.Visible(viewer).CountAsync(
            r => r.Status == DocumentRequestStatus.Open && r.DueDate != null && r.DueDate < today, http.RequestAborted);
    }

    // ---- Creating (from a list or a template) ----

    /// <summary>Whether this template run already exists. A request template asks once per period;
    /// an allowance template asks once more per person, so the lookup takes theirs too.</summary>
    public Task<bool> ExistsAsync(Guid customerId, Guid templateId, string periodKey, CancellationToken ct = default)
        => ExistsAsync(customerId, templateId, periodKey, null, ct);

    /// <summary>[personId] is [null] both for a company-level request and for one asked for a kind
    /// of card rather than a named person — see [DocumentRequest.PersonId].</summary>
    public Task<bool> ExistsAsync(Guid customerId, Guid templateId, string periodKey, Guid? personId, CancellationToken ct = default)
        => db.DocumentRequestBatches.AnyAsync(
            b => b.CustomerId == customerId && b.TemplateId == templateId && b.PeriodKey == periodKey
                && db.DocumentRequests.Any(r => r.BatchId == b.Id && r.Status != DocumentRequestStatus.Cancelled && r.PersonId == personId),
            ct);

    /// <summary>Splits the rough text a staff member typed into request items.</summary>
    public static List<DocumentRequestItem> ParseLines(string text)
        => RequestTemplates.ParseText(text)
            .Select(i => new DocumentRequestItem(i.Title, i.Description, i.Section, i.Key))
            .ToList();

    /// <summary>
    /// Creates one batch and its open requests, and optionally queues the email.
    /// </summary>
    public async Task<List<DocumentRequest>> CreateAsync(Customer customer, IReadOnlyList<DocumentRequestItem> items, DateOnly? dueDate,
        bool sendEmail, string baseUrl, Guid? byUserId, string? byName, CancellationToken ct = default, DocumentRequestOrigin? origin = null)
    {
        // Every create path runs through here, so this is the one place that enforces the
        // licence restrictions on new requests.
        await restricted.EnsureAllowedAsync(RestrictedAction.NewDocumentRequest, ct);
        return (await CreateRequestAsync(customer, items, dueDate, sendEmail, baseUrl, byUserId, byName, origin, ct)).Requests;
    }

    /// <summary>Creates one batch and its open requests and returns both; unlike [CreateAsync] it
    /// does not check the licence restrictions.</summary>
    public async Task<(DocumentRequestBatch Batch, List<DocumentRequest> Requests)> CreateRequestAsync(Customer customer, IReadOnlyList<DocumentRequestItem> items, DateOnly? dueDate = null,
        bool sendEmail = false, string baseUrl = "", Guid? byUserId = null, string? createdByName = null, DocumentRequestOrigin? origin = null, CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();

        var batch = new DocumentRequestBatch
        {
            Id = Guid.NewGuid(),
            CustomerId = customer.Id,
            Title = origin?.Title is { Length: > 0 } name ? Cut(Plain(name), 200) : null,
            TemplateId = origin?.TemplateId,
            PeriodKey = origin?.Period?.Key,
            Year = origin?.Period?.Year ?? Today().Year,
            CampaignId = origin?.CampaignId,
            ScheduleId = origin?.ScheduleId,
            CreatedAt = now,
            CreatedByName = createdByName
        };
        db.DocumentRequestBatches.Add(batch);

        if (origin?.PersonId == null)
        {
            // A request asked for a named person's card names that person only; the items for
            // minor children and allowances belong on a company-level run.
            items = await MinorChildItems.AddAsync(db, customer, items, origin?.Period?.Year ?? Today().Year - 1, ct);
            items = await AllowanceItems.AddAsync(db, customer, items, origin?.Period?.Year ?? Today().Year - 1, ct);
        }

        // The cap applies after the child and allowance items are added, so items past the
        // thirtieth are dropped. SortOrder follows input order, starting at 0.
        var requests = items.Take(MaxItemsPerBatch).Select((i, n) => new DocumentRequest
        {
            Id = Guid.NewGuid(),
            CustomerId = customer.Id,
            BatchId = batch.Id,
            Title = Cut(Plain(i.Title), 200),
            Description = i.Description == null ? null : Cut(Plain(i.Description), 1000),
            Section = i.Section == null ? null : Cut(Plain(i.Section), 100),
            ItemKey = RequestTemplates.NormalizeKey(i.Key),
            SortOrder = n,
            DueDate = dueDate,
            Status = DocumentRequestStatus.Open,
            CreatedAt = now,
            CreatedByUserId = byUserId,
            CreatedByName = createdByName,
            BaseUrl = baseUrl,
            PersonId = origin?.PersonId
        }).ToList();

        db.DocumentRequests.AddRange(requests);
        // A row per request, not one summary row: it carries which batch and which person each
        // request was cut for.
        foreach (var r in requests)
        {
            // Each request gets its own audit row, carrying its batch and person.
            audit.Add("docrequest.created", customer.Id, "DocumentRequest", r.Id.ToString(), new { r.Title, r.Section, r.ItemKey, DueDate = r.DueDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), BatchId = batch.Id, BatchTitle = batch.Title, batch.PeriodKey, r.PersonId }, userId: byUserId, userName: createdByName);
        }

        if (sendEmail)
        {
            var queued = await emails.QueueAsync(customer, requests, DocumentRequestEmailKind.Requested, baseUrl, ct, batchTitle: batch.Title);
            // Zero queued mails means no address was found, so the batch is marked NoAddress
            // instead of Queued.
            if (queued > 0)
            {
                batch.EmailState = DocumentRequestEmailState.Queued;
                batch.EmailedAt = now;
            }
            else
            {
                // Nobody to send it to: mark the batch and say so rather than going silent.
                batch.EmailState = DocumentRequestEmailState.NoAddress;
                // The Recipients field carries the person id, or null for the company, to match
                // the refusal rows written when a request is sent again.
                audit.Add("docrequest.mail_refused", customer.Id, "DocumentRequestBatch", batch.Id.ToString(), new { Reason = "no_address", batch.Title, Recipients = origin?.PersonId }, userId: byUserId, userName: createdByName);
            }
        }

        return (batch, requests);
    }

    /// <summary>Sends an existing request again, or for the first time when it was held back or
    /// refused. Covers every open item. Refuses when nobody would be mailed — the company is not
    /// active, nothing is left open, or no address is on file — BEFORE marking the batch queued,
    /// so a refused attempt stays retryable. The checks run in that order.</summary>
    public async Task<RequestMailResult> SendAgainAsync(DocumentRequestBatch batch, Customer customer, Guid? byUserId, string? byName, CancellationToken ct = default)
    {
        var open = await db.DocumentRequests.Where(r => r.BatchId == batch.Id && r.Status == DocumentRequestStatus.Open).OrderBy(r => r.SortOrder).ToListAsync(ct);

        // A card can be person-specific; when it is, only that person's address counts.
        var personId = open.Select(r => r.PersonId).FirstOrDefault() ?? await db.DocumentRequests.Where(r => r.BatchId == batch.Id).Select(r => r.PersonId).FirstOrDefaultAsync(ct);
        var (recipients, _) = await emails.RecipientsAsync(customer.Id, personId, ct);
        // The order matters: inactive beats nothing open, which beats no address. The first that
        // applies becomes the one refusal reason written to the audit log.
        RequestMailOutcome? refusal = customer.Status is not CustomerStatus.Active ? RequestMailOutcome.Inactive
            : open.Count == 0 ? RequestMailOutcome.NothingOpen
            : recipients.Count == 0 ? RequestMailOutcome.NoAddress
            : null;
        if (refusal is { } reason)
        {
            // Withholding a mail is worth a row: it proves the gate held.
            audit.Add("docrequest.mail_refused", customer.Id, "DocumentRequestBatch", batch.Id.ToString(), new { Reason = RefusalCode(reason), batch.Title, Recipients = personId }, userId: byUserId, userName: byName);
            // The batch's EmailState is left untouched here, so a refused send can be retried once
            // the cause is fixed.
            return new(reason, []);
        }

        // The state is read before it is overwritten below, so the audit row can tell a resend
        // from a first send.
        var mode = batch.EmailState;
        // open[0] always exists here, because an empty list was refused above. The link in the
        // mail comes from the first open item in sort order.
        await emails.QueueAsync(customer, open, DocumentRequestEmailKind.Requested, open[0].BaseUrl, ct, batchTitle: batch.Title);
        batch.EmailState = DocumentRequestEmailState.Queued;
        batch.EmailedAt = clock.GetUtcNow();
        var addresses = recipients.Select(r => r.Email).ToList();
        // One row per mail, not per request. [Reason] tells a resend from a first send.
        audit.Add("docrequest.mail_resent", customer.Id, "DocumentRequestBatch", batch.Id.ToString(),
            new { Reason = mode == DocumentRequestEmailState.Queued ? "resend" : "send_now", From = mode.ToString(), batch.Title, Recipients = addresses, Requests = open.Select(r => r.Title).ToList(), PersonId = personId }, userId: byUserId, userName: byName);
        return new(RequestMailOutcome.Queued, addresses);
    }

    /// <summary>
    /// Only refusals reach this, and everything other than no address or nothing open is logged as
    /// inactive.
    /// </summary>
    private static string RefusalCode(RequestMailOutcome outcome) => outcome switch
    {
        RequestMailOutcome.NoAddress => "no_address",
        RequestMailOutcome.NothingOpen => "nothing_open",
        _ => "inactive"
    };

    // ---- Cancel / reopen / change due date ----

    public void Cancel(DocumentRequest r)
    {
        // Cancelling a finished or already cancelled item does nothing and writes no audit row, so
        // an accepted answer cannot be undone this way.
        if (r.Status == DocumentRequestStatus.Cancelled || IsDone(r.Status))
        {
            return;
        }

        r.Status = DocumentRequestStatus.Cancelled;
        r.CancelledAt = clock.GetUtcNow();
        audit.Add("docrequest.cancelled", r.CustomerId, "DocumentRequest", r.Id.ToString(), new { r.Title });
    }

    /// <summary>Cancel and re-check the batch (cancelling the last open request completes a batch
    /// of already-finished items).</summary>
    public async Task CancelAsync(DocumentRequest r, CancellationToken ct = default)
    {
        Cancel(r);
        // Cancelling the last unfinished item can complete a batch whose other items are all done.
        await CheckCompleteAsync(r.BatchId, ct);
    }

    public void Reopen(DocumentRequest r)
    {
        // An item that is already open is left alone, so its reminder history stays and no audit
        // row is written.
        if (r.Status == DocumentRequestStatus.Open)
        {
            return;
        }

        var previous = r.Status;
        r.Status = DocumentRequestStatus.Open;
        r.CancelledAt = null;
        r.ReceivedAt = null;
        r.ReceivedByName = null;
        r.ReceivedNote = null;
        r.ReceivedUploadId = null;
        r.ReviewedAt = null;
        r.ReviewedByName = null;
        // Reminders start again for a reopened item.
        r.ReminderCount = 0;
        r.LastReminderAt = null;
        r.PreDueReminderAt = null;
        audit.Add("docrequest.reopened", r.CustomerId, "DocumentRequest", r.Id.ToString(), new { r.Title, From = previous.ToString() });
    }

    public async Task ReopenAsync(DocumentRequest r, CancellationToken ct = default)
    {
        Reopen(r);
        // Reopening a finished item clears the batch's completed mark. The once-only note is not
        // reset.
        await CheckCompleteAsync(r.BatchId, ct);
    }

    public void ChangeDue(DocumentRequest r, DateOnly? dueDate)
    {
        // Setting the same date does nothing, so reminder counts are not reset by a save that did
        // not change anything.
        if (r.DueDate == dueDate)
        {
            return;
        }

        var old = r.DueDate;
        r.DueDate = dueDate;
        // A new due date starts the reminder count again.
        r.ReminderCount = 0;
        r.LastReminderAt = null;
        r.PreDueReminderAt = null;
        audit.Add("docrequest.due_changed", r.CustomerId, "DocumentRequest", r.Id.ToString(), new { r.Title, From = old?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), To = dueDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) });
    }

    // ---- Customer side: record that something is on the way, or close as N/A ----

    /// <summary>The customer noted that the item is on its way. An open item moves to review with
    /// the note attached.</summary>
    public void MarkReceived(DocumentRequest r, string? note, string byName)
    {
        // Only an open item can be marked on its way. A second mark, or one after review, does
        // nothing.
        if (r.Status != DocumentRequestStatus.Open)
        {
            return;
        }

        r.Status = DocumentRequestStatus.Received;
        r.ReceivedAt = clock.GetUtcNow();
        r.ReceivedByName = byName;
        // A blank note is stored as null. Otherwise the note is trimmed, stripped of control
        // characters and cut to 500 characters.
        r.ReceivedNote = string.IsNullOrWhiteSpace(note) ? null : Cut(Plain(note.Trim()), 500);
        r.RejectReason = null;
        audit.Add("docrequest.marked_received", r.CustomerId, "DocumentRequest", r.Id.ToString(), new { r.Title, r.ReceivedNote });
    }

    /// <summary>Staff accepted the item. Every file under it still waiting on a decision is
    /// accepted too; a file already rejected stays rejected.</summary>
    public async Task AcceptAsync(DocumentRequest r, string byName, CancellationToken ct = default)
    {
        // Only an item that is open or in review can be accepted. Accepting twice does nothing.
        if (r.Status is not (DocumentRequestStatus.Open or DocumentRequestStatus.Received))
        {
            return;
        }

        var now = clock.GetUtcNow();
        var pending = await db.DocumentRequestUploads
            .Where(u => u.RequestId == r.Id && u.UploadId != null && u.Review == DocumentReview.Pending)
            .ToListAsync(ct);
        // Only files still awaiting a decision are accepted. A rejected file keeps its rejection.
        foreach (var file in pending)
        {
            file.Review = DocumentReview.Accepted;
            file.ReviewedAt = now;
            file.ReviewedByName = byName;
        }

        SetAccepted(r, byName, now);
        await CheckCompleteAsync(r.BatchId, ct);
    }

    private void SetAccepted(DocumentRequest r, string byName, DateTimeOffset now)
    {
        r.Status = DocumentRequestStatus.Accepted;
        // An item accepted without any receipt gets the review time as its receive time. An
        // earlier receive time is kept.
        r.ReceivedAt ??= now;
        r.ReviewedAt = now;
        r.ReviewedByName = byName;
        r.RejectReason = null;
        audit.Add("docrequest.accepted", r.CustomerId, "DocumentRequest", r.Id.ToString(), new { r.Title });
    }

    /// <summary>Staff closed the item as not needed. A file already attached stays on file.</summary>
    public async Task MarkNotApplicableAsync(DocumentRequest r, string byName, CancellationToken ct = default)
    {
        if (r.Status is not (DocumentRequestStatus.Open or DocumentRequestStatus.Received))
        {
            return;
        }

        // Attached files keep whatever review state they have.
        r.Status = DocumentRequestStatus.NotApplicable;
        r.ReviewedAt = clock.GetUtcNow();
        r.ReviewedByName = byName;
        r.RejectReason = null;
        audit.Add("docrequest.not_applicable", r.CustomerId, "DocumentRequest", r.Id.ToString(), new { r.Title });
        await CheckCompleteAsync(r.BatchId, ct);
    }

    // ---- One file under an item: alongside others, or replacing a rejected one ----

    /// <summary>Staff accepted one file. An item still open or in review is accepted with it.</summary>
    public async Task AcceptFileAsync(DocumentRequestUpload file, string byName, CancellationToken ct = default)
    {
        // A link row without an UploadId is a session that never completed, so there is nothing to
        // accept.
        if (file.UploadId == null || file.Review != DocumentReview.Pending)
        {
            return;
        }

        var now = clock.GetUtcNow();
        file.Review = DocumentReview.Accepted;
        file.ReviewedAt = now;
        file.ReviewedByName = byName;

        var r = file.Request;
        audit.Add("docrequest.file_accepted", r.CustomerId, "DocumentRequestUpload", file.Id.ToString(), new { r.Title, file.FileName });

        // An item that is already accepted or closed keeps its status. Only its file is marked.
        if (r.Status is DocumentRequestStatus.Open or DocumentRequestStatus.Received)
        {
            SetAccepted(r, byName, now);
        }
        await CheckCompleteAsync(r.BatchId, ct);
    }

    /// <summary>Staff assigned a filed file to a request item — beside the others, or moving it
    /// from another item. The item takes the file as if the customer had sent it against that
    /// card; the item it came from goes back to open when no other pending or accepted file is
    /// left under it. Returns an error message when the file cannot be used there, or null on
    /// success.</summary>
    public async Task<string?> AssignFileAsync(Upload upload, DocumentRequest target, string byName, CancellationToken ct = default)
    {
        // A file can only serve an item of its own customer.
        if (target.CustomerId != upload.CustomerId)
        {
            return "This item belongs to another company.";
        }
        var now = clock.GetUtcNow();

        var link = await db.DocumentRequestUploads.Include(l => l.Request)
            .SingleOrDefaultAsync(l => l.UploadId == upload.Id, ct);
        // A file that is already under this item succeeds before the status check, so assigning it
        // twice is harmless even when the item has since closed.
        if (link?.RequestId == target.Id)
        {
            return null; // already under this item
        }
        if (target.Status is not (DocumentRequestStatus.Open or DocumentRequestStatus.Received))
        {
            return "This item is no longer open.";
        }
        // Only a file still awaiting a decision may move. An accepted or rejected file stays with
        // the item it was judged under.
        if (link != null && link.Review != DocumentReview.Pending)
        {
            return "This file was already accepted or rejected.";
        }

        DocumentRequest? from = null;
        if (link == null)
        {
            // A filed upload that has no link row yet gets one, as if it had been sent against
            // this card.
            db.DocumentRequestUploads.Add(new DocumentRequestUpload
            {
                Id = Guid.NewGuid(),
                RequestId = target.Id,
                UploadSessionId = upload.UploadSessionId ?? Guid.Empty,
                UploadId = upload.Id,
                FileName = upload.FileName,
                CreatedAt = now,
                CompletedAt = upload.CompletedAt
            });
        }
        else
        {
            from = link.Request;
            link.RequestId = target.Id;
            link.Request = target;
            // The old item goes back to open only if it was in review and no other pending or
            // accepted file remains. An accepted item stays accepted even with its file moved
            // away.
            if (!await db.DocumentRequestUploads.AnyAsync(u => u.RequestId == from.Id && u.Id != link.Id && u.UploadId != null &&
                    (u.Review == DocumentReview.Pending || u.Review == DocumentReview.Accepted), ct) &&
                from.Status == DocumentRequestStatus.Received)
            {
                from.Status = DocumentRequestStatus.Open;
                from.ReceivedAt = null;
                from.ReceivedByName = null;
                from.ReceivedUploadId = null;
            }
        }

        if (target.Status == DocumentRequestStatus.Open)
        {
            target.Status = DocumentRequestStatus.Received;
            // The receive time is when the upload finished, not when staff assigned it.
            target.ReceivedAt = upload.CompletedAt;
            target.ReceivedByName = byName;
            target.ReceivedUploadId = upload.Id;
            target.RejectReason = null;
            audit.Add("docrequest.received", target.CustomerId, "DocumentRequest", target.Id.ToString(), new { target.Title, upload.FileName, FileId = upload.Id, MovedFrom = from?.Title });
        }
        // The new batch is checked below in every case, so the old one only needs its own check
        // when it differs.
        if (from != null && from.BatchId != target.BatchId)
        {
            await CheckCompleteAsync(from.BatchId, ct); // its old batch may now be complete
        }
        await CheckCompleteAsync(target.BatchId, ct);
        return null;
    }

    /// <summary>Where a completed file for this request is filed: the dated folder under the
    /// request item's category.</summary>
    public async Task<string[]> UploadFolderAsync(DocumentRequest request, CancellationToken ct = default)
    {
        // The batch's year, else the year the request was made, so a resend years on still files
        // under the right year.
        var year = await db.DocumentRequestBatches.AsNoTracking().Where(b => b.Id == request.BatchId).Select(b => b.Year).SingleOrDefaultAsync(ct)
                   ?? System.TimeZoneInfo.ConvertTime(request.CreatedAt, System.TimeZoneInfo.Local).Year;
        return FolderPath(year, DocumentCategories.ForRequestItem(request.ItemKey, request.Title));
    }

    /// <summary>The folder one request's files belong in, given its year and category.</summary>
    public static string[] FolderPath(int year, string? category)
        => DocumentCategories.FolderPath(category, year);

    /// <summary>Links an upload session to the request it answers, so the file finds its request
    /// when the upload completes.</summary>
    public void LinkUpload(Guid requestId, UploadSession session)
    {
        db.DocumentRequestUploads.Add(new DocumentRequestUpload
        {
            Id = Guid.NewGuid(),
            RequestId = requestId,
            UploadSessionId = session.Id,
            FileName = session.FileName,
            CreatedAt = clock.GetUtcNow()
        });
    }

    /// <summary>A session finished: attach the file to its request and file it under the
    /// request's category. Called for every completed upload, so a session without a request link
    /// returns false at once.</summary>
    public async Task<bool> UploadCompletedAsync(Customer customer, UploadSession session, Upload upload, string? uploaderName, CancellationToken ct = default)
    {
        var link = await db.DocumentRequestUploads.Include(l => l.Request)
            .SingleOrDefaultAsync(l => l.UploadSessionId == session.Id && l.Request.CustomerId == customer.Id, ct);
        if (link == null)
        {
            return false;
        }

        link.UploadId = upload.Id;
        link.FileName = upload.FileName;
        link.CompletedAt = upload.CompletedAt;

        var request = link.Request;
        upload.Category = DocumentCategories.ForRequestItem(request.ItemKey, request.Title);
        // The year the request belongs to, so a resend years on still files under it.
        upload.SharePointPath = string.Join("/", await UploadFolderAsync(request, ct)) + "/" + upload.FileName;
        upload.FiledAt = upload.CompletedAt;

        // Only an open item moves to review. A file sent to an item already in review still adds
        // to it.
        if (request.Status == DocumentRequestStatus.Open)
        {
            request.Status = DocumentRequestStatus.Received;
            request.ReceivedAt = upload.CompletedAt;
            request.ReceivedByName = uploaderName;
            request.ReceivedUploadId = upload.Id;
            request.RejectReason = null;
            audit.Add("docrequest.received", customer.Id, "DocumentRequest", request.Id.ToString(), new { request.Title, upload.FileName, FileId = upload.Id });
        }

        // The staff summary is queued for every completed upload, including ones for an item
        // already in review.
        await staffEmails.QueueSummaryAsync(customer, request.BatchId, ct);
        return true;
    }

    /// <summary>Staff rejected one file with a reason; the reason lives on the file row. When no
    /// other file under the item is pending or accepted and the item was in review or accepted,
    /// the item goes back to open, the customer is told, and the batch is re-checked.</summary>
    public async Task<bool> RejectFileAsync(Customer customer, DocumentRequestUpload file, string reason, string byName, CancellationToken ct = default)
    {
        // A null or blank reason becomes empty, and an empty reason refuses the rejection. A
        // reason made only of control characters also ends up empty.
        var clean = Cut(Plain((reason ?? "").Trim()), 500);
        if (clean.Length == 0 || file.UploadId == null || file.Review != DocumentReview.Pending)
        {
            return false;
        }

        var now = clock.GetUtcNow();
        file.Review = DocumentReview.Rejected;
        file.ReviewedAt = now;
        file.ReviewedByName = byName;
        file.RejectReason = clean;

        var r = file.Request;
        audit.Add("docrequest.file_rejected", r.CustomerId, "DocumentRequestUpload", file.Id.ToString(), new { r.Title, file.FileName, Reason = clean });

        // Rejecting a file reopens the item only when it was the last live file and the item was
        // in review or accepted. Otherwise only the file row changes and no mail goes out.
        if (await db.DocumentRequestUploads.AnyAsync(u => u.RequestId == r.Id && u.Id != file.Id && u.UploadId != null &&
                (u.Review == DocumentReview.Pending || u.Review == DocumentReview.Accepted), ct) ||
            r.Status is not (DocumentRequestStatus.Received or DocumentRequestStatus.Accepted))
        {
            // Another file is still waiting or accepted, or the request is not in review — the
            // file is rejected and nothing else changes.
            return true;
        }

        // Reopen clears the review and reminder fields. The reason is set after it, so the
        // customer sees why the file was rejected.
        Reopen(r);
        r.RejectReason = clean;
        await emails.QueueRejectedAsync(customer, r, file.FileName, clean, r.BaseUrl, ct);
        await CheckCompleteAsync(r.BatchId, ct);

        return true;
    }

    /// <summary>
    /// For example, 250 characters with a maximum of 200 keeps the first 200 characters.
    /// </summary>
    private static string Cut(string value, int max) => value.Length <= max ? value : value[..max];

    /// <summary>Drops control characters.</summary>
    private static string Plain(string value) => new(value.Where(c => !char.IsControl(c)).ToArray());

    public IQueryable<DocumentRequest> Visible(DocumentRequestViewer viewer)
        => viewer.SeesAll ? db.DocumentRequests : db.DocumentRequests.Where(r => viewer.AccountManagerId != null && r.Customer.AccountManagerId == viewer.AccountManagerId);

    // ---- Batch completion: one email per finished batch, ever ----

    /// <summary>
    /// Recomputes a batch's completed mark from its requests (cancelled ones ignored). A batch
    /// with nothing left but cancelled requests, or with any request not finished, is not
    /// complete. The first time a batch becomes complete it is logged and the one note to its
    /// managers is queued; the note goes out only once.
    /// </summary>
    public async Task CheckCompleteAsync(Guid batchId, CancellationToken ct = default)
    {
        var batch = await db.DocumentRequestBatches.Include(b => b.Customer).SingleOrDefaultAsync(b => b.Id == batchId, ct);
        if (batch == null)
        {
            return;
        }

        // Cancelled requests are dropped in memory after loading. A batch made only of cancelled
        // requests leaves the list empty and counts as not complete.
        var requests = (await db.DocumentRequests.Where(r => r.BatchId == batchId).ToListAsync(ct))
            .Where(r => r.Status != DocumentRequestStatus.Cancelled).ToList();
        // A batch that is no longer complete loses its completed mark so it can complete again
        // later. CompletionEmailAt is left as it is, so a later completion does not send the
        // managers a second note.
        if (requests.Count == 0 || !requests.All(r => IsDone(r.Status)))
        {
            batch.CompletedAt = null;
            return;
        }

        // The batch was already complete, so there is no new audit row and no second note.
        if (batch.CompletedAt != null)
        {
            return;
        }

        batch.CompletedAt = clock.GetUtcNow();
        audit.Add("docrequest.completed", batch.CustomerId, "DocumentRequestBatch", batch.Id.ToString(), new { batch.Title, Accepted = requests.Count(r => r.Status == DocumentRequestStatus.Accepted), NotApplicable = requests.Count(r => r.Status == DocumentRequestStatus.NotApplicable) });

        if (batch.CompletionEmailAt == null)
        {
            var queued = await staffEmails.QueueCompleteAsync(batch.Customer, batch, requests, ct);
            if (queued)
            {
                // This is set only when the note was actually queued. If nothing was queued, the
                // next time the batch completes it tries again.
                batch.CompletionEmailAt = batch.CompletedAt;
            }
        }
    }

    // ---- Upload targets ----

    /// <summary>The request an upload may be attached to: an open request of this customer, or a
    /// received stakeholder-identity request. Anything else is a 404 upload error.</summary>
    public async Task<DocumentRequest?> UploadTargetAsync(Guid customerId, Guid requestId, CancellationToken ct = default)
        => await db.DocumentRequests.AsNoTracking().SingleOrDefaultAsync(r => r.Id == requestId && r.CustomerId == customerId &&
            (r.Status == DocumentRequestStatus.Open || (r.Status == DocumentRequestStatus.Received && r.ItemKey == "identity.stakeholder")), ct)
            ?? throw new UploadException(404, L["This document request is no longer open. Reload the page."], "request_not_found");
}
