/*
 * Runs the owner's access screen, which has two separate forms: one makes staff sign in through
 * Microsoft, the other limits admin to listed networks. GET loads the saved settings through
 * LoadAsync and copies them into the bound form properties. Each POST passes the bound values to
 * StaffAccess, which returns a refusal code that this page turns into a message. A Microsoft-only
 * save always redirects back to its anchor. A refused networks save re-renders the page instead,
 * so LoadAsync runs again to refill the display properties.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using System.ComponentModel.DataAnnotations;
using System.Net.Sockets;

namespace CustomerPortal.Pages.Admin.AdminAccess;

// Admin > Access. Only the owner sees this screen.
[Authorize(Policy = "Owner")]
public class IndexModel : PageModel
{
    private readonly StaffAccess       access;
    private readonly MicrosoftSignIn   microsoft;
    private readonly IStringLocalizer<SharedResource> L;

    public IndexModel(StaffAccess access, MicrosoftSignIn microsoft, IStringLocalizer<SharedResource> L)
    {
        this.access    = access;
        this.microsoft = microsoft;
        this.L         = L;
    }

    /// <summary>
    /// On POST these four are filled from the submitted form. OnGetAsync fills them from the saved
    /// settings.
    /// </summary>
    [BindProperty, Display(Name = "Staff only via Microsoft 365")] public bool    MicrosoftOnly { get; set; }
    [BindProperty, Display(Name = "Emergency account")]         public Guid?     BreakGlassUserId { get; set; }
    [BindProperty, Display(Name = "Admin only from these networks")] public bool NetworksOn { get; set; }
    [BindProperty, Display(Name = "Networks")]                    public string? NetworksText { get; set; }

    /// <summary>
    /// Stays null until LoadAsync runs, so every path that renders the page calls LoadAsync first.
    /// </summary>
    public StaffAccessSettings                Settings { get; private set; } = null!;
    public bool                               MicrosoftActive { get; private set; }
    public DateTimeOffset?                    MySignInWithMicrosoft { get; private set; }
    public List<AppUser>                      Candidates { get; private set; } = [];

    // What the portal sees as this request's address, and whether that is the
    // server itself.
    public System.Net.IPAddress?              CurrentAddress { get; private set; }
    public bool                               CurrentIsServer =>
        CurrentAddress is not null && System.Net.IPAddress.IsLoopback(CurrentAddress);

    public async Task OnGetAsync()
    {
        await LoadAsync();

        MicrosoftOnly    = Settings.MicrosoftOnly;
        // Uses the saved emergency account if there is one. Otherwise it picks the current user,
        // but only if they are among the candidates, and leaves it null if not.
        BreakGlassUserId = Settings.BreakGlassUserId
                        ?? (Candidates.Any(c => c.Id == CurrentUserId()) ? CurrentUserId() : null);
        NetworksOn       = Settings.NetworksOn;
        // An empty list is prefilled with the address the portal can see now.
        NetworksText     = Settings.NetworksText.Length > 0 ? Settings.NetworksText : Suggestion(CurrentAddress);
    }

    public async Task<IActionResult> OnPostMicrosoftOnlyAsync()
    {
        // Microsoft sign-in is checked at the moment of saving, and that result is passed in with
        // the caller's id.
        var refused = await access.SaveMicrosoftOnlyAsync(MicrosoftOnly, BreakGlassUserId,
                                                      CurrentUserId(), await microsoft.IsActiveAsync());
        if (refused != StaffAccess.MicrosoftOnlyRefusal.None)
        {
            // Any refusal other than the two named ones falls to the discard arm and gets the
            // emergency-account message.
            TempData["Error"] = refused switch
            {
                StaffAccess.MicrosoftOnlyRefusal.MicrosoftSignInOff      => L["Switch Sign in with Microsoft on first (Settings > Sign-in)."].Value,
                StaffAccess.MicrosoftOnlyRefusal.NotSignedInWithMicrosoft =>
                    L["Sign in with Microsoft yourself first, so you can't lock yourself out. Sign out and use Sign in with Microsoft, or select Test on Settings > Sign-in."].Value,
                _ => L["Choose the owner who keeps the emergency account."].Value,
            };
            // Redirects to this same page with the fragment #microsoft-only, so the browser
            // returns to that form. GET then shows the saved values, not the posted ones.
            return RedirectToPage(null, null, "microsoft-only");
        }
        TempData["Message"] = L["Saved."].Value;
        return RedirectToPage(null, null, "microsoft-only");
    }

    public async Task<IActionResult> OnPostNetworksAsync()
    {
        // This same address is checked by SaveNetworksAsync and named in the error messages below.
        var address = StaffAccess.ClientAddress(HttpContext);
        var (refused, list) = await access.SaveNetworksAsync(NetworksOn, NetworksText, address, CurrentUserId());

        switch (refused)
        {
            case StaffAccess.NetworksRefusal.None:
                TempData["Message"] = L["Saved."].Value;
                return RedirectToPage(null, null, "networks");

            case StaffAccess.NetworksRefusal.Invalid:
                // Adds one error for each unreadable line, showing its line number and text.
                foreach (var e in list.Errors)
                    ModelState.AddModelError(nameof(NetworksText), L["Line {0} is not an IP address or range: {1}", e.Line, e.Text].Value);
                break;

            case StaffAccess.NetworksRefusal.Empty:
                ModelState.AddModelError(nameof(NetworksText), L["Add at least one address or range."].Value);
                break;

            // Covers the remaining refusal. The message depends on whether an address could be
            // read at all.
            default:
                ModelState.AddModelError(nameof(NetworksText), address is null
                    ? L["The portal can't tell your address, so it can't check that you keep access. Switch it on from the office network or on the server itself."].Value
                    : L["Your current address {0} is not in the list. Add it, otherwise you would lock yourself out.", address.ToString()].Value);
                break;
        }

        // Page() keeps the posted NetworksOn and NetworksText so the owner can correct them.
        // LoadAsync restores Settings and the other display properties.
        await LoadAsync();
        return Page();
    }

    // The address the new list is prefilled with. An IPv6 client gets its /64
    // rather than its single address.
    public static string Suggestion(System.Net.IPAddress? address)
    {
        // An unknown or loopback address suggests nothing, so a request made on the server gets an
        // empty list.
        if (address is null || System.Net.IPAddress.IsLoopback(address)) return "";
        // For an IPv6 client, "/64" is appended and parsed as a range entry, and the entry's own
        // string form is used. If parsing fails, or the client uses IPv4, the plain address is
        // returned.
        if (address.AddressFamily == AddressFamily.InterNetworkV6
            && AdminNetworkList.TryParseEntry(address + "/64", out var net))
            return net.ToString();
        return address.ToString();
    }

    private async Task LoadAsync()
    {
        Settings      = await access.GetAsync();
        MicrosoftActive = await microsoft.IsActiveAsync();

        MySignInWithMicrosoft = await access.MicrosoftSignedInAtAsync(CurrentUserId());

        Candidates = await access.BreakGlassCandidatesAsync();

        CurrentAddress = StaffAccess.ClientAddress(HttpContext);
    }

    /// <summary>
    /// Throws if the name-identifier claim is missing or is not a GUID.
    /// </summary>
    private Guid CurrentUserId() => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
}
