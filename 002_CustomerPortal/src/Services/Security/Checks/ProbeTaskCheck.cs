/*
 * Reports whether the scheduled elevated probe has delivered its facts, read from the context's
 * Windows facts rather than the host. A missing report or a stale one is a Warning with a command
 * to start the task; otherwise Ok. For reports that exist, CheckedAt and Source come from the
 * probe itself, so the result shows when and by what the data was gathered, not when this check
 * ran.
 */
namespace CustomerPortal.Services.Security.Checks;

/// <summary>
/// Has the scheduled security check run and reported this PC? Without what it reports
/// (BitLocker, the check as SYSTEM) some measurements here stay blind.
/// </summary>
public sealed class ProbeTaskCheck : ISecurityCheck
{
    /// <summary>Key of this check.</summary>
    public const string Key = "probe";

    private const string Title = "Scheduled security check";

    public Task<IReadOnlyList<SecurityCheckResult>> RunAsync(SecurityCheckContext context,
        CancellationToken ct) => Task.FromResult<IReadOnlyList<SecurityCheckResult>>([Evaluate(context)]);

    /// <summary>Evaluates the measurement.</summary>
    public static SecurityCheckResult Evaluate(SecurityCheckContext context)
    {
        var windowsFacts = context.Windows;
        if (!windowsFacts.IsWindows)
        {
            return CheckHelpers.NotWindows(Key, SecurityGroup.Server, Title);
        }

        // Shared by the missing and stale branches, so the task name stays the same in both.
        const string startCommand = @"Start-ScheduledTask -TaskName ""CustomerPortal Veiligheidscontrole""";

        var probe = windowsFacts.Probe;
        if (probe is null)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Warning,
                (SecurityText)@"The scheduled task ""CustomerPortal Veiligheidscontrole"" has not reported yet. Without it, what needs administrator rights (such as BitLocker) may stay grey.")
            {
                Steps =
                [
                    @"Start it with the command below (PowerShell as administrator) and check again after a minute.",
                    @"Task not found? Run Setup of the portal again: it registers the task (all data is kept).",
                ],
                Command = startCommand,
            };
        }

        // Staleness is decided upstream in the Windows facts, not here. The six hours in the text
        // is not checked against any limit in this method.
        if (windowsFacts.ProbeStale)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Warning,
                    new SecurityText("The check is old: the scheduled task last reported on {0}. It should run every 6 hours.",
                        CheckHelpers.When(probe.CollectedAt)))
                {
                    // Stale = true marks the result as resting on old data while still giving the
                    // probe's own time stamp.
                    Steps =
                    [
                        @"Check the task: Start > Task Scheduler > Task Scheduler Library > ""CustomerPortal Veiligheidscontrole"" (last run result). Start it with the command below.",
                    ],
                    Command = startCommand,
                    CheckedAt = probe.CollectedAt,
                    Source = probe.Source,
                    Stale = true,
                };
        }

        return new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Ok,
            new SecurityText("The scheduled task last checked this PC as SYSTEM on {0}.",
                CheckHelpers.When(probe.CollectedAt)))
        {
            // Taken from the probe, like the stale branch, rather than from context.Now.
            CheckedAt = probe.CollectedAt,
            Source = probe.Source,
        };
    }
}
