/*
 * Builds the security report. It first takes one snapshot of the Windows and host facts, then runs
 * every registered check against that same context and collects their results. Stored acceptances
 * are then attached and the results are sorted for the page. Finally the summary is saved through
 * SecurityDecisions and the report is stored in SecurityReportCache.
 */
using Microsoft.Extensions.Logging;

namespace CustomerPortal.Services.Security;

public class SecurityReportBuilder(
    IEnumerable<ISecurityCheck> checks,
    WindowsFactsSource windows,
    IHostFactsReader host,
    SecurityDecisions decisions,
    TimeProvider clock,
    ILogger<SecurityReportBuilder> logger,
    SecurityReportCache cache)
{
    /// <summary>In the sequence as on the page.</summary>
    public static readonly string[] Order =
    [
        "bitlocker.system", "bitlocker.data", "defender", "windows-update", "firewall",
        "portal-port", "data-folder", "service-account", "disk-space", "probe",
        "two-factor", "owners", "all-clients", "unused-accounts", "admin-networks",
        "backup-daily", "backup-hourly", "backup-destination", "restore-test", "backup-password", "backup-location",
        "integrations", "https-certificate", "m365-certificate", "kvk-dataservice-certificates",
        "sender-check", "portal-version", "dotnet", "license",
    ];

    public async Task<SecurityReport> BuildAsync(bool refresh = false, CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        var context = new SecurityCheckContext(now, await windows.GetAsync(refresh, ct), host.Read());

        var results = new List<SecurityCheckResult>();
        foreach (var check in checks)
        {
            // Cancellation is not caught here, so it stops the whole build instead of being logged
            // as a failed check.
            try { results.AddRange(await check.RunAsync(context, ct)); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A check that crashes is logged and doesn't stop the other checks.
                logger.LogWarning(ex, "Security check {Check} failed.", check.GetType().Name);
            }
        }

        var accepted = await decisions.AcceptedAsync(ct);

        // An acceptance is attached only when the result allows one. Sorting is by Group, then by
        // position in Order. For example, within a group "firewall" (index 4) comes before "probe"
        // (index 9). Keys not in Order sort last and keep the order the checks returned them in,
        // because OrderBy is stable.
        results = results
            .Select(r => r.CanAccept && accepted.TryGetValue(r.Key, out var a) ? r with { Accepted = a } : r)
            .OrderBy(r => r.Group)
            .ThenBy(r => Array.IndexOf(Order, r.Key) is var i && i >= 0 ? i : int.MaxValue)
            .ToList();

        var report = new SecurityReport(now, results, context.Windows);

        // Saving the summary lets ReadSummary return the same answer for the health endpoint that
        // the page shows.
        await decisions.SaveSummaryAsync(report.Summary(), ct);
        cache.Last = report;

        return report;
    }
}
