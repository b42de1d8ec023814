/*
 * Turns the backup-location state from the injected hardening status into one security result in
 * the Backups group. RunAsync awaits the location once and passes it to the static Evaluate, which
 * can also be called directly with any state, so the mapping can be checked without the status
 * source. Three states rate Ok. The open-folder state rates Warning, with a step and a link to the
 * backup settings page. Any other value rates Unknown.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CustomerPortal.Services.Security.Checks;

/// <summary>
/// Are SharePoint backups kept where only owners and the portal can open them.
/// </summary>
public sealed class BackupLocationCheck : ISecurityCheck
{
    private readonly IBackupHardeningStatus _hardening;

    public const string Key = "backup-location";
    private const string Title = "Where the backups are kept";

    public BackupLocationCheck(IBackupHardeningStatus hardening) => _hardening = hardening;

    /// <summary>
    /// The context is not read, and the list always holds exactly one result.
    /// </summary>
    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(
        SecurityCheckContext context,
        CancellationToken ct) => [Evaluate(await _hardening.LocationAsync(ct))];

    /// <summary>
    /// Any enum value without its own arm falls to the discard and reads Unknown rather than Ok.
    /// </summary>
    public static SecurityCheckResult Evaluate(BackupLocationState state) => state switch
    {
        BackupLocationState.NotSharePoint => new SecurityCheckResult(Key, SecurityGroup.Backups, Title, SecurityLevel.Ok, "Backups don't go to SharePoint."),
        BackupLocationState.Separate => new SecurityCheckResult(Key, SecurityGroup.Backups, Title, SecurityLevel.Ok, "SharePoint backups are in their own library that only owners and the portal can open."),
        BackupLocationState.FolderClosed => new SecurityCheckResult(Key, SecurityGroup.Backups, Title, SecurityLevel.Ok, "SharePoint backups are in a folder that only owners and the portal can open."),
        BackupLocationState.FolderOpen => new SecurityCheckResult(Key, SecurityGroup.Backups, Title, SecurityLevel.Warning, "The backup library in SharePoint is not yet closed to staff.")
        {
            Steps = ["Settings > Back-up shows how to close the library so that only owners and the portal can open it. Tick \"Done\" there afterwards."],
            Page = "/Admin/Backup/Index",
            PageLabel = "Settings > Back-up",
        },
        _ => new SecurityCheckResult(Key, SecurityGroup.Backups, Title, SecurityLevel.Unknown, "Can't be determined: this version of the portal does not know where the backups are kept yet."),
    };
}
