using System.ComponentModel.DataAnnotations;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Portal.Wwft;

/// <summary>
/// The test page <see cref="SimulatedIdentityProvider"/> sends the customer to: whatever is typed here goes back to the
/// return page as the provider's answer. Only while the simulated provider is the one in use.
/// </summary>
public class SimulateModel(WwftSettingsStore settings, SimulatedIdentityProvider simulated) : PageModel
{
    [BindProperty(SupportsGet = true)] public string? State { get; set; }
    [BindProperty, Required, StringLength(250)] public string Name { get; set; } = "";
    [BindProperty] public DateOnly? DateOfBirth { get; set; }
    [BindProperty, StringLength(300)] public string? Address { get; set; }

    private async Task<bool> ActiveAsync() =>
        settings.ActiveProvider(await settings.GetAsync(HttpContext.RequestAborted)) == IdentityProviders.Simulated;

    public async Task<IActionResult> OnGetAsync() => await ActiveAsync() ? Page() : NotFound();

    public async Task<IActionResult> OnPostAsync(bool cancel)
    {
        if (!await ActiveAsync()) return NotFound();
        if (cancel)
            return LocalRedirect($"/Portal/Wwft/Callback?state={Uri.EscapeDataString(State ?? "")}&error=access_denied");
        if (!ModelState.IsValid) return Page();
        var code = simulated.Code(Name.Trim(), DateOfBirth, Address);
        return LocalRedirect($"/Portal/Wwft/Callback?state={Uri.EscapeDataString(State ?? "")}&code={Uri.EscapeDataString(code)}");
    }
}
