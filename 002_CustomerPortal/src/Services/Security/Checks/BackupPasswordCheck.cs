/*
 * Rates the backup password from two readings: its strength, from the hardening status, and
 * whether off-site backups are configured, from the backup facts reader. RunAsync awaits them one
 * after the other and passes both to the static Evaluate, which returns a single result in the
 * Backups group. Strong is Ok and Weak is Warning with steps. A missing password is Critical only
 * when backups are configured and Unknown otherwise, and any other strength is Unknown.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CustomerPortal.Services.Security.Checks;

/// <summary>
/// Is the backup password strong enough for a file that can be taken off the
/// site and copied freely.
/// </summary>
public sealed class BackupPasswordCheck : ISecurityCheck
{
    private readonly IBackupHardeningStatus _hardening;
    private readonly BackupFactsReader _backups;

    public const string Key = "backup-password";
    private const string Title = "Backup password";

    public BackupPasswordCheck(IBackupHardeningStatus hardening, BackupFactsReader backups)
    {
        _hardening = hardening;
        _backups = backups;
    }

    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(
        SecurityCheckContext context,
        CancellationToken ct)
    {
        BackupPasswordStrength strength = await _hardening.PasswordStrengthAsync(ct);
        // Only the Configured flag of these facts is used; it decides whether a missing password
        // counts against the portal.
        BackupFacts backups = await _backups.ReadAsync(ct);
        // In Evaluate the guarded NotSet arm sits before the plain NotSet arm, so strength NotSet
        // with configured false gives Unknown. Swapping those arms would make every missing
        // password Critical even with no off-site backup, and the Critical result carries a page
        // link but no steps.
        return [Evaluate(strength, backups.Configured)];
    }

    /// <summary>A missing password only counts as Critical once off-site backups are configured.</summary>
    public static SecurityCheckResult Evaluate(BackupPasswordStrength strength, bool configured) => strength switch
    {
        BackupPasswordStrength.Strong => new SecurityCheckResult(Key, SecurityGroup.Backups, Title, SecurityLevel.Ok, "The backup password is strong."),
        BackupPasswordStrength.Weak => new SecurityCheckResult(Key, SecurityGroup.Backups, Title, SecurityLevel.Warning, "The backup password is weak: whoever gets a backup file could guess it and read all data.")
        {
            Steps = ["Settings > Back-up > change the backup password, or choose \"Make a strong password for me\" (five words).", "Write it down on paper and keep it in the safe: without it no backup can be opened."],
            Page = "/Admin/Backup/Index",
            PageLabel = "Settings > Back-up",
        },
        BackupPasswordStrength.NotSet when !configured => new SecurityCheckResult(Key, SecurityGroup.Backups, Title, SecurityLevel.Unknown, "Can't be determined: there is no off-site backup yet (see above)."),
        BackupPasswordStrength.NotSet => new SecurityCheckResult(Key, SecurityGroup.Backups, Title, SecurityLevel.Critical, "No backup password is set.")
        {
            Page = "/Admin/Backup/Index",
            PageLabel = "Settings > Back-up",
        },
        _ => new SecurityCheckResult(Key, SecurityGroup.Backups, Title, SecurityLevel.Unknown, "Can't be determined: this version of the portal does not rate the backup password yet."),
    };
}
