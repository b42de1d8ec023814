/*
 * Shared formatting and rating helpers for the security checks. Times are converted to the
 * server's local zone and printed with a fixed d-M-yyyy pattern. Size uses the current culture, so
 * 1.5 GB may print with a comma. Size gives 500 MB for 524,288,000 bytes, 1.5 GB for one and a
 * half gigabytes, and 12 GB from ten gigabytes up. FromWindows rates facts collected by a
 * scheduled Windows task: it rules out non-Windows hosts, explains a missing reading, lets the
 * caller's delegate rate a present one, and passes an old reading through MarkStale.
 */
using System;
using System.Globalization;
using System.Linq;

namespace CustomerPortal.Services.Security.Checks;

internal static class CheckHelpers
{
    /// <summary>
    /// The steps and commands below start the task by this name, so they only work if a task with
    /// exactly this name exists in Task Scheduler.
    /// </summary>
    public const string ProbeTaskName = "CustomerPortal Veiligheidscontrole";

    /// <summary>
    /// Converting to the local zone first keeps the printed day on the server's calendar; a moment
    /// late in the evening in UTC can fall on the next local day.
    /// </summary>
    public static string Day(DateTimeOffset at) => TimeZoneInfo.ConvertTime(at, TimeZoneInfo.Local).ToString("d-M-yyyy", CultureInfo.InvariantCulture);

    public static string Day(DateOnly at) => at.ToString("d-M-yyyy", CultureInfo.InvariantCulture);

    public static string When(DateTimeOffset at) => TimeZoneInfo.ConvertTime(at, TimeZoneInfo.Local).ToString("d-M-yyyy HH:mm", CultureInfo.InvariantCulture);

    public static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>Megabytes below one GB, gigabytes from there; whole gigabytes from ten GB.</summary>
    public static string Size(long bytes) => bytes < 1L << 30
        ? (bytes / (double)(1L << 20)).ToString("0", CultureInfo.CurrentCulture) + " MB"
        : (bytes / (double)(1L << 30)).ToString(bytes >= 10L << 30 ? "0" : "0.0", CultureInfo.CurrentCulture) + " GB";

    /// <summary>Whole days back from <paramref name="now"/>; negative when <paramref name="at"/> is in the future.</summary>
    public static int DaysSince(DateTimeOffset at, DateTimeOffset now) => (int)Math.Floor((now - at).TotalDays);

    /// <summary>C:\Program Files\CustomerPortal, without the trailing slash that would gap the quoted path in a command.</summary>
    public static string InstallDirectory => AppContext.BaseDirectory.TrimEnd('\\', '/');

    public static SecurityCheckResult NotWindows(string key, SecurityGroup group, string title) => new(
        key, group, title, SecurityLevel.Unknown, "Only on Windows: this server is not a Windows PC, so this can't be checked.");

    /// <summary>Rates a Windows fact read by the scheduled security check; a reading older than a day is marked stale.</summary>
    public static SecurityCheckResult FromWindows<T>(
        SecurityCheckContext context,
        string key,
        SecurityGroup group,
        string title,
        Func<WindowsFacts, T> select,
        string[] problemParts,
        Func<T, WindowsFacts, SecurityCheckResult> evaluate) where T : class
    {
        if (!context.Windows.IsWindows)
        {
            return NotWindows(key, group, title);
        }
        // When Pick yields nothing for the selector, the reading is missing, and the result
        // explains why instead of rating it.
        if (context.Windows.Pick(select) is not { } picked)
        {
            // If Problem gives null, the generic text about the scheduled check is used; otherwise
            // the text quotes what Windows answered.
            string? problem = context.Windows.Problem(problemParts);
            return new SecurityCheckResult(key, group, title, SecurityLevel.Unknown, problem == null
                ? new SecurityText("Can't be determined: the portal may not read this itself, and the scheduled security check has not reported it yet.")
                : new SecurityText("Can't be determined: Windows answered \"{0}\".", problem))
            {
                Steps = [$"The scheduled task \"{ProbeTaskName}\" reads this as SYSTEM every 6 hours. Start it now with the command below (PowerShell as administrator), then check again."],
                Command = $"Start-ScheduledTask -TaskName \"{ProbeTaskName}\"",
            };
        }
        // The with overrides any CheckedAt and Source that the delegate set, so the result carries
        // the time and source of the collected facts.
        SecurityCheckResult result = evaluate(picked.Item1, picked.Item2) with
        {
            CheckedAt = picked.Item2.CollectedAt,
            Source = picked.Item2.Source,
        };
        // For a stale reading, MarkStale turns Ok, Unknown and Warning alike into Warning, leaves
        // Critical as it is, and puts the scheduled-task step first.
        return context.Windows.IsStale(picked.Item2) ? MarkStale(result) : result;
    }

    /// <summary>A stale reading can say at best Warning; Critical stays Critical.</summary>
    public static SecurityCheckResult MarkStale(SecurityCheckResult result) => result with
    {
        Level = result.Level == SecurityLevel.Critical ? SecurityLevel.Critical : SecurityLevel.Warning,
        Stale = true,
        Steps = result.Steps.Prepend(new SecurityText($"The last reading is more than a day old. Check that the scheduled task \"{ProbeTaskName}\" runs: Start > Task Scheduler > Task Scheduler Library.")).ToList(),
        Command = result.Command ?? $"Start-ScheduledTask -TaskName \"{ProbeTaskName}\"",
    };
}
