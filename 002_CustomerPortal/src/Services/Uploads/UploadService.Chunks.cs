using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.VirusScan;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Uploads;

public partial class UploadService
{
    /// <summary>
    /// Opens the Graph upload session for a new file: in the request's or person's folder when
    /// there is one (made when missing), else in the customer's own folder. A name clash makes
    /// SharePoint rename the file.
    /// </summary>
    /// <returns>Graph's session answer and the folder the file goes into.</returns>
    private async Task<(JsonElement Session, string? FolderItemId)> CreateSessionAsync(
        Customer customer, GraphConnection connection, string fileName, string[]? folder, CancellationToken ct)
    {
        (string DriveId, string FolderId) parent;
        if (folder is { Length: > 0 })
        {
            parent = await sharePointFiles.SubfolderAsync(connection, customer.Id, folder, ct);
        }
        else
        {
            parent = await CustomerFolderAsync(customer, connection, ct);
        }

        var session = await connection.Graph.PostAsync(
            $"drives/{parent.DriveId}/items/{parent.FolderId}:/{Uri.EscapeDataString(fileName)}:/createUploadSession",
            new { item = new Dictionary<string, object> { ["@microsoft.graph.conflictBehavior"] = "rename" } }, ct);
        return (session, parent.FolderId);
    }

    /// <summary>The customer's folder on the connection's drive, made once when it is missing.</summary>
    private async Task<(string DriveId, string FolderId)> CustomerFolderAsync(
        Customer customer, GraphConnection connection, CancellationToken ct)
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var stored = await db.Customers.AsNoTracking()
                .Where(c => c.Id == customer.Id)
                .Select(c => new { c.SharePointDriveId, c.SharePointFolderItemId })
                .SingleAsync(ct);
            if (stored.SharePointFolderItemId is { } id && stored.SharePointDriveId == connection.DriveId)
            {
                return (stored.SharePointDriveId, id);
            }

            var made = await folders.EnsureAsync(customer.Id, null, ct);
            if (!made.Ok)
            {
                throw new GraphNotReadyException(made.Message);
            }
        }

        throw new GraphNotReadyException(L["The company has no SharePoint folder yet."].Value);
    }

    /// <summary>
    /// Takes one piece: spools it, checks the first piece's content against the file type, and
    /// passes it on to the Graph upload session. The last piece is held back until the whole
    /// spooled file passed the virus scan; Graph's answer to it completes the upload.
    /// </summary>
    public async Task<ChunkResult> PutChunkAsync(
        Customer customer, Guid userId, Guid uploadId, long offset, byte[] data, int length,
        CancellationToken ct = default)
    {
        using var _ = await locks.AcquireAsync(uploadId, ct);
        var upload = await FindAsync(customer.Id, userId, uploadId, ct);
        // A repeated last piece after completion answers as the first time did.
        if (upload.Status == UploadStatus.Completed)
        {
            return new ChunkResult(upload.DeclaredSize, true, upload.FileName);
        }

        if (upload.Status != UploadStatus.Uploading)
        {
            throw NotFound();
        }

        if (offset != upload.BytesReceived)
        {
            throw OutOfStep();
        }

        // Only the last piece may be shorter than a full one.
        var remaining = upload.DeclaredSize - upload.BytesReceived;
        if (length <= 0 || length > remaining || (length < ChunkSize && length != remaining))
        {
            throw new UploadException(400, L["The upload data is not what was expected."].Value, "bad_chunk");
        }

        if (upload.ExpiresAt <= clock.GetUtcNow())
        {
            await EndAsync(upload, UploadStatus.Abandoned, "expired", cancelAtGraph: true, ct);
            throw NotFound();
        }

        if (offset == 0 && !FileChecks.ContentMatchesExtension(
                FileChecks.Extension(upload.FileName), data.AsSpan(0, Math.Min(length, 65536))))
        {
            await EndAsync(upload, UploadStatus.Failed, "content_mismatch", cancelAtGraph: true, ct);
            throw await RejectAsync(customer, upload.FileName, "content_mismatch",
                L["The file's content does not match its type, so it was not accepted."].Value, ct);
        }

        var spool = scan.SpoolPath(upload.Id);
        if (!await WriteSpoolAsync(spool, offset, data, length, ct))
        {
            await EndAsync(upload, UploadStatus.Failed, "spool_lost", cancelAtGraph: true, ct);
            throw NotFound();
        }

        var last = offset + length == upload.DeclaredSize;
        if (last)
        {
            var sender = await db.Users.AsNoTracking().Where(u => u.Id == userId)
                .Select(u => u.DisplayName).SingleOrDefaultAsync(ct);
            var verdict = await scan.CheckFileAsync(spool,
                new ScanSubject("upload", upload.FileName, customer.Id, userId, sender), ct);
            if (!verdict.Allowed)
            {
                await EndAsync(upload, UploadStatus.Failed, verdict.Code, cancelAtGraph: true, ct);
                throw await RejectAsync(customer, upload.FileName, verdict.Code ?? "refused",
                    verdict.Message ?? scan.RefusedMessage, ct);
            }

            // The hash of the bytes that were really received is what the file is known by.
            await using (var spooled = File.OpenRead(spool))
            {
                upload.ContentSha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(spooled, ct));
            }
        }

        using var request = new HttpRequestMessage(HttpMethod.Put, _protector.Unprotect(upload.GraphUploadUrlProtected))
        {
            Content = new ByteArrayContent(data, 0, length)
        };
        request.Content.Headers.ContentRange = new ContentRangeHeaderValue(offset, offset + length - 1, upload.DeclaredSize);
        HttpResponseMessage response;
        try
        {
            response = await httpFactory.CreateClient(UploadHttpClientName).SendAsync(request, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            logger.LogWarning("A piece of upload {UploadId} did not reach SharePoint: {Message}", upload.Id, ex.Message);
            // The answer to the last piece may be lost while the file itself was saved.
            if (last && await FindSavedFileAsync(customer, upload, ct) is { } saved)
            {
                using (saved)
                {
                    return await CompleteAsync(customer, upload, saved.RootElement, ct);
                }
            }

            throw new UploadException(503,
                L["Uploads are not available right now. Please try again later."].Value, "not_ready");
        }

        using (response)
        {
            if (response.StatusCode is HttpStatusCode.OK or HttpStatusCode.Created)
            {
                using var item = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                return await CompleteAsync(customer, upload, item.RootElement, ct);
            }

            if (response.StatusCode == HttpStatusCode.Accepted && !last)
            {
                upload.BytesReceived += length;
                upload.LastActivityAt = clock.GetUtcNow();
                await db.SaveChangesAsync(ct);
                return new ChunkResult(upload.BytesReceived, false, upload.FileName);
            }

            logger.LogWarning("SharePoint refused a piece of upload {UploadId}: {Status}", upload.Id, (int)response.StatusCode);
            // A last piece sent again after its answer was lost finds the file already saved.
            if (last && await FindSavedFileAsync(customer, upload, ct) is { } stored)
            {
                using (stored)
                {
                    return await CompleteAsync(customer, upload, stored.RootElement, ct);
                }
            }

            // The session at Graph is gone: it can't be continued.
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            {
                await EndAsync(upload, UploadStatus.Failed, "session_gone", cancelAtGraph: false, ct);
                throw NotFound();
            }

            throw new UploadException(502,
                L["Uploads are not available right now. Please try again later."].Value, "graph_refused");
        }
    }
}
