using System.Net.Http.Headers;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.M365;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Uploads;

/// <summary>
/// A large upload, from a name and a size to the file in the customer's folder. The browser
/// sends the file in 10 MiB pieces, each with the offset it builds on, and the bytes go on to
/// a Microsoft Graph upload session opened at the start.
/// </summary>
public partial class UploadService(
    AppDbContext db,
    GraphConnector connector,
    SharePointFolders folders,
    IHttpClientFactory httpFactory,
    IDataProtectionProvider protection,
    AuditLog audit,
    Notifier notifier,
    UploadLocks locks,
    IOptions<PortalOptions> options,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L,
    ILogger<UploadService> logger,
    DocumentRequests.DocumentRequestService documentRequests,
    M365.SharePointFiles sharePointFiles,
    Recognition.RecognitionQueue recognition,
    Recognition.RecognitionSignal recognitionSignal,
    UploadNotes notes,
    UploadDuplicates duplicates,
    VirusScan.UploadScan scan)
{
    /// <summary>The piece size the browser sends.</summary>
    public const int ChunkSize = 10 * 1024 * 1024;

    /// <summary>The named HTTP client that talks to Graph's upload URLs.</summary>
    public const string UploadHttpClientName = "graph-upload";

    /// <summary>Sessions a person may have open at once.</summary>
    public const int MaxOpenSessionsPerUser = 5;

    /// <summary>
    /// The purpose string is part of the key derivation. Changing it leaves every stored upload URL
    /// unreadable, so sessions still open could no longer be resumed or cancelled at Graph.
    /// </summary>
    private readonly IDataProtector _protector =
        protection.CreateProtector("CustomerPortal.UploadUrl.v1");

    /// <summary>No piece for this long and the session is dead; never less than five
    /// minutes.</summary>
    public TimeSpan IdleTimeout => TimeSpan.FromMinutes(Math.Max(5, options.Value.UploadIdleMinutes));

    /// <summary>The customer's own upload policy, or the default one (the row without a
    /// customer).</summary>
    public async Task<UploadPolicy> GetPolicyAsync(Guid customerId, CancellationToken ct = default) =>
        await db.UploadPolicies.AsNoTracking()
            .SingleOrDefaultAsync(p => p.CustomerId == customerId, ct)
        ?? await db.UploadPolicies.AsNoTracking()
            .SingleAsync(p => p.CustomerId == null, ct);

    /// <summary>The policy's allowed extensions, lower-cased, each with its dot as
    /// FileChecks.Extension gives it.</summary>
    public static IReadOnlyList<string> AllowedExtensions(UploadPolicy policy) =>
        policy.AllowedExtensions
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(e => "." + e.TrimStart('.').ToLowerInvariant())
            .ToList();

    /// <summary>
    /// Starts an upload: checks the name, the type, the size and that the same file isn't
    /// already there, works out which folder it goes into, and opens a session at Graph. The
    /// browser sends the bytes; nothing of <paramref name="size"/> is written here.
    /// </summary>
    /// <param name="requestId">The request the upload is for, if any: the file goes into that
    /// request's folder and is linked to it.</param>
    /// <param name="privateFor">A file for a person's own folder under Privé.</param>
    public async Task<UploadStart> StartAsync(
        Customer customer, Guid userId, string? requestedName, long size,
        CancellationToken ct = default, Guid? requestId = null, Guid? noteId = null,
        Person? privateFor = null, string? contentSha256 = null, Guid? personId = null)
    {
        // Cleaned once here, so the duplicate lookup and the stored session use the same form of
        // the hash.
        contentSha256 = UploadDuplicates.Clean(contentSha256);
        var now = clock.GetUtcNow();

        // A note the upload is filed under has to be the person's own and still be there.
        if (noteId is { } noteKey)
        {
            await notes.FindAsync(customer.Id, userId, noteKey, ct);
        }

        string[]? requestFolder = null;
        if (requestId is { } requestForFolder)
        {
            // The request has to be this customer's; its folder is where the file goes.
            var target = await documentRequests.UploadTargetAsync(customer.Id, requestForFolder, ct);
            requestFolder = await documentRequests.UploadFolderAsync(target, ct);
        }

        // This comes after the request block on purpose, so a personal folder replaces any request
        // folder worked out above. The request is still checked, though.
        if (privateFor is not null)
        {
            // A file for a person's own folder goes there and nowhere else: no request, no note.
            requestId = null;
            noteId = null;
            requestFolder = UploadService.PrivateFolder(privateFor.DisplayName);
        }
        // A person passed as privateFor wins over personId. This id also scopes the duplicate
        // lookup and the resume match below.
        var privatePersonId = privateFor?.Id ?? personId;

        var policy = await GetPolicyAsync(customer.Id, ct);

        var fileName = FileChecks.CleanName(requestedName);
        if (fileName is null)
        {
            throw await RejectAsync(customer, requestedName, "invalid_name",
                L["This file name can't be used. Rename the file and try again."].Value, ct);
        }

        // Compared against the lower-cased policy list, so a mixed-case extension only matches if
        // FileChecks.Extension lower-cases it.
        var extension = FileChecks.Extension(fileName);
        // Only what the policy allows, and never what UploadRules.Blocked stops.
        if (!AllowedExtensions(policy).Contains(extension) || UploadRules.Blocked.Contains(extension))
        {
            throw await RejectAsync(customer, fileName, "type_not_allowed",
                L["Files of this type ({0}) can't be uploaded.",
                    extension.Length > 0 ? extension : L["no extension"].Value].Value, ct);
        }

        // Zero and negative sizes are both refused here, before the size limit is checked.
        if (size <= 0)
        {
            throw await RejectAsync(customer, fileName, "empty",
                L["The file is empty."].Value, ct);
        }

        if (size > policy.MaxFileBytes)
        {
            throw await RejectAsync(customer, fileName, "too_large",
                L["The file is larger than the limit of {0}.", FormatSize(policy.MaxFileBytes)].Value,
                ct);
        }

        // The same content already there is refused before anything is opened.
        var duplicate = await duplicates.FindAsync(customer.Id, privatePersonId, contentSha256, ct);
        if (duplicate is not null)
        {
            throw await DuplicateAsync(customer, userId, fileName, duplicate, requestId, ct);
        }

        // An open session for the same file, size, request and personal folder is picked up
        // where it stopped rather than opened a second time.
        var open = await db.UploadSessions
            .Where(s => s.CustomerId == customer.Id && s.UserId == userId && s.Status == UploadStatus.Uploading)
            .ToListAsync(ct);
        // The request links of all open sessions are loaded in one query, so the match below needs
        // no query per session.
        var openIds = open.Select(s => s.Id).ToList();
        var requestOf = await db.DocumentRequestUploads.AsNoTracking()
            .Where(l => openIds.Contains(l.UploadSessionId))
            .ToDictionaryAsync(l => l.UploadSessionId, l => (Guid?)l.RequestId, ct);
        // All of these must hold: the same cleaned name, the same declared size, not yet expired
        // at Graph, not idle, the same request (null matches null) and the same personal folder.
        // The note is deliberately not part of the match.
        var match = open.FirstOrDefault(s =>
            s.FileName == fileName
            && s.DeclaredSize == size && s.ExpiresAt > now
            && now - s.LastActivityAt < IdleTimeout
            && requestOf.GetValueOrDefault(s.Id) == requestId
            && s.PrivatePersonId == privatePersonId);
        if (match is not null)
        {
            match.LastActivityAt = now;
            // A resume without a note keeps the note the session already had.
            match.UploadNoteId = noteId ?? match.UploadNoteId;
            // First one wins — this is what was going to be checked against, not a per-try value.
            match.ContentSha256 ??= contentSha256;
            await db.SaveChangesAsync(ct);
            // BytesReceived tells the browser where to continue, for example 30 MiB after three
            // pieces.
            return new UploadStart(match.Id, fileName, size, match.BytesReceived, ChunkSize);
        }

        // Only unexpired sessions count, so expired ones still marked Uploading don't block a new
        // start.
        if (open.Count(s => s.ExpiresAt > now) >= MaxOpenSessionsPerUser)
        {
            throw new UploadException(429,
                L["Too many uploads are running at once. Wait for one to finish."].Value,
                "too_many_open");
        }

        // Files finished in the last day and sessions still open both count against the
        // daily limit.
        if (policy.MaxFilesPerDay is { } maxPerDay)
        {
            // This is a rolling 24 hours, not a calendar day.
            var since = now.AddDays(-1);
            var soFar = await db.Uploads
                .Where(u => u.CustomerId == customer.Id && u.CompletedAt > since)
                .CountAsync(ct);
            var reserved = await db.UploadSessions
                .Where(s => s.CustomerId == customer.Id && s.Status == UploadStatus.Uploading
                    && s.ExpiresAt > now)
                .CountAsync(ct);
            // Example: with a limit of 10, 7 finished files and 3 open sessions, the next start is
            // refused. Open sessions of every user of the customer count here, not just this
            // user's.
            if (soFar + reserved >= maxPerDay)
            {
                throw await RejectAsync(customer, fileName, "daily_limit",
                    L["The limit of {0} files per day has been reached. Try again tomorrow.",
                        maxPerDay].Value, ct);
            }
        }

        // Opening the session at Graph is the fallible half: the connection may not be ready
        // or the tenant may refuse — either way nothing is stored.
        string? uploadUrl;
        string? folderItemId;
        DateTimeOffset expiresAt;
        try
        {
            var connection = await connector.ConnectAsync(ct, requireUploadTier: true);
            (var session, folderItemId) = await CreateSessionAsync(customer, connection, fileName, requestFolder, ct);
            // GetString gives null when the value isn't a string. The absolute-HTTPS check below
            // then refuses it.
            uploadUrl = session.GetProperty("uploadUrl").GetString();
            // Graph says when the session expires; an hour when it doesn't.
            expiresAt = session.TryGetProperty("expirationDateTime", out var exp)
                && exp.TryGetDateTimeOffset(out var parsed) ? parsed : now.AddHours(1);
        }
        catch (Exception ex) when (ex is GraphNotReadyException or GraphException)
        {
            logger.LogWarning("Could not start a SharePoint upload for {CustomerKey}: {Message}",
                customer.CustomerKey, ex.Message);
            throw new UploadException(503,
                L["Uploads are not available right now. Please try again later or contact your advisor."].Value,
                "not_ready");
        }

        // Only an absolute https URL is stored. Chunk bytes and the cancel DELETE are later sent
        // to it.
        if (!Uri.TryCreate(uploadUrl, UriKind.Absolute, out var uploadUri) || uploadUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new UploadException(502,
                L["Uploads are not available right now. Please try again later."].Value, "bad_upload_url");
        }

        var upload = new UploadSession
        {
            Id = Guid.NewGuid(),
            CustomerId = customer.Id,
            UserId = userId,
            FileName = fileName,
            DeclaredSize = size,
            Status = UploadStatus.Uploading,
            GraphUploadUrlProtected = _protector.Protect(uploadUrl),
            TargetFolderItemId = folderItemId,
            UploadNoteId = noteId,
            PrivatePersonId = privatePersonId,
            ContentSha256 = contentSha256,
            ExpiresAt = expiresAt,
            CreatedAt = now,
            LastActivityAt = now
        };
        db.UploadSessions.Add(upload);
        // Remembered for the whole session, so the file can be linked to the request once
        // it lands.
        if (requestId is { } forRequest)
        {
            // Added to the same context, so the link is saved together with the session in the
            // single save below.
            documentRequests.LinkUpload(forRequest, upload);
        }

        await db.SaveChangesAsync(ct);

        // A new session always starts at offset 0.
        return new UploadStart(upload.Id, fileName, size, 0, ChunkSize);
    }

    /// <summary>
    /// Checks a piece before its bytes are taken: the upload has to be this person's and still
    /// open, and the piece has to start where the last one ended. A finished upload passes.
    /// </summary>
    public async Task CheckChunkAsync(
        Guid customerId, Guid userId, Guid uploadId, long offset, CancellationToken ct = default)
    {
        var state = await db.UploadSessions.AsNoTracking()
            .Where(s => s.Id == uploadId && s.CustomerId == customerId && s.UserId == userId)
            .Select(s => new { s.Status, s.BytesReceived })
            .SingleOrDefaultAsync(ct)
            ?? throw NotFound();
        // A finished upload is let through, so a browser retrying its last piece after completion
        // gets a normal answer rather than an error.
        if (state.Status == UploadStatus.Completed)
        {
            return;
        }

        if (state.Status != UploadStatus.Uploading)
        {
            throw NotFound();
        }

        // Any gap or overlap is refused with 409. The message tells the browser to continue from
        // the last saved point.
        if (offset != state.BytesReceived)
        {
            throw OutOfStep();
        }
    }

    /// <summary>
    /// Looks in the target folder for the file this session wrote: the same name, or the name
    /// with a number after it, created since the session opened and not yet recorded for the
    /// customer — one of the declared size first, then the oldest. Null when there is none or
    /// Graph can't be asked.
    /// </summary>
    private async Task<JsonDocument?> FindSavedFileAsync(
        Customer customer, UploadSession upload, CancellationToken ct)
    {
        var site = await db.Customers.AsNoTracking()
            .Where(c => c.Id == customer.Id)
            .Select(c => new { c.SharePointDriveId, c.SharePointFolderItemId })
            .SingleAsync(ct);
        if (site.SharePointDriveId is null || site.SharePointFolderItemId is null)
        {
            return null;
        }

        try
        {
            var graph = (await connector.ConnectAsync(ct, requireUploadTier: true)).Graph;
            var children = await graph.GetAsync(
                $"drives/{site.SharePointDriveId}/items/{upload.TargetFolderItemId ?? site.SharePointFolderItemId}/children?$select=id,name,size,createdDateTime&$top=999",
                ct);
            // For "report.pdf" the stem is "report" and the extension is ".pdf".
            var stem = Path.GetFileNameWithoutExtension(upload.FileName);
            var extension = Path.GetExtension(upload.FileName);
            var candidates = new List<(JsonElement Item, DateTimeOffset Created, bool SameSize)>();
            foreach (var child in children.GetProperty("value").EnumerateArray())
            {
                var name = child.TryGetProperty("name", out var nameProperty)
                    ? nameProperty.GetString() ?? ""
                    : "";
                // This also accepts the name with " <number>" before the extension, which is how a
                // name clash is answered in the folder. Example: for "report.pdf", "report 3.pdf"
                // gives Substring(7, 1) = "3", which parses; "report copy.pdf" does not.
                var sameName = string.Equals(name, upload.FileName, StringComparison.OrdinalIgnoreCase)
                    || (name.StartsWith(stem + " ", StringComparison.OrdinalIgnoreCase)
                        && name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(
                            name.Substring(stem.Length + 1, name.Length - extension.Length - (stem.Length + 1)),
                            out _));
                if (sameName
                    && child.TryGetProperty("createdDateTime", out var createdProperty)
                    && createdProperty.TryGetDateTimeOffset(out var created)
                    && created >= upload.CreatedAt.AddMinutes(-1))
                {
                    var sameSize = child.TryGetProperty("size", out var sizeProperty)
                        && sizeProperty.TryGetInt64(out var bytes) && bytes == upload.DeclaredSize;
                    candidates.Add((child, created, sameSize));
                }
            }

            // Files already recorded for this customer since the session opened are left out, so
            // two sessions can't claim the same item.
            var recorded = await db.Uploads.AsNoTracking()
                .Where(u => u.CustomerId == customer.Id && u.CompletedAt >= upload.CreatedAt)
                .Select(u => u.SharePointItemId)
                .ToListAsync(ct);
            // Same-size items come first (true sorts before false when descending), and then the
            // oldest.
            var found = candidates
                .Where(x => !recorded.Contains(x.Item.GetProperty("id").GetString()))
                .OrderByDescending(x => x.SameSize)
                .ThenBy(x => x.Created)
                .Select(x => (JsonElement?)x.Item)
                .FirstOrDefault();
            // Parsed into a separate document, because the element belongs to the children
            // response.
            return found is { } item ? JsonDocument.Parse(item.GetRawText()) : null;
        }
        catch (Exception ex) when (ex is GraphException or GraphNotReadyException
            or KeyNotFoundException or InvalidOperationException)
        {
            // These exception types also cover a response missing "value" or "id", or a value of
            // the wrong JSON kind. All of them are treated as "not found".
            return null;
        }
    }

    /// <summary>Cancels an open upload at the person's request, at Graph as well.</summary>
    public async Task CancelAsync(Customer customer, Guid userId, Guid uploadId, CancellationToken ct = default)
    {
        // Holding the session's lock keeps a cancel from racing a piece in flight or the idle
        // sweep.
        using var _ = await locks.AcquireAsync(uploadId, ct);
        var upload = await FindOpenAsync(customer.Id, userId, uploadId, ct);
        await EndAsync(upload, UploadStatus.Cancelled, null, cancelAtGraph: true, ct);
        audit.Add("upload.cancelled", customer.Id, nameof(UploadSession), upload.Id.ToString(),
            new { upload.FileName, Received = upload.BytesReceived, Of = upload.DeclaredSize });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Where a personal file goes: <c>Privé/&lt;name&gt;</c>. The name is cleaned of what a
    /// folder name can't hold; a person whose name has nothing usable in it lands in
    /// "Persoon".
    /// </summary>
    public static string[] PrivateFolder(string personName)
    {
        // Control characters and characters SharePoint folder names can't hold are dropped, and
        // leading or trailing dots and spaces are trimmed. Example: "  J. de Vries?." becomes "J.
        // de Vries".
        var clean = new string((personName ?? "").Where(c => !char.IsControl(c) && !"\"*:<>?/\\|#%~&{}".Contains(c)).ToArray())
            .Trim().Trim('.').Trim();
        // The name is capped at 100 characters and trimmed again, since the cut can leave a
        // trailing space.
        return ["Privé", clean.Length == 0 ? "Persoon" : clean.Length > 100 ? clean[..100].Trim() : clean];
    }

    /// <summary>
    /// Customer and user are both part of the filter, so another person's upload id answers 404
    /// like a missing one.
    /// </summary>
    private async Task<UploadSession> FindAsync(Guid customerId, Guid userId, Guid uploadId, CancellationToken ct) =>
        await db.UploadSessions
            .SingleOrDefaultAsync(s => s.Id == uploadId && s.CustomerId == customerId && s.UserId == userId, ct)
        ?? throw NotFound();

    private async Task<UploadSession> FindOpenAsync(Guid customerId, Guid userId, Guid uploadId, CancellationToken ct)
    {
        var upload = await FindAsync(customerId, userId, uploadId, ct);
        if (upload.Status != UploadStatus.Uploading)
        {
            throw NotFound();
        }

        return upload;
    }

    private UploadException NotFound() =>
        new(404, L["This upload no longer exists. Please upload the file again."].Value, "not_found");

    private UploadException OutOfStep() =>
        new(409, L["The upload is out of step. It continues from the last saved point."].Value, "offset_mismatch");

    /// <summary>
    /// Closes the upload, removes the spooled bytes, and cancels the session at Graph. A
    /// Graph problem here is only logged.
    /// </summary>
    private async Task EndAsync(
        UploadSession upload, UploadStatus status, string? error, bool cancelAtGraph, CancellationToken ct)
    {
        // An ended or completed session has an empty URL, so Graph is never asked twice.
        if (cancelAtGraph && upload.GraphUploadUrlProtected.Length > 0)
        {
            try
            {
                using var request = new HttpRequestMessage(
                    HttpMethod.Delete, _protector.Unprotect(upload.GraphUploadUrlProtected));
                using var response = await httpFactory.CreateClient(UploadHttpClientName)
                    .SendAsync(request, ct);
                // Any answer is fine; the session ends here either way.
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                logger.LogInformation("Cancelling upload {UploadId} at SharePoint failed: {Message}",
                    upload.Id, ex.Message);
            }
        }

        // The spool goes whatever status follows. This runs before the save, so the bytes are gone
        // even if the save fails.
        scan.DeleteSpool(upload.Id);
        upload.Status = status;
        upload.ErrorCode = error;
        // Useless once the session is over — dropped so a list of failures doesn't keep a
        // Graph URL around for nothing.
        upload.GraphUploadUrlProtected = "";
        upload.LastActivityAt = clock.GetUtcNow();
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Ends sessions nobody used for the idle limit. Takes each session's own lock, so
    /// it waits out a piece in flight rather than ending it under the request's feet.</summary>
    /// <returns>How many were ended.</returns>
    public async Task<int> AbandonIdleAsync(CancellationToken ct = default)
    {
        // Example: with a 30-minute idle limit at 12:00, sessions last touched before 11:30 are
        // ended.
        var cutoff = clock.GetUtcNow() - IdleTimeout;
        var stale = await db.UploadSessions
            .Where(s => s.Status == UploadStatus.Uploading && s.LastActivityAt < cutoff)
            .Select(s => s.Id)
            .ToListAsync(ct);
        var ended = 0;
        foreach (var id in stale)
        {
            using var _ = await locks.AcquireAsync(id, ct);
            var upload = await db.UploadSessions.SingleOrDefaultAsync(s => s.Id == id, ct);
            if (upload is null)
            {
                continue;
            }

            // Read afresh before ending it: a piece may have landed while this waited for the
            // lock.
            await db.Entry(upload).ReloadAsync(ct);
            // Skipped when another request finished, cancelled or advanced the session while this
            // loop waited for the lock.
            if (upload.Status != UploadStatus.Uploading || upload.LastActivityAt >= cutoff)
            {
                continue;
            }

            await EndAsync(upload, UploadStatus.Abandoned, "idle", cancelAtGraph: true, ct);
            audit.Add("upload.abandoned", upload.CustomerId, nameof(UploadSession), upload.Id.ToString(),
                new { upload.FileName, Received = upload.BytesReceived, Of = upload.DeclaredSize },
                actorLabel: "system");
            // Saved per session, so a failure further on leaves the sessions already ended as
            // ended.
            await db.SaveChangesAsync(ct);
            ended++;
        }

        return ended;
    }

    /// <summary>
    /// Records a file Graph reports as finished: the upload row, the audit line, the
    /// advisor's notification and the recognition request, in one save. A session that is
    /// already completed answers as it did the first time.
    /// </summary>
    private async Task<ChunkResult> CompleteAsync(
        Customer customer, UploadSession upload, JsonElement item, CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        // This is what makes a repeat call safe. The declared size is returned, not the size Graph
        // reported the first time.
        if (upload.Status == UploadStatus.Completed)
        {
            return new ChunkResult(upload.DeclaredSize, true, upload.FileName);
        }

        // Graph's name and size win, since SharePoint may have renamed the file on a clash; the
        // session's values are the fallback.
        var name = item.TryGetProperty("name", out var nameProperty)
            ? nameProperty.GetString() ?? upload.FileName
            : upload.FileName;
        var size = item.TryGetProperty("size", out var sizeProperty)
            && sizeProperty.TryGetInt64(out var value)
                ? value : upload.DeclaredSize;

        var file = new CustomerPortal.Data.Upload
        {
            Id = Guid.NewGuid(),
            CustomerId = customer.Id,
            UserId = upload.UserId,
            UploadSessionId = upload.Id,
            FileName = name,
            SizeBytes = size,
            SharePointItemId = item.GetProperty("id").GetString(),
            CompletedAt = now,
            UploadNoteId = upload.UploadNoteId,
            PrivatePersonId = upload.PrivatePersonId,
            ContentSha256 = upload.ContentSha256
        };

        // A personal file outside a document request is filed in the person's own folder and
        // counts as filed from the start.
        if (upload.PrivatePersonId is { } privateFor
            && !await db.DocumentRequestUploads.AnyAsync(l => l.UploadSessionId == upload.Id, ct))
        {
            var personName = await db.Persons.AsNoTracking()
                .Where(p => p.Id == privateFor)
                .Select(p => p.DisplayName)
                .SingleOrDefaultAsync(ct);
            // Example: "Privé/J. de Vries/report.pdf". A person who no longer exists falls back to
            // "Persoon".
            file.SharePointPath = string.Join("/", UploadService.PrivateFolder(personName ?? "")) + "/" + name;
            file.FiledAt = now;
        }

        db.Uploads.Add(file);

        scan.DeleteSpool(upload.Id);
        // Marked as fully received so the chunk check lets later retries through.
        upload.BytesReceived = upload.DeclaredSize;
        upload.Status = UploadStatus.Completed;
        upload.GraphUploadUrlProtected = "";
        upload.LastActivityAt = now;

        var sender = await db.Users.AsNoTracking().Where(u => u.Id == upload.UserId)
            .Select(u => new { u.DisplayName, u.Email }).SingleOrDefaultAsync(ct);
        var note = upload.UploadNoteId is { } noteId
            ? await db.UploadNotes.AsNoTracking()
                .SingleOrDefaultAsync(n => n.Id == noteId && n.CustomerId == customer.Id, ct)
            : null;

        object details;
        if (note is not null)
        {
            details = new { FileName = name, Size = size, NoteId = note.Id, NoteLength = note.Text.Length };
        }
        else if (file.PrivatePersonId is { } personId)
        {
            details = new { FileName = name, Size = size, PersonId = personId };
        }
        else
        {
            details = new { FileName = name, Size = size };
        }

        audit.Add("upload.completed", customer.Id, nameof(CustomerPortal.Data.Upload), file.Id.ToString(), details);

        // The advisor hears of the file from the notifier unless the document request
        // already took care of it.
        if (!await documentRequests.UploadCompletedAsync(customer, upload, file, sender?.DisplayName, ct))
        {
            await notifier.QueueUploadAsync(customer, name, size,
                sender?.DisplayName, sender?.Email, ct, note);
        }

        var recognitionRequest = await recognition.EnqueueAsync(file, ct);

        // One save writes the upload row, the session state, the audit line, the notification and
        // the recognition request together.
        await db.SaveChangesAsync(ct);

        // Only after the save, so the reader never wakes for a row that isn't there.
        if (recognitionRequest is not null)
        {
            recognitionSignal.Wake();
        }

        return new ChunkResult(size, true, name);
    }

    /// <summary>
    /// Refuses a file whose content is already there. When the upload is for a request and
    /// the existing file isn't linked to one yet, it now counts for that request.
    /// </summary>
    /// <returns>The rejection to throw (the audit line is written either way).</returns>
    private async Task<UploadException> DuplicateAsync(
        Customer customer, Guid userId, string fileName, Upload existing, Guid? requestId, CancellationToken ct)
    {
        var message = duplicates.CustomerMessage(existing);
        var code = "duplicate";
        // A link is added only when the existing file has no request yet. A file already tied to a
        // request stays refused as a plain duplicate.
        if (requestId is { } forRequest && !await db.DocumentRequestUploads.AnyAsync(
                l => l.UploadId == existing.Id, ct))
        {
            var target = await db.DocumentRequests.SingleOrDefaultAsync(
                r => r.Id == forRequest && r.CustomerId == customer.Id, ct);
            if (target is not null)
            {
                var who = await db.Users.AsNoTracking()
                    .Where(u => u.Id == userId)
                    .Select(u => u.DisplayName)
                    .SingleOrDefaultAsync(ct);
                // A null result from AssignFileAsync means the file was assigned. Only then does
                // the message and code say so.
                if (await documentRequests.AssignFileAsync(existing, target, who, ct) is null)
                {
                    message += " " + L["It now counts for this document too."].Value;
                    code = "duplicate_linked";
                }
            }
        }
        audit.Add("upload.rejected", customer.Id, nameof(Upload), existing.Id.ToString(),
            new { FileName = fileName.Length <= 260 ? fileName : fileName[..260], Reason = code,
                  Copy = existing.FileName, existing.CompletedAt });
        await db.SaveChangesAsync(ct);
        return new UploadException(409, message, code);
    }

    /// <summary>
    /// Logs a refused start and builds the client error for it — callers <c>throw</c> it.
    /// </summary>
    private async Task<UploadException> RejectAsync(
        Customer customer, string? fileName, string code, string message, CancellationToken ct)
    {
        audit.Add("upload.rejected", customer.Id, null, null,
            new { FileName = fileName?[..Math.Min(fileName.Length, 260)], Reason = code, }, default, null);
        await db.SaveChangesAsync(ct);
        return new UploadException(400, message, code);
    }

    /// <summary>Writes a spool piece, exactly where the file ends or where it was cut off.
    /// False when that isn't a place the spool has reached.</summary>
    private static async Task<bool> WriteSpoolAsync(string path, long offset, byte[] data, int length,
        CancellationToken ct)
    {
        // Offset 0 always starts a new spool, creating the folder if needed and replacing any old
        // file.
        if (offset == 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        }
        else if (!File.Exists(path) || new FileInfo(path).Length < offset)
        {
            return false;
        }

        await using var file = new FileStream(
            path, offset == 0 ? FileMode.Create : FileMode.Open, FileAccess.Write, FileShare.None);
        // From offset to the end of the file, and nothing after it: an old tail past the
        // offset no longer belongs to the file.
        file.SetLength(offset);
        file.Seek(offset, SeekOrigin.Begin);
        await file.WriteAsync(data.AsMemory(0, length), ct);
        await file.FlushAsync(ct);
        return true;
    }

    /// <summary>
    /// A byte count in the largest unit it fills, for the messages a person sees.
    /// </summary>
    public static string FormatSize(long bytes)
    {
        // These are binary units: 1,572,864 bytes shows as "1.5 MB". The decimal separator follows
        // the current culture.
        const double kilo = 1024;
        const double mega = kilo * 1024;
        const double giga = mega * 1024;

        return bytes >= giga ? $"{bytes / giga:0.#} GB"
            : bytes >= mega ? $"{bytes / mega:0.#} MB"
            : bytes >= kilo ? $"{bytes / kilo:0.#} KB"
            : $"{bytes} bytes";
    }
}
