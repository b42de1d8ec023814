/*
 * Rates whether the admin pages can be opened only from listed networks, from the staff-access
 * settings. RunAsync reads those settings once and passes three of their values to the static
 * Evaluate, which builds the single result.
 */
namespace CustomerPortal.Services.Security.Checks;

/// <summary>Admin pages shielded: shielding on and at least one network.</summary>
public sealed class AdminNetworksCheck(StaffAccess access) : ISecurityCheck
{
    public const string Key = "admin-networks";
    private const string Title = "Admin pages shielded";

    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(
        SecurityCheckContext context, CancellationToken ct)
    {
        var settings = await access.GetAsync(ct);
        return [Evaluate(settings.NetworksOn, settings.Networks.Count, settings.MicrosoftOnly)];
    }

    /// <summary>
    /// Shielding switched on with an empty network list counts as off: networksOn true with
    /// networks 0 gives Warning. microsoftOnly changes only the wording, never the level. Only the
    /// Warning result carries the steps and the settings page link.
    /// </summary>
    public static SecurityCheckResult Evaluate(bool networksOn, int networks, bool microsoftOnly) =>
        networksOn && networks > 0
            ? new SecurityCheckResult(Key, SecurityGroup.Accounts, Title, SecurityLevel.Ok,
                microsoftOnly
                    ? new SecurityText("The admin pages open only from {0} listed network(s), and staff sign in with Microsoft 365.",
                        CheckHelpers.Number(networks))
                    : new SecurityText("The admin pages open only from {0} listed network(s).",
                        CheckHelpers.Number(networks)))
            : new SecurityCheckResult(Key, SecurityGroup.Accounts, Title, SecurityLevel.Warning,
                microsoftOnly
                    ? "Staff sign in with Microsoft 365, but the admin pages open from every network."
                    : "The admin pages open from every network: a stolen password and code work anywhere in the world.")
            {
                Steps =
                [
                    "Settings > Admin access > \"Admin only from these networks\": add the office's internet address and, if used, the VPN (for example 203.0.113.10 or 203.0.113.0/24). The page shows your current address.",
                    "Locked out after a change? On the server: CustomerPortal.exe admin-networks off."
                ],
                Page = "/Admin/AdminAccess/Index",
                PageLabel = "Settings > Admin access"
            };
}
