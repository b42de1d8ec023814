/*
 * Razor page where owners view and change how the identity check runs: iDIN through CM.com, an
 * OIDC provider, or the simulated checker. GET reads the stored settings through the settings
 * store and copies them into the form. The client secret and merchant token are not copied back;
 * only their saved state is shown. POST validates the form and merges it into freshly read
 * settings. It saves them with the signed-in user's id and audits any changes. The Test post calls
 * the saved provider. Both posts redirect and carry their result in TempData.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Idin;

// How identity is checked: iDIN through CM.com or an OIDC provider, with the
// simulated checker allowed only where the settings permit it.
[Microsoft.AspNetCore.Authorization.Authorize(Policy = "Owner")]
public class IndexModel(
    AppDbContext db,
    WwftSettingsStore store,
    OidcIdentityProvider oidc,
    CmIdinProvider cm,
    AuditLog audit,
    IStringLocalizer<SharedResource> L)
    : PageModel
{
    [BindProperty] public IdinInput Input { get; set; } = new();
    public WwftSettings Current { get; private set; } = new();
    public bool SecretSaved { get; private set; }
    public bool TokenSaved { get; private set; }
    public bool SimulatedAllowedHere { get; private set; }
    /// <summary>The exact web address to tell CM.com — shown to the owner on this page.</summary>
    public string CallbackUrl { get; private set; } = "";
    /// <summary>What the check will use once saved, for the box at the top.</summary>
    public string? Active { get; private set; }
    [TempData] public string? Message { get; set; }
    [TempData] public string? Error { get; set; }

    /// <summary>
    /// Fills the display-only properties but never Input. On a failed POST the page can therefore
    /// re-render with the owner's typed values kept.
    /// </summary>
    private async Task LoadAsync()
    {
        Current = await store.GetAsync(HttpContext.RequestAborted);
        SecretSaved = !string.IsNullOrEmpty(Current.Oidc.ClientSecret);
        TokenSaved = !string.IsNullOrEmpty(Current.CmIdin.MerchantToken);
        SimulatedAllowedHere = store.SimulatedAllowed(Current);
        // Derived from the current request, so the address shown matches the host and scheme the
        // owner used to open this page.
        CallbackUrl = IdentityVerificationService.ReturnUrl(Request);
        Active = store.ActiveProvider(Current);
    }

    public async Task OnGetAsync()
    {
        await LoadAsync();
        var c = Current;
        Input = new IdinInput
        {
            IdentityProvider = c.IdentityProvider,
            AllowSimulated = c.AllowSimulated,
            CmTestMode = c.CmIdin.TestMode,
            Authority = c.Oidc.Authority,
            ClientId = c.Oidc.ClientId,
            Scopes = c.Oidc.Scopes,
            ExtraParameters = c.Oidc.ExtraParameters,
            NameClaim = c.Oidc.NameClaim,
            BirthDateClaim = c.Oidc.BirthDateClaim,
            TransactionClaim = c.Oidc.TransactionClaim,
        };
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // The provider must be one of the known values. The merchant token is checked only when
        // something was typed; a blank token leaves the decision about the saved one to SaveAsync.
        if (!IdentityProviders.All.Contains(Input.IdentityProvider))
            ModelState.AddModelError("Input.IdentityProvider", L["Choose an identity check."]);
        if (!string.IsNullOrWhiteSpace(Input.MerchantToken) && !CmIdinProvider.IsValidToken(Input.MerchantToken))
            ModelState.AddModelError("Input.MerchantToken",
                L["The merchant token is a code like 1a2b3c4d-1234-5678-9abc-1a2b3c4d5e6f."]);
        // Returning Page() instead of redirecting keeps the model errors and the entered values on
        // screen.
        if (!ModelState.IsValid)
        {
            await LoadAsync();
            return Page();
        }

        // The settings are read again because Current is not loaded on a successful POST. Values
        // not on this form, such as the stored client secret, come from this copy.
        var settings = await store.GetAsync(HttpContext.RequestAborted);
        var input = Input;
        settings.IdentityProvider = input.IdentityProvider;
        settings.AllowSimulated = input.AllowSimulated;
        settings.CmIdin.TestMode = input.CmTestMode;
        // The OIDC block is rebuilt as a whole. The stored ClientSecret is carried over so
        // SaveAsync can decide, from the typed secret and the clear flag, whether to replace or
        // remove it. Authority is trimmed and loses trailing slashes. Blank scopes and claim names
        // fall back to "openid profile", "name", "birthdate" and "sub".
        settings.Oidc = new OidcSettings
        {
            Authority = input.Authority?.Trim().TrimEnd('/'),
            ClientId = input.ClientId,
            ClientSecret = settings.Oidc.ClientSecret,
            Scopes = string.IsNullOrWhiteSpace(input.Scopes) ? "openid profile" : input.Scopes,
            ExtraParameters = input.ExtraParameters,
            NameClaim = string.IsNullOrWhiteSpace(input.NameClaim) ? "name" : input.NameClaim,
            BirthDateClaim = string.IsNullOrWhiteSpace(input.BirthDateClaim) ? "birthdate" : input.BirthDateClaim,
            TransactionClaim = string.IsNullOrWhiteSpace(input.TransactionClaim) ? "sub" : input.TransactionClaim,
        };
        // Assumes the signed-in owner has a NameIdentifier claim holding a GUID; Guid.Parse throws
        // otherwise. The returned list names the settings that changed.
        var changed = await store.SaveAsync(settings, input.ClientSecret, input.ClearSecret,
            Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!), HttpContext.RequestAborted,
            input.MerchantToken, input.ClearMerchantToken);
        // The audit entry is added and the context saved only when at least one setting changed,
        // so saving an unchanged form leaves no audit record.
        if (changed.Count > 0)
        {
            audit.Add("wwft.settings_changed", null, null, null, new { Changed = changed, Section = "iDIN" });
            await db.SaveChangesAsync();
        }
        // The message is stored in TempData and the page redirects. A browser refresh then repeats
        // the GET, not the save.
        Message = L["Saved."];
        return RedirectToPage();
    }

    /// <summary>The "Test provider" button: CM.com answers with its bank list; an OIDC
    /// provider with its discovery document.</summary>
    public async Task<IActionResult> OnPostTestAsync()
    {
        // The test uses the saved settings, not the form, which is why each branch asks the owner
        // to save first.
        var s = await store.GetAsync(HttpContext.RequestAborted);

        // Only "cmcom" takes the CM.com path. Any other stored provider value falls through to the
        // OIDC discovery check.
        if (s.IdentityProvider == "cmcom")
        {
            if (!s.CmIdin.IsComplete) { Error = L["Paste the merchant token and save first."]; return RedirectToPage(); }
            try
            {
                var banks = await cm.TestAsync(s.CmIdin, HttpContext.RequestAborted);
                Message = s.CmIdin.TestMode
                    ? L["CM.com answered (test environment): {0} banks to choose from.", banks]
                    : L["CM.com answered: {0} banks to choose from.", banks];
            }
            catch (CmIdinException ex)
            {
                // The exception message is localized. The optional detail is appended raw in
                // parentheses.
                Error = L["CM.com could not be reached or refused the request: {0}",
                    L[ex.Message] + (ex.Detail == null ? "" : " (" + ex.Detail + ")")];
            }
            return RedirectToPage();
        }

        if (string.IsNullOrWhiteSpace(s.Oidc.Authority))
        {
            Error = L["Fill in the authority (issuer address) and save first."]; return RedirectToPage();
        }
        try
        {
            var doc = await oidc.DiscoverAsync(s.Oidc, HttpContext.RequestAborted);
            Message = L["The provider answered. Sign-in page: {0}", doc.AuthorizationEndpoint];
        }
        catch (Exception ex) when (ex is IdentityVerificationException or HttpRequestException
            or TaskCanceledException or System.Text.Json.JsonException)
        {
            Error = L["The provider could not be reached: {0}",
                ex is IdentityVerificationException ? L[ex.Message] : ex.Message];
        }
        return RedirectToPage();
    }

    /// <summary>
    /// Form model for the POST. The validation attributes are checked during model binding before
    /// OnPostAsync inspects ModelState.
    /// </summary>
    public class IdinInput
    {
        [Display(Name = "Identity check (iDIN)")]
        public string IdentityProvider { get; set; } = "none";

        [Display(Name = "Test environment (dummy data)")]
        public bool CmTestMode { get; set; } = true;

        [Display(Name = "Merchant token")]
        [StringLength(100)]
        public string? MerchantToken { get; set; }

        [Display(Name = "Remove the saved merchant token")]
        public bool ClearMerchantToken { get; set; }

        [Display(Name = "Allow the simulated provider (test only) on this server")]
        public bool AllowSimulated { get; set; }

        [Display(Name = "Authority (issuer address)"), StringLength(500),
         RegularExpression("^https://.+", ErrorMessage = "Enter an address that starts with https://.")]
        public string? Authority { get; set; }

        [Display(Name = "Client ID"), StringLength(200)]
        public string? ClientId { get; set; }

        [Display(Name = "Client secret"), StringLength(500)]
        public string? ClientSecret { get; set; }

        [Display(Name = "Remove the saved client secret")]
        public bool ClearSecret { get; set; }

        [Display(Name = "Scopes"), StringLength(500)]
        public string? Scopes { get; set; }

        [Display(Name = "Extra parameters"), StringLength(500)]
        public string? ExtraParameters { get; set; }

        [Display(Name = "Name claim"), StringLength(100)]
        public string? NameClaim { get; set; }

        [Display(Name = "Date of birth claim"), StringLength(100)]
        public string? BirthDateClaim { get; set; }

        [Display(Name = "Transaction claim"), StringLength(100)]
        public string? TransactionClaim { get; set; }
    }
}
