using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Areas.Identity.Pages.Account;

/// <summary>
///     Page for a user to reset his password
/// </summary>
[AllowAnonymous]
public partial class ResetPasswordModel(UserManager<PortalUser> userManager, IStringLocalizer<SharedResource> L, IStringLocalizer<ResetPasswordModel> local) : PageModel
{
    /// <summary>
    ///     Gets or sets the InputModel with all stored data from the razor page
    /// </summary>
    [BindProperty]
    public InputModel Input { get; set; } = new();

    /// <inheritdoc />
    public async Task<IActionResult> OnPostAsync()
    {
        if (!ModelState.IsValid)
        {
            return Page();
        }

        var user = await userManager.FindByEmailAsync(Input.Email);
        if (user == null)
        {
            // Don't reveal that the user does not exist
            return RedirectToPage("./ResetPasswordConfirmation");
        }

        // Input.Code is passed as bound. The reset link only URL-encodes the token, so no
        // Base64Url decoding belongs here.
        var result = await userManager.ResetPasswordAsync(user, Input.Code, Input.Password);
        if (result.Succeeded)
        {
            return RedirectToPage("./ResetPasswordConfirmation");
        }

        foreach (var error in result.Errors)
        {
            // This matches Identity's default wording for a bad token and swaps in a message
            // explaining that the reset link cannot be bookmarked.
            if (error.Description == "Invalid token.")
            {
                ModelState.AddModelError(string.Empty, local["Invalid code. If you clicked here from the e-mail, restart and follow the whole link: the password reset can't be bookmarked."]);
                continue;
            }

            // Other descriptions are looked up as shared localizer keys and shown as written when
            // no translation exists.
            ModelState.AddModelError(string.Empty, L[error.Description]);
        }

        return Page();
    }
}
