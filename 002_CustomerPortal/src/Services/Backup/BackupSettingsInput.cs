using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Backup;

/// <summary>
/// What the backup page has in its form: when, and where the backups go.
/// </summary>
public class BackupSettingsInput : IValidatableObject
{
    /// <summary>The shortest a strong password may be; the same rule the form enforces.</summary>
    public const int MinPasswordLength = 16;

    [Display(Name = "Back up every day")]
    public bool Enabled { get; set; }

    /// <summary>
    /// Zero-padded 24-hour times only, so two valid values compare in time order as plain strings.
    /// </summary>
    [Required]
    [RegularExpression("^([01]\\d|2[0-3]):[0-5]\\d$", ErrorMessage = "Enter a time like 02:30.")]
    [Display(Name = "Time")]
    public string RunAt { get; set; } = "02:30";

    [Display(Name = "Also every hour between office hours")]
    public bool HourlyEnabled { get; set; }

    [Required]
    [RegularExpression("^([01]\\d|2[0-3]):[0-5]\\d$", ErrorMessage = "Enter a time like 07:00.")]
    [Display(Name = "From")]
    public string HourlyFrom { get; set; } = "07:00";

    [Required]
    [RegularExpression("^([01]\\d|2[0-3]):[0-5]\\d$", ErrorMessage = "Enter a time like 19:00.")]
    [Display(Name = "Until")]
    public string HourlyUntil { get; set; } = "19:00";

    /// <summary>Where the backups are kept; several can be chosen at once.</summary>
    public BackupDestinations Destinations { get; set; } = BackupDestinations.SharePoint;

    /// <summary>Set when the page sends the destinations as checkboxes.</summary>
    public bool DestinationSwitches { get; set; }

    /// <summary>Keep the backups in a folder on this server too.</summary>
    [Display(Name = "On this server")]
    public bool UseLocal { get; set; }

    /// <summary>
    /// These two counts apply only to copies on this server; the weekly and monthly counts below
    /// are not used there.
    /// </summary>
    [Range(1, 500)]
    [Display(Name = "Hourly backups to keep")]
    public int LocalKeepHourly { get; set; } = 24;

    [Range(1, 366)]
    [Display(Name = "Daily backups to keep")]
    public int LocalKeepDaily { get; set; } = 14;

    [StringLength(260)]
    [Display(Name = "Folder on this server")]
    public string? LocalFolder { get; set; }

    /// <summary>Keep the backups in a SharePoint library.</summary>
    [Display(Name = "In SharePoint")]
    public bool UseSharePoint { get; set; }

    [StringLength(100)]
    [Display(Name = "Library in SharePoint")]
    public string SharePointLibrary { get; set; } = "Portal-backups";

    /// <summary>Keep the backups on a server reached over SFTP.</summary>
    [Display(Name = "On a server over SFTP")]
    public bool UseSftp { get; set; }

    [Range(1, 65535)]
    [Display(Name = "Port")]
    public int SftpPort { get; set; } = 22;

    [StringLength(300)]
    [Display(Name = "Folder on the server")]
    public string SftpFolder { get; set; } = "portal-backups";

    [StringLength(253)]
    [Display(Name = "Server")]
    public string? SftpHost { get; set; }

    [StringLength(100)]
    [Display(Name = "User name")]
    public string? SftpUserName { get; set; }

    [StringLength(500)]
    [Display(Name = "Password")]
    public string? SftpPassword { get; set; }

    [StringLength(20000)]
    [Display(Name = "Private key")]
    public string? SftpPrivateKey { get; set; }

    [StringLength(500)]
    [Display(Name = "Private key passphrase")]
    public string? SftpPrivateKeyPassphrase { get; set; }

    /// <summary>
    /// Only carried on the form; nothing in this class reads it.
    /// </summary>
    public bool ClearSftpSecrets { get; set; }

    [StringLength(100)]
    [Display(Name = "Server fingerprint")]
    public string? SftpHostKeyFingerprint { get; set; }

    /// <summary>
    /// The password that makes the backup worth taking — without it a stolen file is open. Never
    /// shown again once saved; empty keeps the saved one.
    /// </summary>
    [StringLength(500)]
    [Display(Name = "Backup password")]
    public string? NewPassword { get; set; }

    [StringLength(500)]
    [Display(Name = "Repeat the backup password")]
    public string? ConfirmPassword { get; set; }

    [Range(1, 366)]
    [Display(Name = "Daily backups")]
    public int KeepDaily { get; set; } = 14;

    [Range(0, 260)]
    [Display(Name = "Weekly backups")]
    public int KeepWeekly { get; set; } = 8;

    [Range(0, 120)]
    [Display(Name = "Monthly backups")]
    public int KeepMonthly { get; set; } = 12;

