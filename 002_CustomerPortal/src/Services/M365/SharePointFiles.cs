/*
 * Finds or creates a customer's SharePoint folders and uploads files into them through Microsoft
 * Graph. SubfolderAsync reads the customer's stored drive and folder ids from the database, asks
 * SharePointFolders to make the customer's folder when it is missing or on another drive, then
 * creates or finds each named folder beneath it. Its (drive id, folder id) result is the parent
 * that UploadAsync takes, and UploadAsync sends the content in chunks to an upload session.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.M365;

public record SharePointFile(string Id, string Name, string? WebUrl);

// Files documents into a customer's SharePoint folder through Microsoft Graph.
public partial class SharePointFiles(AppDbContext db, SharePointFolders folders, IHttpClientFactory httpFactory)
{
    // Upload chunk size; a multiple of the 320 KiB Graph requires.
    private const long ChunkSize = 10 * 1024 * 1024;

    // Resolves the first path element as the customer's folder, then creates (or finds)
    // each further element beneath it. Returns the drive id and the folder's item id.
    public async Task<(string, string)> SubfolderAsync(GraphConnection connection, Guid customerId, IReadOnlyList<string> path, CancellationToken ct)
    {
        // The first name becomes a folder inside the customer's folder, so ["Invoices", "Paid"]
        // yields Invoices, then Paid inside it. An empty list fails here.
        var folder = await SubfolderAsync(connection, customerId, path[0], ct);
        // Each later name is made under the previous folder, and the drive id carries over
        // unchanged.
        foreach (var name in path.Skip(1))
            folder = (folder.Item1, await ChildFolderAsync(connection, folder.Item1, folder.Item2, name, ct));
        return folder;
    }

    /// <summary>
    /// The folder of that name in the customer's own folder, made when missing; the customer's
    /// folder is made first when the customer has none on the connection's drive.
    /// </summary>
    public async Task<(string DriveId, string FolderId)> SubfolderAsync(GraphConnection connection, Guid customerId, string name, CancellationToken ct)
    {
        // Runs at most twice: a read, then one EnsureAsync and a second read. It throws rather
        // than loop when the folder still does not match.
        for (var attempt = 0; ; attempt++)
        {
            // The ids are reread on each attempt so that ids stored by EnsureAsync can be picked
            // up.
            var stored = await db.Customers.AsNoTracking().Where(c => c.Id == customerId)
                .Select(c => new { c.SharePointDriveId, c.SharePointFolderItemId }).SingleOrDefaultAsync(ct)
                ?? throw new InvalidOperationException("The company no longer exists.");
            // A folder recorded on a different drive from the connection's is treated as missing.
            if (stored.SharePointFolderItemId is { } folderId && stored.SharePointDriveId == connection.DriveId)
                return (connection.DriveId, await ChildFolderAsync(connection, connection.DriveId, folderId, name, ct));
            var made = await folders.EnsureAsync(customerId, null, ct);
            // On the second attempt this throws even when EnsureAsync reported success, with that
            // result's message.
            if (!made.Ok || attempt > 0)
                throw new InvalidOperationException(made.Message);
        }
    }

    // Creates the child folder; if one of that name already exists, returns its id instead.
    private static async Task<string> ChildFolderAsync(GraphConnection connection, string driveId, string parentId, string name, CancellationToken ct)
    {
        try
        {
            // With "fail", an existing name gives 409 Conflict instead of a renamed copy, which
            // leads to the lookup below.
            var created = await connection.Graph.PostAsync($"drives/{driveId}/items/{parentId}/children",
                new Dictionary<string, object>
                {
                    ["name"] = name,
                    ["folder"] = new { },
                    ["@microsoft.graph.conflictBehavior"] = "fail"
                }, ct);
            return created.GetProperty("id").GetString()!;
        }
        catch (GraphException ex) when (ex.Status == HttpStatusCode.Conflict)
        {
            // The name is escaped as a single path segment, so spaces, '#' or '/' stay part of the
            // name.
            var existing = await connection.Graph.GetAsync($"drives/{driveId}/items/{parentId}:/{Uri.EscapeDataString(name)}", ct);
            return existing.GetProperty("id").GetString()!;
        }
    }

    public Task<SharePointFile> UploadAsync(GraphConnection connection, (string, string) parent, string fileName, byte[] content, CancellationToken ct)
        => UploadAsync(connection, parent, fileName, new MemoryStream(content, false), ct);

    // Uploads through an upload session in chunks; a name clash makes SharePoint rename the file.
    public async Task<SharePointFile> UploadAsync(GraphConnection connection, (string, string) parent, string fileName, Stream content, CancellationToken ct)
    {
        var session = await connection.Graph.PostAsync(
            $"drives/{parent.Item1}/items/{parent.Item2}:/{Uri.EscapeDataString(fileName)}:/createUploadSession",
            new { item = new Dictionary<string, object> { ["@microsoft.graph.conflictBehavior"] = "rename" } }, ct);
        if (!Uri.TryCreate(session.GetProperty("uploadUrl").GetString(), UriKind.Absolute, out var url)
            || url.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("SharePoint gave no usable upload address.");

        // Chunks go straight to the session's upload URL with this client, not through
        // connection.Graph.
        var client = httpFactory.CreateClient("graph-upload");
        // Only the bytes from the current position on are sent, and the stream must report its
        // Length. A 25 MiB stream at position 0 goes as 10, 10 and 5 MiB.
        var total = content.Length - content.Position;
        // With empty content the loop never runs, and the method ends in the "did not confirm"
        // exception.
        var buffer = new byte[(int)Math.Min(ChunkSize, Math.Max(total, 1L))];
        long offset = 0;
        while (offset < total)
        {
            var length = (int)Math.Min(ChunkSize, total - offset);
            // This throws if the stream ends before the length it reported.
            await content.ReadExactlyAsync(buffer.AsMemory(0, length), ct);
            using var request = new HttpRequestMessage(HttpMethod.Put, url)
            {
                Content = new ByteArrayContent(buffer, 0, length)
            };
            // For that 25 MiB stream the last chunk is sent as bytes 20971520-26214399/26214400.
            request.Content.Headers.ContentRange = new ContentRangeHeaderValue(offset, offset + length - 1, total);
            using var response = await client.SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            // 200 or 201 marks the final chunk, and the body is then the finished item.
            if (response.StatusCode is HttpStatusCode.OK or HttpStatusCode.Created)
            {
                using var doc = JsonDocument.Parse(body);
                var item = doc.RootElement;
                return new SharePointFile(
                    item.GetProperty("id").GetString()!,
                    item.TryGetProperty("name", out var name) ? name.GetString() ?? fileName : fileName,
                    item.TryGetProperty("webUrl", out var webUrl) ? webUrl.GetString() : null);
            }
            // 202 means more chunks are expected. Any other status ends the upload with that
            // status.
            if (response.StatusCode != HttpStatusCode.Accepted)
                throw new GraphException(response.StatusCode, null, "The upload was refused.");
            offset += length;
        }
        throw new InvalidOperationException("SharePoint did not confirm the upload.");
    }
}

public record FolderResult(bool Ok, string Message, bool Unchanged = false);
