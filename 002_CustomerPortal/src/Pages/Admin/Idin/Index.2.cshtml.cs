/*
 * Shows and saves the identity-provider configuration held in a shared settings object. Both
 * handlers first pass the same gate, BlockAsync. GET copies the settings into the form. POST
 * validates the form, pins the live address and simulated flag to their stored values, and asks
 * for a further site right only when the provider itself changes. It then writes through the store
 * and copies the returned values back into the settings. Secrets never reach the form, only
 * whether one is stored, and a POST that passes validation and the right check ends in a redirect
 * with a flash message.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using WwftPortal.WwftPortal.Idin;

namespace CustomerPortal.Pages.Admin.Idin;

/// <summary>How the administration changes the identity provider.</summary>
/// <remarks>
/// This is a page, not an admin section: how someone identifies is not the mandated checklist,
/// and so it must not sit behind the WWFT permission. It carries its own gate. Applying a change
/// of provider also needs the right to change the site settings.
/// </remarks>
public partial class IndexModel(
    WwftPortalSettings settings,
    IWwftPortalStore store,
    IIdentityVerifier verifier,
    Access access) : PageModel
{
    /// <summary>
    /// These display-only values are not bound from the request, so every path that renders the
    /// page must set them again.
    /// </summary>
    public string CurrentProvider { get; private set; } = IdentityProviders.Simulated;
    public string CallbackUrl { get; private set; } = "";
    public string ProductionHost { get; private set; } = WwftPortalSettings.ProductionHost;
    /// <summary>
    /// Only the presence of a token or secret is exposed; the values themselves stay out of the
    /// page.
    /// </summary>
    public bool TokenSaved { get; private set; }
    public bool SecretSaved { get; private set; }

    /// <summary>
    /// By default this binds on POST only, so on GET the form is filled by hand from the settings.
    /// </summary>
    [BindProperty] public InputModel Input { get; set; } = new();

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        // A non-null result from the gate is returned as is, so no settings are read for a refused
        // user.
        if (await BlockAsync(ct) is { } blocked) return blocked;

        CurrentProvider = settings.IdentityProvider;
        CallbackUrl = verifier.CallbackUrl();
        TokenSaved = !string.IsNullOrEmpty(settings.CmIdin.MerchantToken);
        SecretSaved = !string.IsNullOrEmpty(settings.Oidc.ClientSecret);

        // MerchantToken and ClientSecret are left empty on purpose, so a stored secret is never
        // written into the form.
        Input.IdentityProvider = settings.IdentityProvider;
        Input.AppBaseUrl = settings.AppBaseUrl;
        Input.AllowSimulated = settings.AllowSimulated;
        Input.CmTestMode = settings.CmIdin.TestMode;
        Input.Authority = settings.Oidc.Authority;
        Input.ClientId = settings.Oidc.ClientId;
        Input.Scopes = settings.Oidc.Scopes;
        Input.ExtraParameters = settings.Oidc.ExtraParameters;
        Input.NameClaim = settings.Oidc.NameClaim;
        Input.BirthDateClaim = settings.Oidc.BirthDateClaim;
        Input.TransactionClaim = settings.Oidc.TransactionClaim;
        return Page();
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        if (await BlockAsync(ct) is { } blocked) return blocked;

        // Input is not touched here, so the posted values come back with their errors; these four
        // lines repeat the GET ones and must stay in step with them.
        if (!ModelState.IsValid)
        {
            CurrentProvider = settings.IdentityProvider;
            CallbackUrl = verifier.CallbackUrl();
            TokenSaved = !string.IsNullOrEmpty(settings.CmIdin.MerchantToken);
            SecretSaved = !string.IsNullOrEmpty(settings.Oidc.ClientSecret);
            return Page();
        }

        // The live address is read-only: it is the registration of the site and the simulated
        // provider, not a thing to switch on for a moment.
        Input.AppBaseUrl = settings.AppBaseUrl;
        Input.AllowSimulated = settings.AllowSimulated;
        // For example, stored "simulated" and posted "oidc" gives true and calls for the site
        // right, while re-posting "oidc" with a new client ID only needs the gate.
        var apply = Input.IdentityProvider != settings.IdentityProvider;
        if (apply && !await access.CanChangeSiteAsync(User))
        {
            // The choice is part of the checklist, whatever the component table says; report it
            // rather than repaint the page with a change that did not happen. Only applying the
            // change needs this; a provider's own settings do not.
            ModelState.AddModelError(nameof(Input.IdentityProvider), Loc["Only the site administrators may change how people identify."]);
            CurrentProvider = settings.IdentityProvider;
            CallbackUrl = verifier.CallbackUrl();
            TokenSaved = !string.IsNullOrEmpty(settings.CmIdin.MerchantToken);
            SecretSaved = !string.IsNullOrEmpty(settings.Oidc.ClientSecret);
            return Page();
        }

        try
        {
            // Nothing is assigned to the settings before this call returns, so a thrown failure
            // leaves the in-memory settings unchanged.
            var updated = await store.UpdateIdentityAsync(new CustomerPortalIdentityUpdate(
                IdentityProvider: Input.IdentityProvider,
                CmMerchantToken: Input.MerchantToken,
                CmTestMode: Input.CmTestMode,
                Authority: Input.Authority,
                ClientId: Input.ClientId,
                ClientSecret: Input.ClientSecret,
                Scopes: Input.Scopes,
                ExtraParameters: Input.ExtraParameters,
                NameClaim: Input.NameClaim,
                BirthDateClaim: Input.BirthDateClaim,
                TransactionClaim: Input.TransactionClaim,
                AppBaseUrl: Input.AppBaseUrl,
                AllowSimulated: Input.AllowSimulated,
                ClearMerchantToken: Input.ClearMerchantToken,
                ClearClientSecret: Input.ClearSecret), ct);

            // The settings are taken from what the store returns rather than from Input, so the
            // page reflects whatever the store actually kept.
            settings.IdentityProvider = updated.IdentityProvider;
            settings.AppBaseUrl = updated.AppBaseUrl;
            settings.AllowSimulated = updated.AllowSimulated;
            // Whole new objects replace the old ones, so any property not set here takes its
            // initializer value.
            settings.CmIdin = new CmIdinSettings { MerchantToken = updated.CmMerchantToken, TestMode = updated.CmTestMode };
            settings.Oidc = new OidcSettings
            {
                Authority = updated.Authority,
                ClientId = updated.ClientId,
                ClientSecret = updated.ClientSecret,
                Scopes = updated.Scopes,
                ExtraParameters = updated.ExtraParameters,
                NameClaim = updated.NameClaim,
                BirthDateClaim = updated.BirthDateClaim,
                TransactionClaim = updated.TransactionClaim,
            };

            // Runs only after the settings have been replaced.
            store.Bump(WwftPortalCachePart.Idin);
            // Redirecting after the POST means a browser reload does not submit the form again;
            // the message survives the redirect through TempData.
            TempData["FlashSuccess"] = apply ? Loc["The identity provider was changed."] : Loc["The identity provider was saved."];
            return RedirectToPage();
        }
        catch (Exception ex)
        {
            // Any exception ends the same way, with its message shown as the flash text.
            TempData["FlashDanger"] = ex.Message;
            return RedirectToPage();
        }
    }

    /// <summary>
    /// Returns Forbid when no active user matches the signed-in name or the cycle-save right is
    /// missing, and null to let the handler go on.
    /// </summary>
    private async Task<IActionResult?> BlockAsync(CancellationToken ct)
    {
        var user = await store.FindUserByEmailAsync(User.Identity!.Name!, ct);
        if (user is null || !user.IsActive || !await access.CanSaveCycleAsync(User)) return Forbid();
        return null;
    }

    public sealed class InputModel
    {
        /// <summary>
        /// The DataAnnotations regex must match the whole value, so only the three exact words
        /// pass; "oidcx" or "OIDC" is rejected.
        /// </summary>
        [Display(Name = "Identification method")]
        [Required]
        [RegularExpression("simulated|cmidin|oidc")]
        public string IdentityProvider { get; set; } = IdentityProviders.Simulated;

        // IPv6 literals travel in brackets (http://[::1]:5004), so those are allowed too.
        [Required]
        [MaxLength(200)]
        [RegularExpression(@"https?://[A-Za-z0-9._~\-:%\[\]]+(/[^\s""'<>]*)?", ErrorMessage = "The live address is a full address, for instance https://portal.example.")]
        public string AppBaseUrl { get; set; } = "";

        /// <summary>
        /// OnPostAsync overwrites whatever is posted here with the stored value.
        /// </summary>
        [Display(Name = "A development PC to run a try-out portal on")]
        public bool AllowSimulated { get; set; }

        /// <summary>
        /// Sent to the store together with ClearMerchantToken; the form never carries the stored
        /// token.
        /// </summary>
        [Display(Name = "The merchant token of iDIN")]
        [MaxLength(500)]
        public string? MerchantToken { get; set; }

        [Display(Name = "Remove the token")]
        public bool ClearMerchantToken { get; set; }

        [Display(Name = "Validate only")]
        public bool CmTestMode { get; set; }

        [Display(Name = "Authority")]
        [MaxLength(250)]
        [RegularExpression(@"https://[A-Za-z0-9._~\-:%\[\]]+(/[^\s""'<>]*)?", ErrorMessage = "The authority is an https address, for instance https://idin.rabobank.nl .")]
        public string Authority { get; set; } = "";

        [Display(Name = "Client ID")]
        [MaxLength(250)]
        public string ClientId { get; set; } = "";

        [Display(Name = "Client secret")]
        [MaxLength(500)]
        public string? ClientSecret { get; set; }

        [Display(Name = "Remove the secret")]
        public bool ClearSecret { get; set; }

        /// <summary>
        /// This default only applies when nothing is bound, since GET replaces it with the stored
        /// scopes.
        /// </summary>
        [Display(Name = "Scopes")]
        [MaxLength(250)]
        public string Scopes { get; set; } = "openid profile";

        [Display(Name = "Extra parameters")]
        public string? ExtraParameters { get; set; }

        [Display(Name = "The name claim")]
        [MaxLength(80)]
        public string NameClaim { get; set; } = WwftPortalSettings.DefaultNameClaim;

        [Display(Name = "The date-of-birth claim")]
        [MaxLength(80)]
        public string BirthDateClaim { get; set; } = WwftPortalSettings.DefaultBirthDateClaim;

        [Display(Name = "The transaction number claim")]
        [MaxLength(80)]
        public string TransactionClaim { get; set; } = WwftPortalSettings.DefaultTransactionClaim;
    }
}