    /// <summary>
    /// Where the backups go as one number, read from the checkboxes when any of them is ticked
    /// and otherwise from the old radio buttons — the stored value and a page built before the
    /// checkboxes both keep what they had.
    /// </summary>
    public BackupDestinations Chosen => DestinationSwitches
        ? (UseLocal ? BackupDestinations.Local : 0) | (UseSharePoint ? BackupDestinations.SharePoint : 0) |
          (UseSftp ? BackupDestinations.Sftp : 0)
        : Destinations;

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // The localizer may be missing from the validation context; each message then falls back
        // to its English text.
        var L = validationContext.GetService(typeof(IStringLocalizer<SharedResource>))
            as IStringLocalizer;

        // Both boxes empty means the saved password stays, so none of these checks run.
        if (!string.IsNullOrEmpty(NewPassword) || !string.IsNullOrEmpty(ConfirmPassword))
        {
            // The strength check runs only once the two boxes match, so a typo gets one message,
            // not two.
            if (NewPassword != ConfirmPassword)
            {
                yield return new ValidationResult(L?["The two passwords are not the same."] ?? "The two passwords are not the same.",
                    new[] { nameof(ConfirmPassword) });
            }
            else if (BackupPasswords.Problem(NewPassword) is { } weakPassword)
            {
                yield return new ValidationResult(L?[weakPassword] ?? weakPassword, new[] { nameof(NewPassword) });
            }
        }

        // An ordinal compare works because the pattern forces HH:mm; equal times count as wrong
        // too, since that leaves no span.
        if (HourlyEnabled && string.CompareOrdinal(HourlyFrom, HourlyUntil) >= 0)
        {
            yield return new ValidationResult(
                L?["The end of office hours must be later than the start, for example 07:00 to 19:00."]
                    ?? "The end of office hours must be later than the start, for example 07:00 to 19:00.",
                new[] { nameof(HourlyUntil) });
        }

        if (Chosen == BackupDestinations.None)
        {
            yield return new ValidationResult(
                L?["Choose where the backups go."] ?? "Choose where the backups go.",
                new[] { nameof(Destinations) });
        }

        // A typed folder is checked even when this server isn't ticked, so a bad path can't be
        // saved and used later.
        if ((Chosen.HasFlag(BackupDestinations.Local) || !string.IsNullOrWhiteSpace(LocalFolder)) &&
            LocalBackupDestination.FolderProblem(LocalFolder,
                (validationContext.GetService(typeof(DataPaths)) as DataPaths)?.DataDirectory) is { } problem)
        {
            yield return new ValidationResult(L?[problem] ?? problem, new[] { nameof(LocalFolder) });
        }
        // The library name is one path segment; these characters would split it or break the
        // address it goes into.
        if (string.IsNullOrWhiteSpace(SharePointLibrary) ||
            (SharePointLibrary.Trim().IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|', '#', '%' }) >= 0))
        {
            yield return new ValidationResult(L?["Enter one library name without slashes or special characters, for example Portal-backups."]
                    ?? "Enter one library name without slashes or special characters, for example Portal-backups.",
                new[] { nameof(SharePointLibrary) });
        }
        // Two dots could climb out of the chosen folder on the server, so any ".." is refused,
        // even inside a name.
        if (string.IsNullOrWhiteSpace(SftpFolder) ||
            (SftpFolder.Contains("..", StringComparison.Ordinal) || SftpFolder.Any(char.IsControl)))
        {
            yield return new ValidationResult(
                L?["Enter a folder on the server, for example portal-backups."]
                    ?? "Enter a folder on the server, for example portal-backups.",
                new[] { nameof(SftpFolder) });
        }
        // Empty leaves the fingerprint unset; anything typed must normalize, or the connection
        // would have nothing to compare with.
        if (!string.IsNullOrWhiteSpace(SftpHostKeyFingerprint) &&
            SftpHostKeyFingerprints.Normalize(SftpHostKeyFingerprint) is null)
        {
            yield return new ValidationResult(
                L?["Enter the fingerprint as SHA256:... (43 characters after the colon), as the connection test shows it."]
                    ?? "Enter the fingerprint as SHA256:... (43 characters after the colon), as the connection test shows it.",
                new[] { nameof(SftpHostKeyFingerprint) });
        }
    }

    /// <summary>0 to 3 for the strength meter over the password box: empty, too short, long but weak, strong.</summary>
    public static int Strength(string? password)
    {
        if (string.IsNullOrEmpty(password))
        {
            return 0;
        }
        if (!BackupPasswords.IsStrong(password))
        {
            // Below the length rule is 1 whatever else the password has; long enough but not
            // strong is 2.
            return password.Length < MinPasswordLength ? 1 : 2;
        }
        return 3;
    }
}
