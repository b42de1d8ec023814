using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.M365;

/// <summary>
/// The Microsoft 365 connection settings, as the settings page edits them.
/// </summary>
public class MicrosoftSettings
{
    /// <summary>
    /// The pattern checks only length and characters, so 36 hyphens or a GUID without hyphens in
    /// the usual places passes; the value is not parsed as a Guid here.
    /// </summary>
    [Display(Name = "Directory (tenant) ID")]
    [RegularExpression("^[0-9a-fA-F-]{36}$", ErrorMessage = "Paste the Directory (tenant) ID, a GUID like 00000000-0000-0000-0000-000000000000.")]
    public string? TenantId { get; set; }

    [Display(Name = "Application (client) ID")]
    [RegularExpression("^[0-9a-fA-F-]{36}$", ErrorMessage = "Paste the Application (client) ID, a GUID like 00000000-0000-0000-0000-000000000000.")]
    public string? ClientId { get; set; }

    [Display(Name = "SharePoint site address")]
    [StringLength(400)]
    [RegularExpression(@"^https://[A-Za-z0-9.-]+/(sites|teams)/[A-Za-z0-9_.%-]+/?$",
        ErrorMessage = "Paste the site's address as the browser shows it, like https://yourcompany.sharepoint.com/sites/CustomerUploads.")]
    public string? SiteUrl { get; set; }

    [Display(Name = "Document library name")]
    [StringLength(200)]
    public string? LibraryName { get; set; } = "Documents";

    [Display(Name = "Folder for customer folders (inside the library)")]
    [StringLength(200)]
    [RegularExpression(@"^[^\\:*?""<>|#%]*$", ErrorMessage = "The folder name contains characters SharePoint does not allow.")]
    public string? CustomerFolderRoot { get; set; } = "Customers";

    [Display(Name = "Sender mailbox (notifications are sent from this address)")]
    [StringLength(320)]
    [RegularExpression(@"^[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)+$",
        ErrorMessage = "Enter one email address, like portal@yourcompany.com.")]
    public string? SenderMailbox { get; set; }

    /// <summary>True once connecting has everything it needs.</summary>
    public bool IsComplete => !string.IsNullOrWhiteSpace(TenantId) && !string.IsNullOrWhiteSpace(ClientId)
                              && !string.IsNullOrWhiteSpace(SiteUrl) && !string.IsNullOrWhiteSpace(LibraryName)
                              && !string.IsNullOrWhiteSpace(SenderMailbox);

    /// <summary>The questions that still need an answer, for the status line on that page.</summary>
    public IEnumerable<string> MissingFields()
    {
        // The order here follows the page and matches IsComplete, except that CustomerFolderRoot
        // is never reported.
        if (string.IsNullOrWhiteSpace(TenantId)) yield return "Directory (tenant) ID";
        if (string.IsNullOrWhiteSpace(ClientId)) yield return "Application (client) ID";
        if (string.IsNullOrWhiteSpace(SiteUrl)) yield return "SharePoint site URL";
        if (string.IsNullOrWhiteSpace(LibraryName)) yield return "Document library name";
        if (string.IsNullOrWhiteSpace(SenderMailbox)) yield return "Sender mailbox";
    }

    /// <summary>
    /// The site's address cut down to scheme, host and site path; an address that does not have
    /// that shape is returned trimmed.
    /// </summary>
    public static string? SiteAddressFrom(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return url;
        var match = Regex.Match(url.Trim(), @"^https://[^/?#]+/(?:sites|teams)/[^/?#]+",
            RegexOptions.IgnoreCase);
        return match.Success ? match.Value : url.Trim();
    }

