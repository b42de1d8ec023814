namespace CustomerPortal.Pages.Account;

using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Localization;
using static CustomerPortal.Services.Audit.AuditDescriptions;

/// The page that turns on the authenticator for the signed-in user and shows the
/// recovery codes once.
[EnableRateLimiting("auth")]
public class EnableAuthenticatorModel(
    SignInManager<AppUser> signIn, UserManager<AppUser> users, AuditLog audit, AuthenticatorEnrolment enrolment, Services.Branding.BrandingCache branding, TimeProvider clock, IStringLocalizer<SharedResource> L) : PageModel
{
    /// The key in groups of four, so it can be read out and entered by hand.
    public string SharedKey { get; private set; } = "";

    /// The same key as an otpauth:// image, for the app to scan instead of typing.
    public string QrCodeDataUri { get; private set; } = "";

    /// Set once two factors are on: shown once and never again.
    public IReadOnlyList<string>? RecoveryCodes { get; private set; }

    /// When enrolling this way was not allowed, the signed-in address, so the page can say which of them
    /// has to connect rather than only that something is not allowed.
    public string? BlockedAddress { get; private set; }

    /// The six digits; spaces and dashes are taken out before checking.
    [Display(Name = "Verification code")]
    [BindProperty, Required, StringLength(7, MinimumLength = 6)]
    public string Code { get; set; } = "";

    public async Task<IActionResult> OnGetAsync()
    {
        // A cookie whose user can no longer be found is cleared rather than left to fail on every
        // request.
        AppUser? user = await users.GetUserAsync(User);
        if (user == null) { await signIn.SignOutAsync(); return RedirectToPage("./Login"); }
        if (user.TwoFactorEnabled)
        {
            // A signed-in visitor goes to the portal's own start: the login page would bounce an
            // already-signed-in visitor straight on and never draw its branded shell. Someone who is
            // in on a single factor has not proven anything from a second device, so what they get is
            // the sign-in they still owe, as now.
            return Policies.HasMfa(User) ? RedirectToPage("/Index") : await SignOutToLogin();
        }
        // Enrolment is only open while the service allows it; otherwise the visitor is sent to
        // sign in again.
        if (!await enrolment.IsAllowedAsync(user)) return await SignOutToLogin();

        await LoadKeyAsync(user);
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        AppUser? user = await users.GetUserAsync(User);
        // Unlike GET, this also refuses an inactive account, since POST is what switches two
        // factors on.
        if (user == null || !user.IsActive) return await SignOutToLogin();
        if (user.TwoFactorEnabled) return Policies.HasMfa(User) ? RedirectToPage("/Index") : await SignOutToLogin();
        if (!await enrolment.IsAllowedAsync(user)) return await SignOutToLogin();
        // The key and QR code are not posted back, so they are loaded again before the page is
        // drawn.
        if (!ModelState.IsValid) { await LoadKeyAsync(user); return Page(); }

        // Six digits the visitor read off their phone. If they do not match the key, nothing is switched
        // on and there is nothing to show: no recovery codes, no "on" in the account settings.
        string digits = Code.Replace(" ", string.Empty).Replace("-", string.Empty);
        if (!await users.VerifyTwoFactorTokenAsync(user, users.Options.Tokens.AuthenticatorTokenProvider, digits))
        {
            ModelState.AddModelError("Code", L["That code is not valid. Check the time on your phone and try again."]);
            await LoadKeyAsync(user); return Page();
        }

        await users.SetTwoFactorEnabledAsync(user, true);
        // The key has done its job: close the door again.
        await enrolment.EndAsync(user);
        // Ten codes; the null fallback gives an empty list, never a null one.
        IEnumerable<string> codes = await users.GenerateNewTwoFactorRecoveryCodesAsync(user, 10) ?? [];
        RecoveryCodes = [.. codes];
        // As though this had been a sign-in, because here it effectively is one; without this the
        // account would read as never signed in.
        user.LastSignInAt = clock.GetUtcNow();
        await users.UpdateAsync(user);
        await audit.WriteAsync("2fa.enabled", user.CustomerId, nameof(AppUser), user.Id.ToString(), actorId: user.Id, actorName: user.Email);
        // The visitor is already here and signed in on the strength of one factor (that is how they can
        // get here at all). Sign them in again so the cookie names the authenticator from now on,
        // keeping a Microsoft sign-in method if that is how they came in.
        await signIn.SignInWithClaimsAsync(user, isPersistent: false, additionalClaims: [
            new Claim("amr", "mfa"),
            .. User.FindAll(ClaimTypes.AuthenticationMethod).Where(c => c.Value == "Microsoft").Select(c => new Claim(ClaimTypes.AuthenticationMethod, c.Value))]);
        // Looked up only after enrolling, so the page can name the address that still has to
        // connect.
        BlockedAddress = await BlockedHereAsync(user);
        return Page();
    }

    /// The signed-in address, when this account's staff work is not allowed from it. An account that
    /// holds staff roles could not be signed in to from a network the settings do not allow, so the
    /// page says which address has to connect.
    private async Task<string?> BlockedHereAsync(AppUser user)
    {
        StaffAccess access = HttpContext.RequestServices.GetRequiredService<StaffAccess>();
        bool isStaff = user.UserType != UserType.Customer
            && StaffAccess.IsStaffRole(await users.GetRolesAsync(user));
        if (!isStaff) return null;
        System.Net.IPAddress? address = StaffAccess.ClientAddress(HttpContext);
        // An unknown client address is shown as "?" when the settings refuse it.
        return (await access.GetAsync(HttpContext.RequestAborted)).IsAllowed(address) ? null : address?.ToString() ?? "?";
    }

    private async Task<IActionResult> SignOutToLogin()
    {
        await signIn.SignOutAsync();
        return RedirectToPage("./Login");
    }

    private async Task LoadKeyAsync(AppUser user)
    {
        string? key = await users.GetAuthenticatorKeyAsync(user);
        if (string.IsNullOrEmpty(key))
        {
            // The first visit has no key yet: one is made and stored, and later visits show that
            // same key.
            await users.ResetAuthenticatorKeyAsync(user);
            key = await users.GetAuthenticatorKeyAsync(user);
        }

        SharedKey = FormatKey(key!);

        // Whatever the authenticator app shows next to the one-time code is this issuer.
        string issuer = (await branding.GetAsync()).Settings.PortalName.Replace(":", " ");
        // Secret and digits must match what the authenticator token provider checks, or scanned
        // codes will not verify.
        string uri = $"otpauth://totp/{Uri.EscapeDataString(issuer)}:{Uri.EscapeDataString(user.Email!)}?secret={key}&issuer={Uri.EscapeDataString(issuer)}&digits=6";
        using QRCoder.QRCodeGenerator generator = new();
        using QRCoder.QRCodeData qr = generator.CreateQrCode(uri, QRCoder.QRCodeGenerator.ECCLevel.Q);
        byte[] png = new QRCoder.PngByteQRCode(qr).GetGraphic(pixelsPerModule: 5);
        QrCodeDataUri = "data:image/png;base64," + Convert.ToBase64String(png);
    }

    private static string FormatKey(string key)
    {
        System.Text.StringBuilder sb = new();
        // Key of 10 characters: groups of 4, 4 and 2, each followed by a space that TrimEnd drops
        // at the end.
        for (int i = 0; i < key.Length; i += 4) sb.Append(key.AsSpan(i, Math.Min(4, key.Length - i))).Append(' ');
        return sb.ToString().TrimEnd().ToLowerInvariant();
    }
}
