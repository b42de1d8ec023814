using CustomerPortal.Services;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json;

namespace CustomerPortal.Pages.Portal.Wwft;

/// <summary>
/// The iDIN round-trip: the bank redirects the signer back here with the verified identity.
/// The check is completed and the signer is sent back to where the identification started.
/// </summary>
public class CallbackModel(CurrentCustomer current, IdentityVerificationService identity,
    IStringLocalizer<SharedResource> L) : PageModel
{
    [TempData]
    public string? Message { get; set; }
    [TempData]
    public string? Error { get; set; }

    public async Task<IActionResult> OnGetAsync(string? code, string? state, string? error,
        string? trxid = null, string? ec = null)
    {
        // The return may carry iDIN's own parameter names instead
        if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(state))
        {
            // Only used when both standard parameters are empty; a half-filled standard return
            // keeps its own values.
            code = trxid;
            state = ec;
        }

        var customer = await current.GetAsync() ?? await current.OwnFileCompanyAsync();
        if (customer == null)
            return Forbid();
        // This sits outside the try, so a missing or non-GUID name identifier throws instead of
        // setting Error.
        var person = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
        // The return target is read before completion, and falls back to the portal page when
        // nothing was kept.
        var back = identity.Kept(HttpContext, customer.Id, person)?.Back
            ?? "/Portal/Wwft";

        try
        {
            var result = await identity.CompleteAsync(HttpContext, customer.Id, person,
                IdentityVerificationService.ReturnUrl(Request), state, code, error);
            // A name mismatch gets the mismatch notice, wherever the signer came from.
            Message = result.Simulated
                ? L["SIMULATED - not valid for WWFT"] + ": " + L["the test check was recorded."]
                : result.NameMatched
                    ? L["Thank you, your identity is verified."]
                    : L["Your bank confirmed a name that does not match your details here. " +
                        "Your advisor looks at it; you can also upload your passport or ID card."];
        }
        catch (IdentityVerificationException e)
        {
            // The exception message is used as the localization key.
            Error = L[e.Message];
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            Error = L["The identity check could not be completed. Try again later or contact your advisor."];
        }
        // This runs after success and after handled failures alike. TempData carries Message or
        // Error across the redirect.
        return LocalRedirect(IdinIdentification.SafeBack(back));
    }
}
