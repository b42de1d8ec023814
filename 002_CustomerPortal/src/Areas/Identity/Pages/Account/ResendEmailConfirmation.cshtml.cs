/*
 * Re-sends a confirmation e-mail: if an account matches the posted address, a fresh confirmation
 * token is generated, Base64Url encoded and placed in a ConfirmEmail link under the public base
 * URL, then mailed to the address stored on the user. Whether or not an account is found, the same
 * page is returned, so the reply doesn't show if the address is registered.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Areas.Identity.Pages.Account
{
    /// <summary>
    ///     Page to resend a confirmation e-mail
    /// </summary>
    [AllowAnonymous]
    [EnableRateLimiting("AuthForms")]
    public partial class ResendEmailConfirmationModel(
        UserManager<PortalUser> userManager,
        IRazorViewToStringRenderer viewRenderer,
        IOptions<PortalOptions> portalOptions,
        IStringLocalizer<SharedResource> L,
        IStringLocalizer<ResendEmailConfirmationModel> local,
        IPortalMailSender mail) : PageModel
    {
        public string? Email { get; set; }

        /// <inheritdoc />
        public async Task<IActionResult> OnPostAsync()
        {
            // The null-forgiving operators assume Input and its Email were bound from the form.
            var user = await userManager.FindByEmailAsync(Input!.Email!);
            if (user is not null)
            {
                var userId = await userManager.GetUserIdAsync(user);
                var token = await userManager.GenerateEmailConfirmationTokenAsync(user);
                // ConfirmEmail reads the code with Base64UrlDecode and then UTF-8, so the bytes
                // encoded here must be the token's UTF-8 form.
                var encodedToken = WebEncoders.Base64UrlEncode(PasswordResetEmail.EncodeToken(token));
                var confirmEmailUrl = $"{portalOptions.Value.PublicBaseUrl.TrimEnd('/')}/Identity/Account/ConfirmEmail?userId={userId}&code={encodedToken}&unsubscribe=";
                var email = new CustomerPortal.Models.ConfirmEmailModel(ConfirmEmailUrl: confirmEmailUrl);

                var subject = local["Confirm Email - Customer Portal"].Value;
                var html = await viewRenderer.RenderViewToStringAsync(this, "Email/ConfirmEmail", email);

                // The mail goes to the address stored on the user; the interpolation turns a null
                // Email into an empty string.
                await mail.SendAsync(new EmailMessage(
                    Email: $"{user.Email}",
                    Subject: subject,
                    HtmlBody: html,
                    TextBody: TextBodyFor.FromHtml(html)),
                HttpContext.RequestAborted);
            }

            // Found or not, the same page comes back, matching the no-account path.
            return Page();
        }
    }
}
