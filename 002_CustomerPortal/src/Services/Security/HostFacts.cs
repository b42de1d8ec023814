using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace CustomerPortal.Services.Security;

/// <summary>
/// Everything the security page reports about the host, taken at one moment; Windows-only members
/// are null elsewhere rather than guessed.
/// </summary>
public sealed record HostFacts(bool IsWindows, bool RunsAsService, string? Account,
                               string DataDirectory, FolderAccess? DataFolder, DriveSpace? Disk,
                               int? InternalPort, string? ListenAddress, IReadOnlyList<string> TrustedProxies)
{
    /// <summary>
    /// Only a drive-letter path yields a drive: "d:\Portal\Data" gives "D:", while a UNC or Unix
    /// path gives null.
    /// </summary>
    public string? DataDrive
        => DataDirectory.Length >= 2 && DataDirectory[1] == ':'
            ? (char.ToUpperInvariant(DataDirectory[0]) + ":")
            : null;

    /// <summary>The drive Windows is on. Virtually always C:; named rather than assumed.</summary>
    public string SystemDrive
        => (Environment.GetEnvironmentVariable("SystemDrive") is { Length: >= 2 } s ? s[..2] : "C:").ToUpperInvariant();
}

/// <summary>
/// Everything about the machine the portal is on, read at the point it is asked for,
/// never cached.
/// </summary>
public sealed class HostFactsReader : IHostFactsReader
{
    private readonly DataPaths _paths;
    private readonly IOptions<PortalOptions> _options;

    /// <summary>
    /// The account the service runs as when nobody changed it.
    /// </summary>
    public const string ServiceAccount = @"NT SERVICE\CustomerPortal";
    
    public HostFactsReader(DataPaths paths, IOptions<PortalOptions> options)
    {
        _paths = paths;
        _options = options;
    }
    
    /// <summary>
    /// Every call reads the options value and the machine afresh, so a changed setting or folder
    /// shows on the next read.
    /// </summary>
    public HostFacts Read()
    {
        var opts = _options.Value;
        var windows = OperatingSystem.IsWindows();

        // Disk space is read on every platform; only the account lookup and folder rules need
        // Windows.
        return new HostFacts(
            IsWindows: windows,
            RunsAsService: windows && WindowsServiceHelpers.IsWindowsService(),
            Account: windows ? CurrentAccount() : Environment.UserName,
            DataDirectory: _paths.DataDirectory,
            DataFolder: windows ? DataFolderAccess(_paths.DataDirectory) : null,
            Disk: Space(_paths.DataDirectory),
            InternalPort: opts.InternalHttpsPort,
            ListenAddress: string.IsNullOrWhiteSpace(opts.ListenAddress) ? null : opts.ListenAddress.Trim(),
            TrustedProxies: opts.TrustedProxies ?? Array.Empty<string>());
    }
    
    /// <summary>
    /// The account the portal is running as.
    /// </summary>
    private static string? CurrentAccount()
    {
        // Repeated here so the platform analyzer accepts the WindowsIdentity call below.
        if (!OperatingSystem.IsWindows()) return null;

        // The identity holds a token handle, hence the using.
        using var u = System.Security.Principal.WindowsIdentity.GetCurrent();
        return u.Name;
    }
    
    /// <summary>
    /// Reads the access rules of the folder and names every principal granted access
    /// other than SYSTEM, the Administrators group and the service account, together with
    /// whether inheritance is switched off.
    /// </summary>
    public static FolderAccess? DataFolderAccess(string folder)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var security = new DirectoryInfo(folder).GetAccessControl(System.Security.AccessControl.AccessControlSections.Access);
            
            var rules = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Rules are read as SIDs and inherited ones included, so the list covers everything
            // that actually grants access, not only rules set on the folder.
            foreach (System.Security.AccessControl.FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)))
            {
                // Deny rules are skipped: only grants can widen who reaches the data.
                if (rule.AccessControlType != System.Security.AccessControl.AccessControlType.Allow) continue;
                if (rule.IdentityReference is not System.Security.Principal.SecurityIdentifier sid) continue;
                // A sorted, case-insensitive set lists a principal once even when several rules
                // grant it, in a stable order.
                if (!Allowed(sid)) rules.Add(Name(sid));
            }
            // A protected rule set means inheritance is off, so the listed principals are the
            // folder's whole grant list.
            return new FolderAccess(security.AreAccessRulesProtected, rules.ToList(), null);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException
                                      or InvalidOperationException or SystemException)
        {
            // Said, since "checked, and unknown" is different from "checked, and clean".
            return new FolderAccess(false, new List<string>(), ex.Message);
        }
    }
    
    /// <summary>
    /// The service account is matched by its translated name, so a renamed or unresolvable account
    /// is reported like any other principal.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool Allowed(System.Security.Principal.SecurityIdentifier sid)
        => sid.IsWellKnown(System.Security.Principal.WellKnownSidType.LocalSystemSid)
                                     || sid.IsWellKnown(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid)
                                     || string.Equals(Name(sid), ServiceAccount, StringComparison.OrdinalIgnoreCase);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string Name(System.Security.Principal.SecurityIdentifier sid)
    {
        // A SID with no account, such as one from a deleted user, is shown as its raw SID string
        // instead of failing the whole read.
        try { return sid.Translate(typeof(System.Security.Principal.NTAccount)).Value; }
        catch (System.Security.Principal.IdentityNotMappedException) { return sid.Value; }
    }

    private static DriveSpace? Space(string folder)
    {
        try
        {
            // The path is made absolute first so a relative data folder still resolves to its
            // drive.
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            if (string.IsNullOrEmpty(root)) return null;
            
            var drive = new DriveInfo(root);
            // A drive that is not ready, such as empty removable media, gives no figures rather
            // than zeros.
            return drive.IsReady
                ? new DriveSpace(drive.Name.TrimEnd('\\'), drive.AvailableFreeSpace, drive.TotalSize)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A drive that cannot be read reads as unknown here.
            return null;
        }
    }

    /// <summary>
    /// 127.0.0.0/8 and ::1 are all loopback, not two addresses. Parsed rather than string-compared.
    /// </summary>
    public static bool IsLoopback(string? address)
        => address is not null && System.Net.IPAddress.TryParse(address, out var ip) && System.Net.IPAddress.IsLoopback(ip);
}