    /// <summary>
    /// The site address written the way Graph wants it: host name and absolute path, no
    /// scheme.
    /// </summary>
    public bool TryGetSiteAddress(out string hostName, out string sitePath)
    {
        hostName = sitePath = "";
        // Uri.TryCreate is used rather than the regex, so this also accepts addresses that the
        // SiteUrl validation would reject, as long as they are https with a path.
        if (SiteUrl is null || !Uri.TryCreate(SiteUrl.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return false;
        hostName = uri.Host;
        sitePath = uri.AbsolutePath.TrimEnd('/');
        return sitePath.Length > 0;
    }
}

/// <summary>Stores the Microsoft settings, under a "Microsoft:" prefix in the settings table.</summary>
public class MicrosoftSettingsStore(Data.AppDbContext db, TimeProvider clock)
{
    private const string Prefix = "Microsoft:";
    public const string SiteIdKey = "Microsoft:SiteId";
    public const string DriveIdKey = "Microsoft:DriveId";
    public const string TenantIdKey = "Microsoft:TenantId";

    public async Task<MicrosoftSettings> GetAsync(CancellationToken ct = default)
    {
        // StartsWith on the key also pulls in SiteId and DriveId, which share the prefix but are
        // not mapped to fields.
        var values = await db.Settings.AsNoTracking()
            .Where(s => s.Key.StartsWith(Prefix))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        string? V(string field) => values.GetValueOrDefault(Prefix + field);
        return new MicrosoftSettings
        {
            TenantId = V(nameof(MicrosoftSettings.TenantId)),
            ClientId = V(nameof(MicrosoftSettings.ClientId)),
            SiteUrl = V(nameof(MicrosoftSettings.SiteUrl)),
            LibraryName = V(nameof(MicrosoftSettings.LibraryName)) ?? "Documents",
            CustomerFolderRoot = V(nameof(MicrosoftSettings.CustomerFolderRoot)) ?? "Customers",
            SenderMailbox = V(nameof(MicrosoftSettings.SenderMailbox)),
        };
    }

    /// <summary>
    /// Saves the values from the Microsoft settings page. A blank value clears the setting.
    /// </summary>
    /// <returns>The names of the settings whose value actually changed, for the audit entry.</returns>
    public async Task<List<string>> SaveAsync(MicrosoftSettings settings, Guid userId, CancellationToken ct = default)
    {
        var changed = new List<string>();
        bool locationChanged = false;
        foreach (var (field, raw) in new[]
        {
            (nameof(settings.TenantId), settings.TenantId),
            (nameof(settings.ClientId), settings.ClientId),
            (nameof(settings.SiteUrl), settings.SiteUrl),
            (nameof(settings.LibraryName), settings.LibraryName),
            (nameof(settings.CustomerFolderRoot), settings.CustomerFolderRoot),
            (nameof(settings.SenderMailbox), settings.SenderMailbox),
        })
        {
            var value = string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
            if (await SetAsync(Prefix + field, value, userId, ct))
            {
                changed.Add(field);
                // ClientId and SenderMailbox do not move the library, so they keep the cached ids;
                // a change to the folder root does not either.
                locationChanged |= field is nameof(settings.TenantId) or nameof(settings.SiteUrl) or nameof(settings.LibraryName);
            }
        }
        // The cached site and library belong to the old location; clear them.
        if (locationChanged)
        {
            // These clears are not added to the changed list, so the audit entry names only the
            // fields the user edited.
            await SetAsync(SiteIdKey, null, userId, ct);
            await SetAsync(DriveIdKey, null, userId, ct);
        }
        return changed;
    }

    /// <summary>True once an active credential exists and the library behind it is known.</summary>
    public async Task<bool> IsConnectedAsync(CancellationToken ct = default) =>
        await db.GraphCredentials.AsNoTracking().AnyAsync(c => c.Status == Data.GraphCredentialStatus.Active, ct)
        && await GetValueAsync(DriveIdKey, ct) is not null;

    public async Task<string?> GetValueAsync(string key, CancellationToken ct = default) =>
        await db.Settings.AsNoTracking().Where(s => s.Key == key).Select(s => s.Value).SingleOrDefaultAsync(ct);

    /// <summary>Sets one setting by its key. A null value clears it. Returns whether the value changed.</summary>
    public async Task<bool> SetAsync(string key, string? value, Guid? userId, CancellationToken ct = default)
    {
        // SetAsync only stages changes in the context; nothing is written until the caller saves,
        // so SaveAsync's updates land together or not at all.
        var row = await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        if (row is null)
        {
            // Clearing a key that was never stored is not a change.
            if (value is null) return false;
            row = new Data.Setting { Key = key };
            db.Settings.Add(row);
        }
        else if (row.Value == value)
        {
            return false;
        }
        // A null value is kept as a row with a null Value rather than a deleted row, which
        // GetAsync reads as missing.
        row.Value = value;
        row.UpdatedAt = clock.GetUtcNow();
        row.UpdatedByUserId = userId;
        return true;
    }
}

/// <summary>Microsoft 365 values from the configuration section.</summary>
public class Microsoft365Defaults
{
    public const string Section = "Microsoft365";
    public string? TenantId { get; set; }
    public string? SiteUrl { get; set; }
    public string? SenderMailbox { get; set; }

    /// <summary>The Microsoft Graph v1.0 address the named "graph" client calls.</summary>
    public string GraphBaseAddress { get; set; } = "https://graph.microsoft.com/v1.0/";

    /// <summary>The Microsoft Entra sign-in authority (token, device-code and tenant lookups).</summary>
    public string Authority { get; set; } = "https://login.microsoftonline.com";
}
