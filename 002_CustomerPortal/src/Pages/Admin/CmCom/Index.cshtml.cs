using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.SecureMessages;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.CmCom;

/// <summary>
/// CM.com text message settings (Owner only): the product token, the sender and the trial flag.
/// The saved token is never shown, only its last four characters.
/// </summary>
[Authorize(Policy = "Owner")]
public class IndexModel(AppDbContext db, CmSettingsStore store, ISmsSender sms, AuditLog audit, IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty] public SettingsInput Input { get; set; } = new();
    public CmSettings Current { get; private set; } = new();

    [TempData] public string? Message { get; set; }
    [TempData] public string? Error { get; set; }

    public async Task OnGetAsync()
    {
        Current = await store.GetAsync(HttpContext.RequestAborted);
        // The token field starts empty, so the saved token never goes back into the page.
        Input = new SettingsInput { Sender = Current.Sender, Trial = Current.Trial };
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // A blank token keeps the saved one; a blank sender removes it.
        if (!string.IsNullOrWhiteSpace(Input.ProductToken) && !CmSettingsStore.IsValidToken(Input.ProductToken))
            ModelState.AddModelError("Input.ProductToken", L["The product token is a code like 1a2b3c4d-1234-5678-9abc-1a2b3c4d5e6f."]);
        if (!string.IsNullOrWhiteSpace(Input.Sender) && !CmSettingsStore.IsValidSender(Input.Sender))
            ModelState.AddModelError("Input.Sender", L["The sender is a name of at most {0} letters, digits and spaces, or a phone number.", CmSettingsStore.MaxSenderLength]);
        if (!ModelState.IsValid)
        {
            Current = await store.GetAsync(HttpContext.RequestAborted);
            return Page();
        }

        var changed = await store.SaveAsync(Input.ProductToken, Input.ClearToken, Input.Sender,
            Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!), HttpContext.RequestAborted, Input.Trial);
        // The store only stages the rows; they are saved here with the audit entry, which names
        // what changed and never the token.
        if (changed.Count > 0)
        {
            audit.Add(SecureMessageEvents.CmSettingsChanged, detail: new { changed });
            await db.SaveChangesAsync();
        }
        Message = L["Saved."];
        return RedirectToPage();
    }

    /// <summary>Sends a text message with the saved settings to the number the owner typed.</summary>
    public async Task<IActionResult> OnPostTestAsync(string? mobile)
    {
        if (PhoneNumbers.NormalizeMobile(mobile) is not { } number)
        {
            Error = L["\"{0}\" is not a Dutch mobile number.", mobile ?? ""];
            return RedirectToPage();
        }
        var result = await sms.SendAsync(number, L["Test message from the customer portal."], "test", HttpContext.RequestAborted);
        audit.Add(SecureMessageEvents.CmTestSent, detail: new { To = PhoneNumbers.Masked(number), result.Problem });
        await db.SaveChangesAsync();
        if (result.Sent)
            Message = L["CM.com accepted the test message to {0}.", PhoneNumbers.Masked(number)];
        else
            Error = L[CmSms.Message(result.Problem)] + (result.Details is null ? "" : $" ({result.Details})");
        return RedirectToPage();
    }

    public class SettingsInput
    {
        [Display(Name = "Product token")]
        [StringLength(100)]
        public string? ProductToken { get; set; }

        [Display(Name = "Remove the saved product token")]
        public bool ClearToken { get; set; }

        [Display(Name = "Sender")]
        [StringLength(CmSettingsStore.MaxSenderInputLength)]
        public string? Sender { get; set; }

        [Display(Name = "Trial account")]
        public bool Trial { get; set; }
    }
}
