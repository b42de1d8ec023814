/*
 * Owner-only admin page for two sign-in choices: whether devices may be remembered, and sign-in
 * with Microsoft 365. GET and rejected posts fill the form through LoadAsync, which reads the
 * stored Microsoft status and the configured device-trust value. The Microsoft post allows
 * switching on only when the status permits it. It writes only when one of its three values
 * differs, then updates the settings row with Id 1, records an audit entry, saves and redirects.
 * The device post passes the choice to DeviceTrust and redirects with a message.
 */
using System.ComponentModel.DataAnnotations;
using DataProtection.Postgres;
using DocumentNumbering.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using static CustomerPortal.Services.MicrosoftSignIn;

namespace CustomerPortal.Pages.Admin.SignIn;

[Authorize(Policy = "Owner")]
public class IndexModel(CustomerPortalDbContext db, CustomerPortalSettings settings, ICurrentPerson current,
    MicrosoftConnectionTester microsoftTester, IAuditLog audit, ILogger<IndexModel> log) : PageModel
{
    /// <summary>
    /// Filled only by LoadAsync, so it is set only on paths that render the page; the redirecting
    /// paths leave it unset.
    /// </summary>
    public Status Microsoft { get; private set; } = null!;

    [BindProperty]
    public bool RememberDevice { get; set; } = true;

    /// <summary>
    /// Shows the sign-in with the staff member's own Microsoft 365 account on
    /// the sign-in page. Only on while Microsoft 365 is connected and a test of
    /// Microsoft sign-in has worked.
    /// </summary>
    [BindProperty]
    public bool MicrosoftEnabled { get; set; }

    /// <summary>
    /// true: when Microsoft already asked for a second factor the portal skips
    /// its code. false: the portal always asks its code.
    /// </summary>
    [BindProperty]
    public bool TrustMicrosoftMfa { get; set; }

    /// <summary>
    /// Try the sign-in before showing the normal sign-in page, on browsers
    /// that can vouch for Microsoft 365 silently (otherwise unchanged).
    /// </summary>
    [BindProperty]
    public bool SignInAutomatically { get; set; }

    public async Task<IActionResult> OnGetAsync()
    {
        await LoadAsync();
        return Page();
    }

    /// <summary>
    /// Saves the sign-in choices with Microsoft.
    /// </summary>
    public async Task<IActionResult> OnPostMicrosoftAsync()
    {
        if (!ModelState.IsValid)
        {
            // LoadAsync also overwrites the posted checkboxes with the stored values, so the form
            // shows what is saved, not what was submitted.
            await LoadAsync();
            return Page();
        }

        var who = await current.RequireAsync();
        var microsoft = await Microsoft365Link.LoadStatusAsync(db, HttpContext.RequestAborted);

        // Only switching on is checked, so turning off or keeping other choices is always allowed.
        if (MicrosoftEnabled && !microsoft.CanEnable)
        {
            // When connected, the missing test steps are named; when not connected, an Active
            // certificate means only connect and test remain, and otherwise the certificate must
            // be uploaded first.
            var why = microsoft.Microsoft365Connected
                ? MicrosoftTestingPage.DescribeMissing(microsoft.MissingForTest)
                : microsoft.Certificate == CertificateState.Active
                    ? "Connect Microsoft 365 (step 1) and select Test (step 3) before it can be switched on."
                    : "Connect Microsoft 365 first: upload a new certificate on Settings > Microsoft 365 (step 1), wait for it to turn Active, and run the setup script (step 2).";
            ModelState.AddModelError(string.Empty, why);
            await LoadAsync();
            return Page();
        }

        // Compared against the stored status; if all three match, nothing is written or audited.
        var changed = MicrosoftEnabled != microsoft.Enabled
            || TrustMicrosoftMfa != microsoft.TrustMicrosoftMfa
            || SignInAutomatically != microsoft.SignInAutomatically;
        if (!changed)
        {
            TempData["Saved"] = "Nothing changed; sign-in with Microsoft is already set up that way.";
            return RedirectToPage();
        }

        var settingsRow = await db.Ms365Settings.SingleOrDefaultAsync(s => s.Id == 1, HttpContext.RequestAborted)
            ?? throw new InvalidOperationException("settings row ms365_settings is missing");

        // Old values are kept before being overwritten, so the audit text mentions only the
        // options that changed.
        var wasTrusting = settingsRow.SignInTrustMicrosoftMfa;
        var wasAutomatic = settingsRow.SignInAutomatic;
        settingsRow.SignInEnabled = MicrosoftEnabled;
        settingsRow.SignInTrustMicrosoftMfa = TrustMicrosoftMfa;
        settingsRow.SignInAutomatic = SignInAutomatically;
        settingsRow.SignInUpdatedAt = DateTimeOffset.UtcNow;
        settingsRow.SignInUpdatedBy = Actor.For(User).Label;
        settingsRow.SignInUpdatedById = who.Id;
        // Example: enabled stays on, MFA is unchanged and automatic goes from off to on, giving
        // "Sign-in with Microsoft switched on, automatic sign-in: on"; the first part always
        // states the current enabled value, even when it did not change.
        await audit.RecordAsync(who.Id, AuditAction.Update, "Ms365Settings", null,
            "Sign-in with Microsoft " + (MicrosoftEnabled ? "switched on" : "turned off")
            + (TrustMicrosoftMfa != wasTrusting ? ", MFA handling: " + (TrustMicrosoftMfa ? "skip the portal code when Microsoft asked for a second factor" : "always ask the portal code") : "")
            + (SignInAutomatically != wasAutomatic ? ", automatic sign-in: " + (SignInAutomatically ? "on" : "off") : ""),
            await HttpContext.GetClientIpAsync(), HttpContext.RequestAborted);
        await db.SaveChangesAsync(HttpContext.RequestAborted);

        log.LogInformation("Sign in with Microsoft: {Staff} set Enabled={Enabled}, MFA={Mfa}, Automatic={Automatic}", who.Email, MicrosoftEnabled, TrustMicrosoftMfa, SignInAutomatically);
        TempData["Saved"] = "Saved.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // There is no ModelState check here, so every post saves and shows the message.
        var who = await current.RequireAsync();
        await DeviceTrust.SetRememberingAsync(db, who, RememberDevice, audit, HttpContext.RequestAborted);

        TempData["Saved"] = RememberDevice
            ? "Saved. Devices can be remembered for 30 days."
            : "Saved. Everyone has to enter their code on every sign-in.";
        return RedirectToPage();
    }

    private async Task LoadAsync()
    {
        Microsoft = await Microsoft365Link.LoadStatusAsync(db, HttpContext.RequestAborted);
        // Read from the injected settings, not from the Microsoft status.
        RememberDevice = settings.DeviceTrust;
        MicrosoftEnabled = Microsoft.Enabled;
        TrustMicrosoftMfa = Microsoft.TrustMicrosoftMfa;
        SignInAutomatically = Microsoft.SignInAutomatically;
    }
}
