using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.M365;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Documents;

public sealed record FilingResult(bool Ok, string? Path, string? Error)
{
    public static FilingResult Fail(string error) => new(false, null, error);
}

/// <summary>
/// Sorts a document into the customer's own SharePoint folder (spec §14.3) and keeps
/// the upload's category in step with the path.
/// </summary>
public class DocumentFiling(
    AppDbContext db,
    GraphConnector connector,
    SharePointFiles files,
    AuditLog audit,
    TimeProvider clock,
    ILogger<DocumentFiling> logger)
{
    private const int MaxDepth = 12;

    /// <summary>
    /// Moves the file into the folder of its category. Down from the year folder
    /// the year is part of the path - with no year (e.g. a personnel document) the category folder is it.
    /// The file stays where it is if it left the company folder (rename on a name clash, no retry).
    /// </summary>
    public async Task<FilingResult> FileAsync(
        Upload upload, string category, int? year, bool manual, string? byName,
        CancellationToken ct = default)
    {
        if (!DocumentCategories.IsKnown(category))
            return FilingResult.Fail("Unknown kind of document.");

        var customer = await db.Customers.AsNoTracking()
            .Where(c => c.Id == upload.CustomerId)
            .Select(c => new { c.SharePointDriveId, c.SharePointFolderItemId })
            .SingleOrDefaultAsync(ct);
        // A customer without a folder item id is refused before any Graph connection is made.
        if (customer?.SharePointFolderItemId == null)
            return FilingResult.Fail("The company has no SharePoint folder.");

        GraphConnection connection;
        try { connection = await connector.ConnectAsync(requireWrite: true, ct: ct); }
        catch (GraphNotReadyException ex) { return FilingResult.Fail($"SharePoint is not available: {ex.Message}"); }
        // The folder id only has meaning on the drive it was recorded for. If the connected drive
        // differs, this is treated like having no folder.
        if (customer.SharePointDriveId != connection.DriveId)
            return FilingResult.Fail("The company has no SharePoint folder.");

        var graph = connection.Graph;
        var drive = customer.SharePointDriveId;

        try
        {
            var item = await graph.GetAsync(
                $"drives/{drive}/items/{Uri.EscapeDataString(upload.SharePointItemId)}" +
                "?$select=id,name,parentReference,file", ct);
            // Folders and other items carry no "file" facet, so only real files are filed.
            if (!item.TryGetProperty("file", out _))
                return Refuse(upload, "not_a_file");

            // A file outside the company folder keeps its place - the filer never moves documents
            // it did not pick up (deleting a whole year folder must not drag foreign files along).
            var path = await PathInCompanyAsync(graph, drive, customer.SharePointFolderItemId!, item, ct);
            if (path == null) return Refuse(upload, "outside_company_folder");

            var target = DocumentCategories.FolderPath(category, year);
            // This resolves the target folder and returns its path and item id. The item id is
            // then compared with the file's current parent.
            var (folderPath, folderItemId) = await files.SubfolderAsync(connection, upload.CustomerId, target, ct);

            var name = item.GetProperty("name").GetString() ?? upload.FileName;
            string? currentParent = ParentId(item);
            // A file already in the right folder is not patched again, so it can never pick up a
            // clash rename by being filed twice.
            if (currentParent != folderItemId)
            {
                // Graph renames a file on a name clash (conflictBehavior).
                var moved = await graph.PatchAsync(
                    $"drives/{drive}/items/{Uri.EscapeDataString(upload.SharePointItemId)}" +
                    "?@microsoft.graph.conflictBehavior=rename",
                    new Dictionary<string, object?> { ["parentReference"] = new { id = folderItemId } }, ct);
                // After a clash rename, the name in the response differs from the old one. It
                // becomes the name stored and audited.
                if (moved.TryGetProperty("name", out var n)) name = n.GetString() ?? name;
            }

            var fullPath = string.Join("/", target) + "/" + name;
            var old = new { category = upload.Category, path };

            upload.Category = category;
            // Once a category was set by hand, it stays marked manual even when later filing is
            // automatic.
            upload.CategoryManual = manual || upload.CategoryManual;
            // The path and name are cut to 600 and 260 characters. Graph is not told about this,
            // so the stored value can differ from the real one.
            upload.SharePointPath = fullPath.Length <= 600 ? fullPath : fullPath[..600];
            upload.FiledAt = clock.GetUtcNow();
            // The portal name may end in a cleaned-up page suffix; the real name is in SharePoint.
            upload.FileName = name.Length <= 260 ? name : name[..260];

            // The audit entry keeps the old category and the old path inside the company folder
            // next to the new ones. renamed is true whenever the file was moved.
            audit.Add("document.filed", upload.CustomerId, "Upload", upload.Id.ToString(),
                new { from = old, to = new { category, path = fullPath }, manual,
                    renamed = currentParent != folderItemId },
                byName: manual ? byName : byName ?? "system");

            return new FilingResult(true, fullPath, null);
        }
        catch (GraphException ex)
        {
            logger.LogWarning("Filing upload {UploadId} failed: {Status} {Message}",
                upload.Id, ex.Status, ex.Message);
            return FilingResult.Fail($"SharePoint could not move the file: {ex.Message}");
        }
    }

    /// <summary>
    /// Records a category change that was already done - used when the document moved in SharePoint
    /// by hand and the portal picked it up during a synchronisation.
    /// </summary>
    public void Record(Upload upload, string category, bool manual, string? byName)
    {
        // A manual call is always recorded, even with the same category. An automatic one with no
        // change does nothing.
        if (upload.Category == category && !manual) return;
        var old = upload.Category;
        upload.Category = category;
        upload.CategoryManual = manual || upload.CategoryManual;
        // Only manual changes are audited. A category picked up by synchronisation is just stored.
        if (manual)
            audit.Add("document.category_changed", upload.CustomerId, "Upload", upload.Id.ToString(),
                new { from = old, to = category, moved = false }, byName: byName);
    }

    private FilingResult Refuse(Upload upload, string reason)
    {
        audit.Add("document.filing_refused", upload.CustomerId, "Upload", upload.Id.ToString(),
            new { upload.FileName, reason }, byName: "system");
        return FilingResult.Fail(reason == "outside_company_folder"
            ? "The file is no longer in the company's SharePoint folder, so it is not moved."
            : "This is not a file.");
    }

    private static string? ParentId(JsonElement item) =>
        item.TryGetProperty("parentReference", out var pr) && pr.TryGetProperty("id", out var id)
            ? id.GetString() : null;

    /// <summary>
    /// The item's folder path relative to the company's root folder; <c>null</c> if it
    /// is not inside that folder.
    /// </summary>
    internal static async Task<string?> PathInCompanyAsync(
        GraphClient graph, string drive, string companyFolderId, JsonElement item, CancellationToken ct)
    {
        // Names are collected from the item upward and reversed at the end. For example, file
        // "x.pdf" in "B" inside "A" under the company folder gives "A/B/x.pdf".
        var parts = new List<string> { item.GetProperty("name").GetString() ?? "" };
        var parent = ParentId(item);
        // Graph does not include the parent's name - every level is one request.
        for (var depth = 0; parent != null && depth < MaxDepth; depth++)
        {
            // The parent is compared before it is fetched, so a file directly in the company
            // folder costs no extra request.
            if (parent == companyFolderId)
            {
                parts.Reverse();
                return string.Join("/", parts);
            }
            JsonElement folder;
            try
            {
                folder = await graph.GetAsync(
                    $"drives/{drive}/items/{Uri.EscapeDataString(parent)}?$select=id,name,parentReference", ct);
            }
            catch (GraphException ex) when (ex.Status == System.Net.HttpStatusCode.NotFound)
            {
                // A parent that no longer exists means the item cannot be placed in the company
                // folder, so it counts as outside.
                return null;
            }
            parts.Add(folder.GetProperty("name").GetString() ?? "");
            parent = ParentId(folder);
        }
        // A null parent means the drive root was reached without passing the company folder.
        return null;
    }
}
