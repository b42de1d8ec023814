/*
 * Rates whether the portal is up to date from the update check's stored status. RunAsync fetches
 * the status, and the static Evaluate builds one result in the Software group through the local
 * Line helper. A disabled check gives Unknown whatever advice exists. Otherwise Critical means a
 * security update, Warning a newer version, Unknown no advice read, and Ok any other advice.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CustomerPortal.Services.Manual;
using CustomerPortal.Services.Updates;

namespace CustomerPortal.Services.Security.Checks;

/// <summary>
/// Is the portal up to date, according to the update check's last reading
/// of the version list.
/// </summary>
public sealed class PortalVersionCheck : ISecurityCheck
{
    private readonly UpdateCheck _updates;

    public const string Key = "portal-version";
    private const string Title = "Portal version";

    public PortalVersionCheck(UpdateCheck updates) => _updates = updates;

    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(
        SecurityCheckContext context,
        CancellationToken ct) => [Evaluate(await _updates.StatusAsync(ct))];

    public static SecurityCheckResult Evaluate(UpdateStatus status)
    {
        // Line gives every result the same updates page, manual link and checked-at time from the
        // last successful update check. Each arm therefore only differs in level, text and steps.
        SecurityCheckResult Line(SecurityLevel level, SecurityText text) => new(Key, SecurityGroup.Software, Title, level, text)
        {
            Page = "/Admin/Updates/Index",
            PageLabel = "Security > Updates",
            MoreHref = ManualHelpLinks.Href("updates"),
            CheckedAt = status.LastSuccessUtc,
        };

        if (!status.Enabled)
        {
            return Line(SecurityLevel.Unknown, new SecurityText("Can't be determined: the update check is off. This is version {0}.", status.PortalVersion))
                with
            { Steps = ["Security > Updates: switch the check on, or ask Rennevo IT for the latest version."] };
        }
        // The null arm catches a version list that has not been read, so it reads Unknown. The
        // discard then only sees advice with some other level, which reads Ok.
        return status.Advice switch
        {
            { Level: UpdateLevel.SecurityUpdate } advice => Line(SecurityLevel.Critical, new SecurityText("Version {0} has a security update: version {1}.", status.PortalVersion, advice.LatestVersion))
                with
            { Steps = ["Security > Updates shows what is new and where to download it. Install it outside office hours; all data is kept."] },
            { Level: UpdateLevel.UpdateAvailable } advice => Line(SecurityLevel.Warning, new SecurityText("Version {0} is not the newest: version {1} is available.", status.PortalVersion, advice.LatestVersion))
                with
            { Steps = ["Security > Updates shows what is new and where to download it. Install it outside office hours; all data is kept."] },
            null => Line(SecurityLevel.Unknown, new SecurityText("Can't be determined yet: the version list has not been read. This is version {0}.", status.PortalVersion)),
            _ => Line(SecurityLevel.Ok, new SecurityText("Version {0} is the newest.", status.PortalVersion)),
        };
    }
}
