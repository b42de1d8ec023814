/*
 * Lets an anonymous visitor create the portal's first account, and only while the user store is
 * empty and the posted code passes SetupToken.Verify. A successful post creates an active admin
 * with a confirmed email, marked as primary owner, and gives it the Owner and Admin roles. It then
 * allows authenticator enrolment, writes an audit entry and deletes the setup token. Last, it
 * signs the owner in for this browser session only and sends them to enable the authenticator.
 */
using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages;

/// <summary>
/// Creates the first owner, once: only while no account exists, and only with the setup code from
/// the data folder. The owner then goes on to enrol the authenticator app.
/// </summary>
[AllowAnonymous]
[EnableRateLimiting("auth")]
public class SetupModel(
    UserManager<AppUser> users,
    SignInManager<AppUser> signIn,
    SetupToken setupToken,
    AuthenticatorEnrolment enrolment,
    AuditLog audit,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty, Required, Display(Name = "Setup code")]
    public string Code { get; set; } = "";

    [BindProperty, Required, StringLength(200), Display(Name = "Name")]
    public string DisplayName { get; set; } = "";

    [BindProperty, Required, EmailAddress, StringLength(320), Display(Name = "Email")]
    public string Email { get; set; } = "";

    [BindProperty, Required, DataType(DataType.Password), StringLength(200), Display(Name = "Password")]
    public string Password { get; set; } = "";

    /// <summary>
    /// Shows the minimum password length set in Program (12), so the form can state the same rule
    /// CreateAsync enforces.
    /// </summary>
    public int MinLength => users.Options.Password.RequiredLength;

    public async Task<IActionResult> OnGetAsync()
        => await users.Users.AnyAsync() ? RedirectToPage("/Index") : Page();

    public async Task<IActionResult> OnPostAsync()
    {
        // Checked again on post because the form may have been opened before another account
        // existed; without this a second primary owner could be created.
        if (await users.Users.AnyAsync()) return RedirectToPage("/Index");
        // The code error goes into ModelState before the validity check, so a wrong code and any
        // field errors come back together on one page.
        if (!setupToken.Verify(Code))
        {
            ModelState.AddModelError(nameof(Code), L["That setup code is not right. It is in the file setup-token.txt in the portal's data folder."]);
        }
        if (!ModelState.IsValid) return Page();

        var owner = new AppUser
        {
            UserName = Email.Trim(),
            Email = Email.Trim(),
            EmailConfirmed = true,
            DisplayName = DisplayName.Trim(),
            UserType = UserType.Admin,
            IsActive = true,
            IsPrimaryOwner = true,
            CreatedAt = clock.GetUtcNow(),
        };
        // CreateAsync applies Identity's password and user rules, such as the 12-character minimum
        // and the unique email. Each failed rule is added as its own message under Password.
        var created = await users.CreateAsync(owner, Password);
        if (!created.Succeeded)
        {
            foreach (var error in created.Errors) ModelState.AddModelError(nameof(Password), error.Description);
            return Page();
        }
        // Roles, enrolment, audit and token deletion run only after CreateAsync has succeeded, so
        // they work on the stored account and its Id.
        await users.AddToRolesAsync(owner, [Roles.Owner, Roles.Admin]);
        await enrolment.AllowAsync(owner, AuthenticatorEnrolment.AfterAccountCreated);
        await audit.WriteAsync(AuditEvents.SetupCompleted, targetType: nameof(AppUser), targetId: owner.Id.ToString(),
            actorUserId: owner.Id, actorName: owner.Email);
        setupToken.Delete();

        // isPersistent false: the sign-in cookie lasts for the browser session only.
        await signIn.SignInAsync(owner, isPersistent: false);
        return RedirectToPage("/Account/EnableAuthenticator");
    }
}
