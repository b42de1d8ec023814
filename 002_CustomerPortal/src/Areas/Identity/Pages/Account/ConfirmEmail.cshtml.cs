using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Localization;
using System.Text;

namespace CustomerPortal.Areas.Identity.Pages.Account
{
    /// <summary>
    ///     Page to confirm a user's e-mail address
    /// </summary>
    [AllowAnonymous]
    public class ConfirmEmailModel(UserManager<PortalUser> userManager, IStringLocalizer<SharedResource> L) : PageModel
    {
        /// <summary>
        ///     Bound to the confirmation page's hidden input and the success heading.
        /// </summary>
        public string? Email { get; set; }


        /// <summary>
        ///     Handles the page
        /// </summary>
        /// <param name="userId">User Identification</param>
        /// <param name="code">Confirmation code from the e-mail</param>
        /// <returns>IActionResult of processed data</returns>
        public async Task<IActionResult> OnGetAsync(string? userId, string? code, string? unsubscribe = null)
        {
            // Set first so every Page() return gives the view a defined flag.
            ViewData["Unsubscribe"] = false;
            // A link missing either part is treated as a stray visit and sent home, not shown an
            // error.
            if (userId is null || code is null)
            {
                return Redirect("/");
            }

            var user = await userManager.FindByIdAsync(userId);
            if (user is null)
            {
                return NotFound($"Unable to load user with ID '{userId}'.");
            }

            // The literal code "Unsubscribe" marks an unsubscribe link, not a token, so it is
            // checked before any Base64Url decoding.
            if (code == "Unsubscribe")
            {
                // Someone already unsubscribed from weekly notifications has nothing left to
                // confirm, so they are sent home.
                if (user.Unsubscribes.Any(x => x.UnsubscribeType == UnsubscribeType.WeeklyNotifications))
                {
                    return Redirect("/");
                }

                ViewData["Unsubscribe"] = true;
                return Page();
            }

            try
            {
                // This reverses the registration link's Base64Url over UTF-8 bytes. A cut or
                // altered value throws FormatException, which is caught below.
                var raw = WebEncoders.Base64UrlDecode(code);
                var result = await userManager.ConfirmEmailAsync(user, Encoding.UTF8.GetString(raw));
                if (result.Succeeded)
                {
                    Email = user.Email;
                    return Page();
                }
            }
            catch (FormatException)
            {
                // A cut-off or altered link is not a valid code.
            }

            // Reached both when confirmation fails and when the code does not decode.
            ViewData["StatusMessage"] = L["Error confirming your e-mail."].Value;
            return Page();
        }
    }
}
