using CustomerPortal.Services;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.M365;
using Microsoft.AspNetCore.Mvc;

namespace CustomerPortal.Pages.Shared.Components.AdvisorMailCard;

/// <summary>
/// The advisor-mailbox state card on the Microsoft page. It shows whether advisor mail is
/// enabled, the group name, the sender mailbox, the portal name, an example advisor, and
/// the status of every advisor's mailbox.
///
/// Owner-only, so it reads nothing at all when the caller isn't an Owner.
/// </summary>
public partial class AdvisorMailCardViewComponent(
    AdvisorMail advisorMail,
    MicrosoftSettingsStore settingsStore,
    BrandingCache branding) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync()
    {
        // Keep this check first, so non-owners get an empty fragment before any store or mailbox
        // lookup runs.
        if (!HttpContext.User.IsInRole("Owner")) return Content(string.Empty);

        // Every lookup below takes the request's abort token, so a dropped request stops them.
        var ct = HttpContext.RequestAborted;
        var settings = await settingsStore.GetAsync(ct);
        var brand = (await branding.GetAsync(ct)).Settings;
        var advisors = await advisorMail.AdvisorsAsync(ct);
        // Takes the first advisor with a usable address, in list order; with none, or an empty
        // list, fixed example values are used.
        var example = advisors.FirstOrDefault(a => a.UsableAddress);

        // A null, empty or whitespace sender mailbox is replaced by a fixed default.
        return View(new CardModel(
            Enabled: await advisorMail.EnabledAsync(ct),
            GroupName: await advisorMail.GroupNameAsync(ct),
            SenderMailbox: string.IsNullOrWhiteSpace(settings.SenderMailbox)
                ? "portal@kantoor.nl" : settings.SenderMailbox,
            PortalName: brand.PortalName,
            ExampleName: example?.Name ?? "Anna de Vries",
            ExampleEmail: example?.Email ?? "anna@kantoor.nl",
            Advisors: advisors));
    }

    /// <param name="PortalName">The portal name taken from the branding settings.</param>
    public sealed partial record CardModel(
        bool Enabled,
        string GroupName,
        string SenderMailbox,
        string PortalName,
        string ExampleName,
        string ExampleEmail,
        IReadOnlyList<AdvisorMailboxStatus> Advisors)
    {
        /// <summary>
        /// Recounted on every read, since this property is computed, not stored.
        /// </summary>
        public int Working => Advisors.Count(Works);

        /// <summary>An advisor's mailbox works when its address is usable, its last test succeeded and no mail failed since.</summary>
        public static bool Works(AdvisorMailboxStatus advisor) => advisor.UsableAddress && advisor.TestResult == "ok" && advisor.Problem is null;
    }
}
