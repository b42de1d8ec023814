/*
 * Lets an invitee redeem the invitation token carried in the URL by choosing a password. On GET it
 * signs out any current user and looks up the open invitation; when none is open, it checks
 * whether the token was already used, so the page can tell the two cases apart. On POST it repeats
 * the lookup and validates the form, then redeems the token with the password. It then allows
 * authenticator enrolment and signs the new user in before redirecting to authenticator setup.
 */
using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.RateLimiting;

namespace CustomerPortal.Pages;

/// <summary>
/// First page an invitee sees: read the open invitation and choose a password.
/// </summary>
[AllowAnonymous, EnableRateLimiting("auth")]
public class InviteModel(
    InvitationService invitations, SignInManager<AppUser> signIn,
    AuthenticatorEnrolment enrolment) : PageModel
{
    [FromRoute]
    public string Token { get; set; } = "";

    public Invitation? Invitation { get; private set; }
    public bool AlreadyUsed { get; private set; }

    [BindProperty]
    public InputModel Input { get; set; } = new();

    public class InputModel
    {
        [Required, DataType(DataType.Password), StringLength(200, MinimumLength = 12),
         Display(Name = "Password")]
        public string Password { get; set; } = "";

        [Required, DataType(DataType.Password), Compare(nameof(Password),
         ErrorMessage = "The passwords do not match."), Display(Name = "Confirm password")]
        public string ConfirmPassword { get; set; } = "";
    }

    public async Task<IActionResult> OnGetAsync()
    {
        if (User.Identity?.IsAuthenticated == true)
        {
            await signIn.SignOutAsync();
            // Signing out does not change the principal already set for this request, so an empty
            // one makes the rendered page treat the visitor as anonymous.
            HttpContext.User = new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity());
        }

        // The link is the only way in, so it must not leave the browser in a referrer
        Response.Headers["Referrer-Policy"] = "no-referrer";

        Invitation = await invitations.FindOpenAsync(Token);
        AlreadyUsed = Invitation is null && await invitations.WasUsedAsync(Token);
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        Response.Headers["Referrer-Policy"] = "no-referrer";

        Invitation = await invitations.FindOpenAsync(Token);
        // This check comes before form validation, so a token that is no longer open never reaches
        // RedeemAsync, whatever the form holds.
        if (Invitation is null)
            return Page();

        if (!ModelState.IsValid)
            return Page();

        var result = await invitations.RedeemAsync(Token, Input.Password);
        if (!result.Succeeded)
        {
            foreach (var error in result.Errors)
                ModelState.AddModelError(string.Empty, error);
            // Looked up again so the page shows the invitation as it stands after the failed
            // attempt.
            Invitation = await invitations.FindOpenAsync(Token);
            return Page();
        }

        await enrolment.AllowAsync(result.User!, AuthenticatorEnrolment.AfterAccountCreated);
        await signIn.SignInAsync(result.User!, false);
        return RedirectToPage("/Account/EnableAuthenticator");
    }
}
