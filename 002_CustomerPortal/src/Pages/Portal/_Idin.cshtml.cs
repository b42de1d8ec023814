using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Localization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Portal;

/// <summary>
/// iDIN-identificatie vanuit het portaal, voor de cliënt zelf of voor een persoon
/// uit zijn/haar kring (<see cref="IdinIdentification"/>). Bij CM kiest de cliënt
/// eerst een bank; na afloop gaat het terug naar de pagina waar de stap begon.
/// </summary>
public class IdinModel : PageModel
{
    private readonly IdinIdentification Idin;
    private readonly IdentityVerificationService Identity;
    private readonly WwftSettingsStore Settings;
    private readonly CmIdinProvider Cm;
    private readonly CurrentCustomer Current;
    private readonly IStringLocalizer<SharedResource> L;

    public IdinModel(IdinIdentification idin, IdentityVerificationService identity,
        WwftSettingsStore settings, CmIdinProvider cm, CurrentCustomer current,
        IStringLocalizer<SharedResource> L)
    {
        Idin = idin; Identity = identity; Settings = settings; Cm = cm; Current = current;
        this.L = L;
    }

    public IReadOnlyList<IdinCountry> Banks { get; private set; } = [];
    public Guid? PersonId { get; private set; }
    public string Back { get; private set; } = "/Portal/Wwft";
    /// <summary>Test-modus van CM (demo-banken).</summary>
    public bool TestMode { get; private set; }
    public string? BankError { get; private set; }

    public IActionResult OnGet()
    {
        // Een GET laadt niets: de bankkeuze loopt via een POST (de bank-URL is
        // eenmalig). Terug naar de eigen identiteitspagina.
        return LocalRedirect("/Portal/MyId");
    }

    public async Task<IActionResult> OnGetStartAsync(Guid? personId, string? back)
    {
        var ct = HttpContext.RequestAborted;
        // Every return path below redirects to this value, so it is normalised once through
        // SafeBack before anything can fail.
        var to = IdinIdentification.SafeBack(back);
        var customer = await TargetAsync(personId, ct);
        // A null customer means the person is outside the client's circle (or no current client);
        // answer Forbid before any provider call so no bank link is created for them.
        if (customer is null) return Forbid();
        try
        {
            var settings = await Settings.GetAsync(ct);
            // CM needs the bank chosen before a link exists, so this GET renders the bank list and
            // the link is made later by the POST.
            if (Settings.ActiveProvider(settings) == "cmcom")
            {
                // CM: haal eerst de bankenlijst en laat de cliënt zijn bank kiezen.
                await LoadBanksAsync(settings, personId, to, ct);
                return Page();
            }
            // The portal login always carries a NameIdentifier; the non-null assertion makes a
            // missing claim throw here rather than start a check.
            var identityId = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
            var bankUrl = await Identity.BeginAsync(HttpContext, customer.Id, identityId,
                IdentityVerificationService.ReturnUrl(Request), ct, personId, to, null);
            return Redirect(bankUrl);
        }
        catch (Exception ex) when (ex is IdentityVerificationException or HttpRequestException
            or TaskCanceledException or System.Text.Json.JsonException)
        {
            TempData["Error"] = L["The identity check could not be started. Try again later or contact your advisor."].Value;
            return LocalRedirect(to);
        }
    }

    /// <summary>De bank is gekozen: haal een banklink op en stuur de pagina naar
    /// die bank. De banklink is eenmalig, daarom een POST met no-store. De bank
    /// stuurt terug naar de gewone terugkeer-pagina.</summary>
    public async Task<IActionResult> OnPostBankAsync(Guid? personId, string? back, string? issuer)
    {
        var ct = HttpContext.RequestAborted;
        var to = IdinIdentification.SafeBack(back);
        var customer = await TargetAsync(personId, ct);
        if (customer is null) return Forbid();
        try
        {
            var settings = await Settings.GetAsync(ct);
            // A provider switch between page load and submit sends the client back instead of
            // starting a CM check under another provider.
            if (Settings.ActiveProvider(settings) != "cmcom")
                return LocalRedirect(to);

            // An invalid or empty issuer re-renders the list with the same person and return page,
            // so the choice can simply be repeated.
            if (!CmIdinProvider.IsValidIssuer(issuer))
            {
                // Geen geldige bank gekozen: opnieuw kiezen.
                await LoadBanksAsync(settings, personId, to, ct);
                BankError = L["Choose your bank."];
                return Page();
            }

            var identityId = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
            var bankUrl = await Identity.BeginAsync(HttpContext, customer.Id, identityId,
                IdentityVerificationService.ReturnUrl(Request), ct, personId, to, issuer);
            // The bank link works once; no-store keeps a cached copy from being replayed via back
            // or refresh.
            Response.Headers.CacheControl = "no-store";
            return Partial("_IdinToBank", bankUrl);
        }
        catch (Exception ex) when (ex is IdentityVerificationException or HttpRequestException
            or TaskCanceledException or System.Text.Json.JsonException)
        {
            TempData["Error"] = L["The identity check could not be started. Try again later or contact your advisor."].Value;
            return LocalRedirect(to);
        }
    }

    /// <summary>
    /// Also fills PersonId, Back and TestMode so the rendered form posts the same target and return
    /// page back to OnPostBankAsync.
    /// </summary>
    private async Task LoadBanksAsync(WwftSettings s, Guid? personId, string to, CancellationToken ct)
    {
        // The false argument is passed as-is to the directory lookup; its meaning is not shown
        // here.
        Banks = await Cm.DirectoryAsync(s.CmIdin, false, ct);
        PersonId = personId;
        Back = to;
        TestMode = s.CmIdin.TestMode;
    }

    /// <summary>De cliënt zelf (standaard) of een persoon uit zijn/haar
    /// kring (<see cref="IdinIdentification.TargetAsync"/>).</summary>
    private async Task<Customer?> TargetAsync(Guid? personId, CancellationToken ct)
        => personId is { } id ? await Idin.TargetAsync(User, id, ct) : await Current.GetAsync(ct);
}
