/*
 * Handles the forgot-password form by looking up the account for the posted e-mail and, only when
 * that address is confirmed, generating a reset token, building a link under the configured public
 * base URL, rendering it into an e-mail view and sending it. Every path ends in the same redirect
 * to the confirmation page, so the reply looks the same whether or not an account exists. Sending
 * is tied to the request's abort token.
 */
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Areas.Identity.Pages.Account;

/// <summary>
///     Page to offer the user to reset his password if the user should forgot his password
/// </summary>
[AllowAnonymous]
[EnableRateLimiting("AuthForms")]
public partial class ForgotPasswordModel(
    UserManager<PortalUser> userManager,
    IRazorViewToStringRenderer viewRenderer,
    IOptions<PortalOptions> portalOptions,
    IStringLocalizer<SharedResource> L,
    IStringLocalizer<ForgotPasswordModel> local,
    IConfiguration configuration,
    IPortalMailSender mail) : PageModel
    {
        /// <inheritdoc />
        public async Task<IActionResult> OnPostAsync()
        {
            var user = await userManager.FindByEmailAsync(Input.Email);
            // An unconfirmed address is treated like an unknown one, so no reset mail goes out
            // before confirmation.
            if (user == null || !await userManager.IsEmailConfirmedAsync(user))
            {
                // Don't reveal that the user does not exist or is not confirmed
                return RedirectToPage("./ForgotPasswordConfirmation");
            }

            var token = await userManager.GeneratePasswordResetTokenAsync(user);
            // The token is URL-encoded because it may hold characters that would break the query
            // string, and TrimEnd keeps a base ending in '/' from producing a double slash.
            var resetPasswordUrl = $"{portalOptions.Value.PublicBaseUrl.TrimEnd('/')}/Identity/Account/ResetPassword?code={WebUtility.UrlEncode(token)}";
            var email = new PasswordResetEmailModel(ResetPasswordUrl: resetPasswordUrl);

            var subject = local["Reset Password - Customer Portal"].Value;
            var html = await viewRenderer.RenderViewToStringAsync(this, "Email/PasswordReset", email);

            // The text body is derived from the same rendered HTML, so both parts of the mail
            // carry the same link.
            await mail.SendAsync(new EmailMessage(
                Email: Input.Email,
                Subject: subject,
                HtmlBody: html,
                TextBody: TextBodyFor.FromHtml(html)),
            HttpContext.RequestAborted);

            return RedirectToPage("./ForgotPasswordConfirmation");
        }
    }
