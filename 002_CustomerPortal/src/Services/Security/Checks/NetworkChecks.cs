/*
 * Two server checks on network exposure. FirewallCheck gets the firewall facts through
 * CheckHelpers.FromWindows and rates them in ForFirewall: Ok only when the domain, private and
 * public profiles are all on, otherwise Critical, naming each profile that is off. PortalPortCheck
 * looks at the portal's internal HTTPS port. No port gives Unknown, and a loopback listen address
 * gives Ok. Otherwise it reads the portal's firewall rule from the Windows facts and is Ok only
 * for an enabled rule limited to specific remote addresses. A rule-based row carries the facts'
 * collection time and source, and is marked stale when the context says so.
 */
using System.IO;

namespace CustomerPortal.Services.Security.Checks;

/// <summary>The Windows Firewall: on for every network type (domain, private and public).</summary>
public sealed class FirewallCheck : ISecurityCheck
{
    public const string Key = "firewall";
    private const string Title = "Windows Firewall";

    public Task<IReadOnlyList<SecurityCheckResult>> RunAsync(SecurityCheckContext context, CancellationToken ct)
    {
        return Task.FromResult<IReadOnlyList<SecurityCheckResult>>([Evaluate(context)]);
    }

    public static SecurityCheckResult Evaluate(SecurityCheckContext context)
    {
        return CheckHelpers.FromWindows(
            context,
            Key,
            SecurityGroup.Server,
            Title,
            f => f.Firewall,
            [Key],
            (firewall, _) => ForFirewall(firewall));
    }

    public static SecurityCheckResult ForFirewall(FirewallFacts firewall)
    {
        // Collects the names of profiles that are off, in domain, private, public order, so the
        // message lists them that way. An empty list is the Ok case.
        var off = new List<string>();
        if (!firewall.Domain)
        {
            off.Add("domain network");
        }

        if (!firewall.Private)
        {
            off.Add("private network");
        }

        if (!firewall.Public)
        {
            off.Add("public network");
        }

        if (off.Count == 0)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Ok,
                "Windows Firewall is on for every network type (domain, private and public).");
        }

        return new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Critical,
            new SecurityText("Windows Firewall is off for: {0}.", SecurityText.Keys(off)))
        {
            // The command enables all three profiles at once, including any that are already on.
            Steps =
            [
                "Turn it on: Start > Windows Security > Firewall & network protection, and turn on each network that says Off.",
                "Or run the command below in PowerShell as administrator.",
            ],
            Command = "Set-NetFirewallProfile -Profile Domain,Private,Public -Enabled True",
        };
    }
}

/// <summary>
/// The firewall rule the portal adds on its own port: only the proxy PC may come in.
/// This is about this port only – the firewall of the rest of the network is not the portal's.
/// </summary>
public sealed class PortalPortCheck : ISecurityCheck
{
    public const string Key = "portal-port";
    private const string Title = "The portal's own port is shielded";

    public Task<IReadOnlyList<SecurityCheckResult>> RunAsync(SecurityCheckContext context, CancellationToken ct)
    {
        return Task.FromResult<IReadOnlyList<SecurityCheckResult>>([Evaluate(context)]);
    }

    public static SecurityCheckResult Evaluate(SecurityCheckContext context)
    {
        var host = context.Host;
        if (host.InternalPort is not { } port)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Unknown,
                "Can't be determined: the portal has no internal HTTPS port here (a test or developer setup).");
        }

        var portText = CheckHelpers.Number(port);
        // Loopback is tested before the Windows check, so a port bound only to this PC is Ok even
        // off Windows: no other machine can reach it.
        if (HostFactsReader.IsLoopback(host.ListenAddress))
        {
            return new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Ok,
                new SecurityText("Port {0} only answers on this PC ({1}): only Caddy on this PC passes visitors on to it.", portText, host.ListenAddress));
        }

        // This holds the install script's full path. fixCommand runs that script with the install
        // directory as -InstallDir.
        var installDir = Path.Combine(CheckHelpers.InstallDirectory, "deploy", "Install-PortalService.ps1");
        var fixCommand = $"& \"{installDir}\" -InstallDir \"{CheckHelpers.InstallDirectory}\"";
        var listening = host.ListenAddress ?? "0.0.0.0";

        if (!context.Windows.IsWindows)
        {
            return CheckHelpers.NotWindows(Key, SecurityGroup.Server, Title);
        }

        // No rule facts have been collected yet. With no explicit listen address the port is open
        // on every card, so the row is Warning; with an explicit address it is Unknown. Both ask
        // for the scheduled task to run.
        if (context.Windows.Pick(f => f.PortalRule) is not { } sample)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Server, Title,
                host.ListenAddress is null ? SecurityLevel.Warning : SecurityLevel.Unknown,
                host.ListenAddress is null
                    ? new SecurityText("Port {0} listens on every network card of this PC, and it can't be read whether the firewall lets in only the proxy PC.", portText)
                    : new SecurityText("Can't be determined: port {0} listens on {1}; whether the firewall lets in only the proxy PC is read by the scheduled security check, which has not reported yet.", portText, listening))
            {
                Steps =
                [
                    "Start the scheduled security check with the command below (PowerShell as administrator), then check again.",
                ],
                Command = "Start-ScheduledTask -TaskName \"CustomerPortal Veiligheidscontrole\"",
            };
        }

        var rule = sample.Facts;
        // Blank entries are dropped, and a null list counts as empty.
        var remote = (rule.Remote ?? []).Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
        // Restricted needs the rule to exist and be enabled, with at least one remote entry and
        // none equal to Any in any case. A list holding "any" or an empty list fails.
        var restricted = rule.Exists && rule.Enabled && remote.Count > 0
                         && !remote.Any(r => r.Equals("Any", StringComparison.OrdinalIgnoreCase));

        var result = restricted
            ? new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Ok,
                new SecurityText("Port {0} only lets in the proxy PC ({1}), through the Windows Firewall rule of the portal.", portText, string.Join(", ", remote)))
            : new SecurityCheckResult(Key, SecurityGroup.Server, Title, SecurityLevel.Warning,
                new SecurityText("Port {0} listens on {1}, and the Windows Firewall rule that lets in only the proxy PC is missing or open to everyone.", portText, listening))
            {
                Steps =
                [
                    "Run Setup of the portal again (it keeps all data), or run the command below in PowerShell as administrator. It puts the rule back.",
                ],
                Command = fixCommand,
            };

        result = result with { CheckedAt = sample.Item2.CollectedAt, Source = sample.Item2.Source };
        // IsStale judges the sample's metadata; if it says stale, the already stamped row goes
        // through CheckHelpers.MarkStale.
        if (context.Windows.IsStale(sample.Item2))
        {
            result = CheckHelpers.MarkStale(result);
        }

        return result;
    }
}
