/*
 * Condenses the integrations overview into one security result. RunAsync builds the overview, and
 * the static Evaluate reads its problem rows and error count. No problem rows gives Ok. Otherwise
 * the level is Critical when the overview reports any errors and Warning when it reports none.
 * Every result links to the overview page and takes its checked-at from the overview's last health
 * check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CustomerPortal.Services.Integrations;

namespace CustomerPortal.Services.Security.Checks;

/// <summary>
/// The per-integration health of the Integrations overview. The overview is
/// health-report driven, so the time of the nightly run is this check's checked-at.
/// </summary>
public sealed class IntegrationsCheck : ISecurityCheck
{
    private readonly IntegrationOverview _overview;

    public const string Key = "integrations";
    private const string Title = "Integrations";

    public IntegrationsCheck(IntegrationOverview overview) => _overview = overview;

    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(
        SecurityCheckContext context,
        CancellationToken ct) => [Evaluate(await _overview.BuildAsync(ct))];

    public static SecurityCheckResult Evaluate(IntegrationOverviewResult result)
    {
        // Problems is materialized once, so the count and the name list come from the same rows.
        List<IntegrationRow> problems = result.Problems.ToList();
        if (problems.Count == 0)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Connections, Title, SecurityLevel.Ok, "Every integration in use works, and nothing expires within 60 days.")
            {
                Page = "/Admin/Integrations/Index",
                PageLabel = "Integrations > Overview",
                CheckedAt = result.LastHealthCheck,
            };
        }
        string names = SecurityText.Keys(problems.Select(p => p.Name));
        string count = CheckHelpers.Number(problems.Count);
        // The count covers all problem rows, while the level follows Errors alone. Three problem
        // rows with Errors at 0 give Warning and the text about attention soon; the same rows with
        // Errors at 1 give Critical and the text about not working.
        return new SecurityCheckResult(
            Key,
            SecurityGroup.Connections,
            Title,
            result.Errors > 0 ? SecurityLevel.Critical : SecurityLevel.Warning,
            result.Errors > 0
                ? new SecurityText("{0} integration(s) do not work or expire within 14 days: {1}.", count, names)
                : new SecurityText("{0} integration(s) need attention soon: {1}.", count, names))
        {
            Steps = ["The overview of the integrations says per integration what to do, and links to its page."],
            Page = "/Admin/Integrations/Index",
            PageLabel = "Integrations > Overview",
            CheckedAt = result.LastHealthCheck,
        };
    }
}
