/*
 * Rates the .NET runtime this process runs on as one Software row. RunAsync reads the runtime
 * version and the update feed's status, then passes both, with the context's clock, to the static
 * Evaluate. Evaluate can also be called directly with any version and time. It picks a level in a
 * fixed order: a major version missing from the table gives Unknown, and a line past its end of
 * support gives Critical. A newer .NET named by the feed gives Warning, as does an end of support
 * within 60 days; otherwise the row is Ok.
 */
using CustomerPortal.Services.Updates;

namespace CustomerPortal.Services.Security.Checks;

/// <summary>
/// The .NET runtime of the portal: the version this portal process runs on, the advice of
/// the update feed, and the end of support of its release line.
/// </summary>
public sealed class DotnetCheck : ISecurityCheck
{
    public const string Key = "dotnet";
    private const string Title = ".NET runtime";

    /// <summary>
    /// When each release line stops getting security updates and bug fixes.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, DateOnly> EndOfSupport =
        new Dictionary<int, DateOnly>
        {
            [8] = new(2026, 11, 10),
            [9] = new(2026, 11, 10),
            [10] = new(2028, 11, 14),
        };

    private readonly UpdateCheck updates;

    public DotnetCheck(UpdateCheck updates) => this.updates = updates;

    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(SecurityCheckContext context, CancellationToken ct)
    {
        var runtime = UpdateCheck.Runtime();
        // Evaluate accepts a null status and then simply skips the feed's advice.
        var status = await this.updates.StatusAsync(ct);
        return [Evaluate(runtime, status, context.Now)];
    }

    public static SecurityCheckResult Evaluate(Version runtime, UpdateStatus? status, DateTimeOffset now)
    {
        // ToString(3) gives major.minor.build, for example 8.0.11. It throws if the Version has
        // fewer than three parts.
        var line = runtime.ToString(3);
        SecurityCheckResult Line(SecurityLevel level, SecurityText text) =>
            new(Key, SecurityGroup.Software, Title, level, text);

        // The table is keyed by major version only, so 9.0.1 and 9.0.9 share one end date. A major
        // such as 7 or 11 gives Unknown.
        if (!EndOfSupport.TryGetValue(runtime.Major, out var ends))
        {
            return Line(SecurityLevel.Unknown,
                new SecurityText("Can't be determined: .NET {0} is not in this portal's list of release lines.", line));
        }

        // The comparison uses the UTC calendar day, so the end date itself still counts as
        // supported and Critical starts the day after.
        var today = DateOnly.FromDateTime(now.UtcDateTime);
        var steps = new SecurityText("Install the latest version of the portal: it brings the latest .NET with it (Security > Updates).");

        if (today > ends)
        {
            return Line(SecurityLevel.Critical,
                new SecurityText(".NET {0}: this release line no longer gets security updates (since {1}).", line, CheckHelpers.Day(ends))) with
            {
                Steps = [steps],
                Page = "/Admin/Updates/Index",
                PageLabel = "Security > Updates",
            };
        }

        // This takes LatestDotnet only when the advice says DotnetBehind. A null status, a null
        // advice, or a null LatestDotnet all leave it null and fall through.
        var dotnetBehind = status?.Advice is { DotnetBehind: true } advice ? advice.LatestDotnet : null;
        if (dotnetBehind is not null)
        {
            return Line(SecurityLevel.Warning,
                new SecurityText(".NET {0} is behind: {1} has newer security fixes.", line, dotnetBehind)) with
            {
                Steps = [steps],
                Page = "/Admin/Updates/Index",
                PageLabel = "Security > Updates",
            };
        }

        // DayNumber subtraction counts whole days: 45 days left gives 45 <= 60, so Warning. A
        // runtime behind the feed is reported before a near end of support.
        if (ends.DayNumber - today.DayNumber <= 60)
        {
            return Line(SecurityLevel.Warning,
                new SecurityText(".NET {0}: support for this release line ends on {1}.", line, CheckHelpers.Day(ends))) with
            {
                Steps = [steps],
                Page = "/Admin/Updates/Index",
                PageLabel = "Security > Updates",
            };
        }

        return Line(SecurityLevel.Ok,
            new SecurityText(".NET {0}, a supported release line (until {1}).", line, CheckHelpers.Day(ends)));
    }
}
