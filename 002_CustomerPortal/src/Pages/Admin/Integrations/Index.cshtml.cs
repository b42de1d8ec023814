using CustomerPortal.Services.Integrations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Admin.Integrations;

/// <summary>The health dashboard for the integrations: one glance to see what works and what
/// will stop soon. Only admins view it; changing an integration stays with its own
/// settings page, which only an owner opens.</summary>
[Authorize(Policy = "Admin")]
public class IndexModel(IntegrationOverview overview) : PageModel
{
    /// <summary>
    /// Set only by OnGetAsync before the page renders; the null! holds because Razor reads it after
    /// the handler has run.
    /// </summary>
    public IntegrationOverviewResult Result { get; private set; } = null!;
    public bool IsOwner { get; private set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        // The token lets an aborted request stop building the overview.
        Result = await overview.BuildAsync(ct);
        // Read on every request rather than cached, so the owner-only page links follow the
        // signed-in user's current roles.
        IsOwner = User.IsInRole("Owner");
    }

    /// <summary>One icon per integration, shown just before its name.</summary>
    public static string Icon(string key) => key switch
    {
        "m365"         => "☁️",
        "sharepoint"   => "📁",
        "mail"         => "✉️",
        "kvk"          => "🏢",
        "kvkds"        => "🏛️",
        "bag"          => "🏠",
        "woz"          => "🏷️",
        "idin"         => "🏦",
        "deepl"        => "🌐",
        "cmcom"        => "💬",
        "tls"          => "🔒",
        "license"      => "📄",
        "licensecheck" => "🔁",
        "pricefile"    => "💶",
        "updates"      => "⬆️",
        "signing"      => "✍️",
        "virusscan"    => "🛡️", // U+1F6E1
        _ when key.StartsWith("backup", StringComparison.Ordinal) => "💾",
        _ => "🔌",
    };
}
