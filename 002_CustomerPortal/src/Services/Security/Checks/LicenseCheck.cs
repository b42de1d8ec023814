/*
 * Turns the stored license state into one Software row. RunAsync loads the state through the
 * license service, and the static Evaluate maps its status to a level and text; every row links to
 * the license settings page. A valid license is a Warning when flagged as expiring soon and it has
 * an expiry date, otherwise Ok. Unlicensed is a Warning, Expired is Critical, and any other status
 * counts as not valid for this portal, also Critical.
 */
using CustomerPortal.Services.Licensing;

namespace CustomerPortal.Services.Security.Checks;

/// <summary>
/// The portal's own license: valid, unlicensed, not valid for this address, expiring
/// soon, expired.
/// </summary>
public sealed class LicenseCheck : ISecurityCheck
{
    public const string Key = "license";
    private const string Title = "License";

    private readonly LicenseService licenses;

    public LicenseCheck(LicenseService licenses) => this.licenses = licenses;

    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(SecurityCheckContext context, CancellationToken ct) =>
        [Evaluate(await this.licenses.GetAsync(ct))];

    public static SecurityCheckResult Evaluate(LicenseState state)
    {
        // This local factory fixes key, group, title and page link, so each branch only supplies
        // level and text and adds Steps with a with expression.
        SecurityCheckResult Line(SecurityLevel level, SecurityText text) =>
            new(Key, SecurityGroup.Software, Title, level, text)
            {
                Page = "/Admin/License/Index",
                PageLabel = "Settings > License",
            };

        // ExpiresSoon alone is not enough: without an Expires date there is no day to show, so the
        // row falls back to Ok.
        SecurityCheckResult result = state.Status switch
        {
            LicenseStatus.Valid =>
                state.ExpiresSoon && state.License?.Expires is { } soon
                    ? Line(SecurityLevel.Warning,
                        new SecurityText("The license is valid until {0}: ask Rennevo IT for a new key in time.", CheckHelpers.Day(soon)))
                    : state.License?.Expires is { } expires
                        ? Line(SecurityLevel.Ok, new SecurityText("The license is valid until {0}.", CheckHelpers.Day(expires)))
                        : Line(SecurityLevel.Ok, "The license is valid and does not expire."),

            LicenseStatus.Unlicensed =>
                Line(SecurityLevel.Warning, "No license entered: the portal runs as an evaluation.") with
                {
                    Steps = ["Enter the license key from Rennevo IT under Settings > License."],
                },

            LicenseStatus.Expired =>
                Line(SecurityLevel.Critical, "The license has expired.") with
                {
                    Steps = ["Enter a new key from Rennevo IT under Settings > License."],
                },

            _ => Line(SecurityLevel.Critical, "The license is not valid for this portal.") with
            {
                Steps = ["Settings > License shows why. Ask Rennevo IT for a key for this address."],
            },
        };

        return result;
    }
}
