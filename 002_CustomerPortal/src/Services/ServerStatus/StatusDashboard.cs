using CustomerPortal.Services.Backup;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Security;
using CustomerPortal.Services.Updates;

namespace CustomerPortal.Services.ServerStatus;

/// <summary>The whole page, in one record, so the view is obvious.</summary>
public sealed record StatusDashboard
{
    public required DateTimeOffset Now { get; init; }
    public required string Language { get; init; }

    // ---------------- which version, which machine -------------------------
    public required string Version { get; init; }
    /// <summary>
    /// Empty rather than null, so the view can print it without a check.
    /// </summary>
    public string RuntimeVersion { get; init; } = "";
    public UpdateStatus? Updates { get; init; }

    public required string MachineName { get; init; }
    public required string DataDirectory { get; init; }
    public required string ProgramPath { get; init; }
    public required string DatabasePath { get; init; }
    public long? DatabaseBytes { get; init; }
    public string? DatabaseError { get; init; }

    // ---------------- the service ------------------------------------------
    public required ServiceState PortalService { get; init; }
    public required ServiceState CaddyService { get; init; }
    public string? PublicBaseUrl { get; init; }
    public int? InternalHttpsPort { get; init; }
    public string? ListenAddress { get; init; }

    // ---------------- what the customer's company looks like ---------------
    public LiveHealth? Live { get; init; }
    public HealthReport? LastHealthCheck { get; init; }
    public SecuritySummary? Security { get; init; }

    // ---------------- where the copies go -----------------------------------
    public string BackupFolder { get; init; } = "";
    public List<LocalBackup> LocalBackups { get; init; } = [];
    public bool OffsiteEnabled { get; init; }
    public string? OffsiteDestinations { get; init; }
    public string? SharePointFolder { get; init; }
    public string? SftpServer { get; init; }
    public List<OffsiteBackupState> Offsite { get; init; } = [];
    public BackupRestoreTest? RestoreTest { get; init; }

    // ---------------- our own keys ------------------------------------------
    public List<StaffAccount> Staff { get; init; } = [];
    /// <summary>
    /// Kept apart from DatabaseError, so the page can show the failure text while the counts stay
    /// empty.
    /// </summary>
    public PortalCounts? Counts { get; init; }   // null while the database can't be read
    public LicenseSummary? License { get; init; }
    public DiskSpace? Disk { get; init; }
    /// <summary>
    /// Items beyond the horizon are left out entirely, so an empty list means nothing is close, not
    /// that nothing expires.
    /// </summary>
    public List<Expiry> Expiries { get; init; } = [];   // only what falls within the horizon

    // ---------------- before we ask the service -----------------------------
    public List<LogLocation> Logs { get; init; } = [];

    /// <summary>Things that are obviously wrong, in plain words.</summary>
    public List<string> Problems { get; init; } = [];

    /// <summary>
    /// Assumes LocalBackups is already ordered newest first; this takes the first entry and returns
    /// null when the list is empty.
    /// </summary>
    public LocalBackup? LatestLocalBackup => LocalBackups.FirstOrDefault();

    /// <summary>
    /// Only active staff count, so a disabled account without two-factor never raises this. With no
    /// staff at all it is false.
    /// </summary>
    public bool AnyAdminWithoutTwoFactor => Staff.Any(s => s.Active && !s.TwoFactor);
}

/// <summary>
/// ChangedAt is nullable because a missing file has no change time. Exists separates a path that is
/// configured from one that is actually present.
/// </summary>
public sealed record LogLocation(string Name, string Path, bool Exists, DateTimeOffset? ChangedAt);
