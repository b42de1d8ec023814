/*
 * Registers a new account after model validation: it creates the user with the posted password,
 * adds it to the "Guest" role, generates an e-mail confirmation token and mails a link to the
 * ConfirmEmail page. The token is UTF-8 encoded by EncodeToken and then Base64Url encoded, and
 * ConfirmEmail reverses both steps before confirming. If creation fails, each Identity error is
 * localized into the model state and the form is shown again.
 */
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Localization;
using System.Net;

namespace CustomerPortal.Areas.Identity.Pages.Account
{
    /// <summary>
    ///     Page to register new user
    /// </summary>
    [AllowAnonymous]
    [EnableRateLimiting("AuthForms")]
    public partial class RegisterModel(
        UserManager<PortalUser> userManager,
        IRazorViewToStringRenderer viewRenderer,
        IOptions<PortalOptions> portalOptions,
        IStringLocalizer<SharedResource> L,
        IStringLocalizer<RegisterModel> local,
        ILogger<RegisterModel> logger,
        IConfiguration configuration,
        IPortalMailSender mail) : PageModel
    {
        /// <summary>
        /// Turns the token into UTF-8 bytes for Base64Url encoding, throwing ArgumentException for
        /// a null, empty or whitespace-only token instead of producing an empty code.
        /// </summary>
        private static byte[] EncodeToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new ArgumentException("Token must not be null or empty.", nameof(token));
            }

            return Encoding.UTF8.GetBytes(token);
        }

        /// <inheritdoc />
        public async Task<IActionResult> OnPostAsync()
        {
            // Invalid input is shown again with its validation messages before any account is
            // created.
            if (!ModelState.IsValid)
            {
                return Page();
            }

            var user = new PortalUser(Input.Email);
            var result = await userManager.CreateAsync(user, Input.Password);
            if (result.Succeeded)
            {
                // The role is added only after creation succeeded, so a failed create leaves no
                // role assignment.
                await userManager.AddToRoleAsync(user, "Guest");
                logger.LogInformation("User created a new account with password");

                var userId = await userManager.GetUserIdAsync(user);
                var token = await userManager.GenerateEmailConfirmationTokenAsync(user);
                // Base64Url uses '-' and '_' with no padding, so the code can go into the query
                // string without further escaping.
                var encodedToken = WebEncoders.Base64UrlEncode(EncodeToken(token));
                var confirmEmailUrl = $"{portalOptions.Value.PublicBaseUrl.TrimEnd('/')}/Identity/Account/ConfirmEmail?userId={WebUtility.UrlEncode(userId)}&code={encodedToken}&unsubscribe=";
                var email = new CustomerPortal.Models.ConfirmEmailModel(ConfirmEmailUrl: confirmEmailUrl);

                var subject = local["Confirm Email - Customer Portal"].Value;
                var html = await viewRenderer.RenderViewToStringAsync(this, "Email/ConfirmEmail", email);

                await mail.SendAsync(new EmailMessage(
                    Email: Input.Email,
                    Subject: subject,
                    HtmlBody: html,
                    TextBody: TextBodyFor.FromHtml(html)),
                HttpContext.RequestAborted);

                return Page();
            }

            foreach (var error in result.Errors)
            {
                // Identity error descriptions serve as localizer keys; a key with no translation
                // comes back as the description itself.
                ModelState.AddModelError(string.Empty, L[error.Description]);
            }

            return Page();
        }
    }
}
