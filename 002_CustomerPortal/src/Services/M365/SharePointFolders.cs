using System.Net;
using System.Text.Json;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.M365;

/// <summary>
/// Each customer's own folder in the SharePoint library, under the folder for customer folders:
/// made when it is missing, found again by name, renamed with the company, and remembered on the
/// customer (drive, item id, address).
/// </summary>
public class SharePointFolders(AppDbContext db, GraphConnector connector, AuditLog audit,
    IStringLocalizer<SharedResource> L, ILogger<SharePointFolders> logger)
{
    /// <summary>
    /// Makes sure the customer's folder exists and carries the company's current name;
    /// <paramref name="previousName"/> is the name a folder may still have after a rename.
    /// </summary>
    public async Task<FolderResult> EnsureAsync(Guid customerId, string? previousName = null, CancellationToken ct = default)
    {
        var customer = await db.Customers.SingleOrDefaultAsync(c => c.Id == customerId, ct);
        if (customer is null)
            return new FolderResult(false, L["The company no longer exists."]);

        GraphConnection connection;
        try { connection = await connector.ConnectAsync(ct, requireWrite: true); }
        catch (GraphNotReadyException ex) { return new FolderResult(false, ex.Message); }

        var graph = connection.Graph;
        var drive = connection.DriveId;
        var name = FolderName(customer.DisplayName, customer.CustomerKey);
        try
        {
            // A folder remembered on this drive is renamed when the company's name changed.
            if (customer.SharePointFolderItemId is { } known && customer.SharePointDriveId == drive)
            {
                JsonElement? item = null;
                try { item = await graph.GetAsync($"drives/{drive}/items/{Uri.EscapeDataString(known)}?$select=id,name,webUrl", ct); }
                catch (GraphException ex) when (ex.Status == HttpStatusCode.NotFound) { }
                if (item is { } current)
                {
                    if (string.Equals(current.GetProperty("name").GetString(), name, StringComparison.Ordinal))
                        return new FolderResult(true, L["The SharePoint folder is in place."], Unchanged: true);
                    var renamed = await graph.PatchAsync($"drives/{drive}/items/{Uri.EscapeDataString(known)}",
                        new Dictionary<string, object> { ["name"] = name }, ct);
                    Remember(customer, drive, renamed);
                    audit.Add(AuditEvents.SharePointFolderRenamed, customer.Id, "Customer", customer.Id.ToString());
                    await db.SaveChangesAsync(ct);
                    return new FolderResult(true, L["The SharePoint folder was renamed."]);
                }
            }

            // The folder for customer folders may be a path inside the library, such as "Klanten/Actief".
            var parent = "root";
            foreach (var part in (connection.Settings.CustomerFolderRoot ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                parent = (await FindOrCreateAsync(graph, drive, parent, part, ct)).GetProperty("id").GetString()!;

            // A folder still under the old name is taken over and renamed; otherwise it is found or made.
            JsonElement? folder = null;
            if (!string.IsNullOrWhiteSpace(previousName))
            {
                var old = FolderName(previousName, customer.CustomerKey);
                if (old != name && await ChildAsync(graph, drive, parent, old, ct) is { } found)
                    folder = await graph.PatchAsync($"drives/{drive}/items/{Uri.EscapeDataString(found.GetProperty("id").GetString()!)}",
                        new Dictionary<string, object> { ["name"] = name }, ct);
            }
            folder ??= await FindOrCreateAsync(graph, drive, parent, name, ct);

            Remember(customer, drive, folder.Value);
            audit.Add(AuditEvents.SharePointFolderLinked, customer.Id, "Customer", customer.Id.ToString());
            await db.SaveChangesAsync(ct);
            return new FolderResult(true, L["The SharePoint folder is ready."]);
        }
        catch (GraphException ex)
        {
            logger.LogWarning("The SharePoint folder of {CustomerKey} could not be made: {Status} {Code}",
                customer.CustomerKey, ex.Status, ex.Code);
            return new FolderResult(false, L["The SharePoint folder could not be made: {0}", ex.Message]);
        }
    }

    /// <summary>Ensures the folder of every active customer; the count checked, the count failed and the last problem.</summary>
    public async Task<(int Checked, int Failed, string? LastError)> EnsureAllAsync(CancellationToken ct = default)
    {
        var ids = await db.Customers.AsNoTracking().Where(c => c.Status == CustomerStatus.Active)
            .OrderBy(c => c.CustomerKey).Select(c => c.Id).ToListAsync(ct);
        int failed = 0;
        string? lastError = null;
        foreach (var id in ids)
        {
            var result = await EnsureAsync(id, null, ct);
            if (!result.Ok)
            {
                failed++;
                lastError = result.Message;
            }
        }
        return (ids.Count, failed, lastError);
    }

    /// <summary>
    /// The folder's name: the company name without what SharePoint can't hold, and its customer
    /// number, so two companies of one name never share a folder.
    /// </summary>
    public static string FolderName(string displayName, string customerKey)
    {
        var clean = new string((displayName ?? "").Where(c => !char.IsControl(c) && !"\"*:<>?/\\|#%~&{}".Contains(c)).ToArray())
            .Trim();
        if (clean.Length > 100) clean = clean[..100].Trim();
        return clean.Length == 0 ? customerKey : $"{clean} ({customerKey})";
    }

    private void Remember(Customer customer, string drive, JsonElement folder)
    {
        customer.SharePointDriveId = drive;
        customer.SharePointFolderItemId = folder.GetProperty("id").GetString();
        if (folder.TryGetProperty("webUrl", out var url) && url.ValueKind == JsonValueKind.String)
            customer.SharePointFolderUrl = url.GetString();
    }

    private static async Task<JsonElement?> ChildAsync(GraphClient graph, string drive, string parent, string name, CancellationToken ct)
    {
        try { return await graph.GetAsync($"drives/{drive}/items/{parent}:/{Uri.EscapeDataString(name)}?$select=id,name,webUrl", ct); }
        catch (GraphException ex) when (ex.Status == HttpStatusCode.NotFound) { return null; }
    }

    private static async Task<JsonElement> FindOrCreateAsync(GraphClient graph, string drive, string parent, string name, CancellationToken ct)
    {
        if (await ChildAsync(graph, drive, parent, name, ct) is { } found)
            return found;
        try
        {
            return await graph.PostAsync($"drives/{drive}/items/{parent}/children", new Dictionary<string, object>
            {
                ["name"] = name,
                ["folder"] = new { },
                ["@microsoft.graph.conflictBehavior"] = "fail"
            }, ct);
        }
        catch (GraphException ex) when (ex.Status == HttpStatusCode.Conflict)
        {
            return (await ChildAsync(graph, drive, parent, name, ct))!.Value;
        }
    }
}
