namespace CustomerPortal.Services.Backup;

/// <summary>
/// Where the backup goes, when, and with what.
/// </summary>
public sealed class BackupSettings
{
    public const string DefaultLibrary = "Portal-backups";

    public bool Enabled { get; set; }

    public bool HourlyEnabled { get; set; }

    /// <summary>
    /// Daily run time of day; default 02:30.
    /// </summary>
    public TimeOnly RunAt { get; set; } = new(2, 30);

    /// <summary>
    /// Hourly backups run between HourlyFrom and HourlyUntil, by default 07:00 to 19:00.
    /// </summary>
    public TimeOnly HourlyFrom { get; set; } = new(7, 0);

    public TimeOnly HourlyUntil { get; set; } = new(19, 0);

    /// <summary>
    /// Flags value, so several destinations can be chosen together.
    /// </summary>
    public BackupDestinations Destinations { get; set; } = BackupDestinations.SharePoint;

    public string SharePointLibrary { get; set; } = DefaultLibrary;

    public string? SharePointFolder { get; set; }

    /// <summary>
    /// Library name recorded when the destination was confirmed; changing SharePointLibrary to a
    /// different name clears SharePointLocked without touching this.
    /// </summary>
    public string? SharePointLockedLibrary { get; set; }

    public DateTimeOffset? SharePointLockedAt { get; set; }

    /// <summary>
    /// Whether the destination library was confirmed. Compares to the current setting,
    /// case-insensitively.
    /// </summary>
    public bool SharePointLocked =>
        SharePointLockedLibrary is { } locked
        && string.Equals(locked, SharePointLibrary.Trim(), StringComparison.OrdinalIgnoreCase);

    public string? LocalFolder { get; set; }

    public int LocalKeepHourly { get; set; } = 24;

    public int LocalKeepDaily { get; set; } = 14;

    public string? SftpHost { get; set; }

    public int SftpPort { get; set; } = 22;

    public string? SftpUserName { get; set; }

    /// <summary>Password or private-key authentication. One of the two must be set.</summary>
    public string? SftpPassword { get; set; }

    public string? SftpPrivateKey { get; set; }

    public string? SftpPrivateKeyPassphrase { get; set; }

    public string SftpFolder { get; set; } = "portal-backups";

    public string? SftpHostKeyFingerprint { get; set; }

    /// <summary>The encryption password.</summary>
    public string? Password { get; set; }

    public int KeepDaily { get; set; } = 14;

    public int KeepWeekly { get; set; } = 8;

    public int KeepMonthly { get; set; } = 12;

    public bool UsesSharePoint => Destinations.HasFlag(BackupDestinations.SharePoint);

    public bool UsesSftp => Destinations.HasFlag(BackupDestinations.Sftp);

    public bool UsesLocal => Destinations.HasFlag(BackupDestinations.Local);

    /// <summary>True when the local folder is the only destination.</summary>
    public bool OnlyLocal => Destinations == BackupDestinations.Local;

    /// <summary>
    /// Presence only; strength is judged separately by PasswordStrong.
    /// </summary>
    public bool HasPassword => !string.IsNullOrEmpty(Password);

    public bool PasswordStrong => BackupPasswords.IsStrong(Password);

    /// <summary>
    /// The password only has to be non-empty, while the private key must hold more than whitespace.
    /// </summary>
    public bool SftpComplete =>
        !string.IsNullOrWhiteSpace(SftpHost) &&
        !string.IsNullOrWhiteSpace(SftpUserName) &&
        (!string.IsNullOrEmpty(SftpPassword) || !string.IsNullOrWhiteSpace(SftpPrivateKey));

    /// <summary>
    /// Whether the portal is able to back up: a password exists, at least one
    /// destination is chosen, and the SFTP settings are complete when SFTP is chosen.
    /// </summary>
    public bool IsConfigured => HasPassword
                                && Destinations != BackupDestinations.None
                                && (!UsesSftp || SftpComplete);
}
