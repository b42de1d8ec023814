using System.Security.Cryptography;
using CustomerPortal.Data;
using CustomerPortal.Services.M365;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Uploads;

public partial class DuplicateUploadCleanup
{
    /// <summary>
    /// Step 2: hashes up to <see cref="DownloadsPerRun"/> Uploads that still have no checked hash
    /// by downloading them, one at a time with <see cref="DownloadPause"/> between. A file larger
    /// than <see cref="MaxDownloadBytes"/> is never downloaded.
    /// </summary>
    /// <returns>How many were hashed, and whether more are waiting.</returns>
    private async Task<(int Downloaded, bool MoreToDo)> HashByDownloadAsync(CancellationToken ct)
    {
        var waiting = Db.Uploads
            .Where(u => !u.ContentSha256Verified && u.SharePointItemId != "" && u.SizeBytes <= MaxDownloadBytes);
        var batch = await waiting.OrderBy(u => u.CompletedAt).Take(DownloadsPerRun).ToListAsync(ct);
        if (batch.Count == 0) return (0, false);

        GraphConnection connection;
        try
        {
            connection = await Connector.ConnectAsync(ct);
        }
        catch (GraphNotReadyException)
        {
            return (0, false);
        }

        var downloaded = 0;
        foreach (var upload in batch)
        {
            if (downloaded > 0) await Task.Delay(DownloadPause, Clock, ct);
            var driveId = await Db.Customers.AsNoTracking().Where(c => c.Id == upload.CustomerId)
                .Select(c => c.SharePointDriveId).SingleOrDefaultAsync(ct);
            try
            {
                using var sha = SHA256.Create();
                await using (var hashing = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write))
                {
                    await connection.Graph.DownloadAsync(
                        $"drives/{driveId ?? connection.DriveId}/items/{upload.SharePointItemId}/content", hashing, ct);
                    await hashing.FlushFinalBlockAsync(ct);
                }
                upload.ContentSha256 = Convert.ToHexStringLower(sha.Hash!);
                upload.ContentSha256Verified = true;
                await Db.SaveChangesAsync(ct);
                downloaded++;
            }
            catch (Exception ex) when (ex is GraphException or HttpRequestException)
            {
                Logger.LogInformation("Duplicate clean-up could not download upload {UploadId}: {Message}",
                    upload.Id, ex.Message);
            }
        }

        return (downloaded, batch.Count == DownloadsPerRun && await waiting.CountAsync(ct) > 0);
    }

    /// <summary>
    /// Whether the Upload itself carries a link that a copy would not: a marked ID side or a front
    /// side it is paired with.
    /// </summary>
    private static bool IsLinkedByItself(Upload upload) =>
        upload.IdSide is not null || upload.IdFrontUploadId is not null;
}
