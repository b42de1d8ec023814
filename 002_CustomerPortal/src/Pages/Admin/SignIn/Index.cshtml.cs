using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Services;
using CustomerPortal.Services.M365;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.SignIn;

// Owner settings for how people get into the portal:
//
//   - "remember this device": whether a device may be remembered for 30 days;
//     switching it off asks everyone for a code again, also on devices
//     remembered before
//   - signing in with Microsoft: whether it is allowed, whether its MFA is
//     trusted, and whether the browser's Microsoft account is used automatically
//
[Authorize(Policy = "Owner")]
public class IndexModel : PageModel
{
    private readonly RememberedDevices _remembered;
    private readonly MicrosoftSignIn _microsoft;
    private readonly ITenantLookup _tenantLookup;
    private readonly StaffAccess _staffAccess;
    private readonly IStringLocalizer<SharedResource> _L;

    public IndexModel(RememberedDevices remembered, MicrosoftSignIn microsoft, ITenantLookup tenantLookup,
        StaffAccess staffAccess, IStringLocalizer<SharedResource> L)
    {
        _remembered = remembered;
        _microsoft = microsoft;
        _tenantLookup = tenantLookup;
        _staffAccess = staffAccess;
        _L = L;
        // Both Microsoft options start as true, so a model built without a GET (a post missing
        // those fields aside) begins from these values; OnGetAsync overwrites them from the stored
        // status.
        TrustMicrosoftMfa = true;
        SignInAutomatically = true;
    }

    [BindProperty, Display(Name = "Let people remember a device for 30 days")]
    public bool RememberDevice { get; set; }

    [BindProperty, Display(Name = "Allow staff to sign in with Microsoft")]
    public bool MicrosoftEnabled { get; set; }

    [BindProperty, Display(Name = "Require Microsoft MFA, otherwise ask the portal code")]
    public bool TrustMicrosoftMfa { get; set; }

    [BindProperty, Display(Name = "Sign in automatically with the Microsoft account the browser already uses")]
    public bool SignInAutomatically { get; set; }

    /// <summary>
    /// Set only in OnGetAsync; the post handlers redirect and never read it, so it stays unset
    /// there.
    /// </summary>
    public MicrosoftSignIn.Status Microsoft { get; private set; } = null!;

    public async Task OnGetAsync()
    {
        // Read before the Microsoft status, which needs the tenant domain resolved first.
        RememberDevice = await _remembered.AllowedAsync();

        // Resolve the tenant domain on every visit to this page, before reading
        // the status shown here.
        await _microsoft.ResolveTenantDomainAsync(_tenantLookup, CurrentUserId(), HttpContext.RequestAborted);

        Microsoft = await _microsoft.GetStatusAsync();
        MicrosoftEnabled = Microsoft.Enabled;
        TrustMicrosoftMfa = Microsoft.TrustMicrosoftMfa;
        SignInAutomatically = Microsoft.SignInAutomatically;
    }

    public async Task<IActionResult> OnPostAsync()
    {
        await _remembered.SetAllowedAsync(RememberDevice, CurrentUserId());
        // Switching remembering off gets the longer message because it also ends devices
        // remembered before, not just future ones.
        TempData["Message"] = RememberDevice
            ? _L["Saved."].Value
            : _L["Saved. Everyone needs a code from their authenticator app at every sign-in, also on devices remembered before."].Value;
        // Redirect after post, so a browser refresh repeats the GET rather than resubmitting the
        // form; the message survives the redirect through TempData.
        return RedirectToPage();
    }

    // Its own action, not part of the form above: the Microsoft sign-in toggle
    // has a server-side gate (switchable only once Microsoft 365 is connected and
    // a test sign-in has worked).
    public async Task<IActionResult> OnPostMicrosoftAsync()
    {
        // Switching the Microsoft sign-in off while staff may only sign in with
        // Microsoft would lock staff out, so that is refused.
        if (!MicrosoftEnabled && (await _staffAccess.GetAsync()).MicrosoftOnly)
        {
            TempData["Error"] = _L["Staff sign in only with Microsoft 365 (Settings > Admin access). Switch that off first."].Value;
            // Refused before saving, so none of the three Microsoft settings change on this path.
            return RedirectToPage();
        }
        // A false result means the gate refused the change; nothing is reported as saved then.
        if (!await _microsoft.SaveSettingsAsync(MicrosoftEnabled, TrustMicrosoftMfa, CurrentUserId(),
                allowSignInAutomatically: SignInAutomatically))
        {
            TempData["Error"] = _L["Signing in with Microsoft can only be turned on once Microsoft 365 is connected and a test sign-in has worked. See the status below."].Value;
            return RedirectToPage();
        }
        TempData["Message"] = _L["Saved."].Value;
        return RedirectToPage();
    }

    /// <summary>
    /// Assumes the owner policy guarantees a NameIdentifier claim holding a Guid; a missing claim
    /// or another format throws here.
    /// </summary>
    private Guid CurrentUserId() => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
}
