/*
 * Rates the free space on the data folder's drive with two thresholds, each tested on both percent
 * and absolute bytes, so whichever test is worse decides. Unknown when the drive facts are
 * missing; only Warning and Critical carry cleanup steps.
 */
using System.Globalization;

namespace CustomerPortal.Services.Security.Checks;

/// <summary>
/// Free disk space. When the disk is full, the portal can no longer save new uploads and backups.
/// </summary>
public sealed class DiskSpaceCheck : ISecurityCheck
{
    /// <summary>Key of this check.</summary>
    public const string Key = "disk-space";

    private const string Title = "Free disk space";

    public Task<IReadOnlyList<SecurityCheckResult>> RunAsync(SecurityCheckContext context,
        CancellationToken ct) => Task.FromResult<IReadOnlyList<SecurityCheckResult>>([Evaluate(context)]);

    /// <summary>Evaluates the measurement.</summary>
    public static SecurityCheckResult Evaluate(SecurityCheckContext context)
    {
        var disk = context.Host.Disk;
        if (disk is null)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Unknown,
                (SecurityText)"Can't be determined: the free space of the data folder's drive could not be read.");
        }

        // Math.Round rounds midpoints to even, so 2.5 shows as "2" and 7.6 as "8". Invariant
        // culture keeps the digits the same on any locale.
        var percent = Math.Round(disk.FreePercent).ToString(CultureInfo.InvariantCulture);
        // Critical below 2 % or 1 GiB; Warning below 10 % or 5 GiB. A 500 GiB disk with 20 GiB
        // free is 4 %, so Warning despite 20 GiB. An 8 GiB disk with 0.9 GiB free is 11 % but is
        // Critical on bytes.
        var level = disk.FreePercent < 2 || disk.FreeBytes < 1024L * 1024 * 1024
            ? SecurityLevel.Critical
            : disk.FreePercent < 10 || disk.FreeBytes < 5L * 1024 * 1024 * 1024
                ? SecurityLevel.Warning
                : SecurityLevel.Ok;

        var text = new SecurityText("{0} free of {1} on {2} ({3} %).", CheckHelpers.Size(disk.FreeBytes),
            CheckHelpers.Size(disk.TotalBytes), disk.Drive, percent);

        if (level == SecurityLevel.Ok)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Server, Title, level, text)
            {
                CheckedAt = context.Now,
                Source = "service",
            };
        }

        // Warning and Critical share the same steps; only the level differs.
        return new SecurityCheckResult(Key, SecurityGroup.Server, Title, level, text)
        {
            Steps =
            [
                "When the disk is full, the portal stops saving uploads and backups.",
                "Clean up: Start > type \"Disk Cleanup\" > choose the drive > also \"Clean up system files\".",
                "Or add a bigger disk. The portal itself keeps 14 nightly copies; that is not the problem as a rule.",
            ],
            CheckedAt = context.Now,
            Source = "service",
        };
    }
}
