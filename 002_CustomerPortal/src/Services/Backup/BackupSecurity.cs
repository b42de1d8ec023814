namespace CustomerPortal.Services.Backup;

/// <summary>
/// The Backups page's guidance block: whether the password or the SharePoint
/// library needs attention.
/// </summary>
public sealed record BackupSecurity(
    bool PasswordSet,
    bool PasswordStrong,
    bool UsesSharePoint,
    string SharePointLibrary,
    bool SharePointLocked,
    DateTimeOffset? SharePointLockedAt,
    string LegacyFolder)
{
    /// <summary>True when the password is not strong.</summary>
    public bool PasswordNeedsAttention => !PasswordStrong;

    /// <summary>True only when SharePoint is the destination and its library has not been confirmed.</summary>
    public bool LibraryNeedsAttention => UsesSharePoint && !SharePointLocked;

    /// <summary>
    /// Weak password alone raises attention even when no SharePoint is used; PasswordSet does not
    /// enter into it.
    /// </summary>
    public bool NeedsAttention => PasswordNeedsAttention || LibraryNeedsAttention;
}
