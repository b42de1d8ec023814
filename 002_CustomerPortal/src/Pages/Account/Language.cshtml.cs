namespace CustomerPortal.Pages.Account;

using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

/// Sets the language a visitor sees the portal and their own emails in. A staff member's choice is
/// kept as on their account: it decides which language they are e-mailed in about their work.
[AllowAnonymous]
public class LanguageModel(UserManager<AppUser> users, AppDbContext db, TimeProvider clock) : PageModel
{
    /// <summary>
    /// Only POST sets a language; a GET is simply sent to the start page.
    /// </summary>
    public IActionResult OnGet() => RedirectToPage("/Index");

    public async Task<IActionResult> OnPostAsync(string language, string? returnUrl)
    {
        string? chosen = Languages.Normalize(language);
        // Anything that Normalize does not accept as a language is refused before a cookie is
        // written.
        if (chosen == null) return BadRequest();

        // Set for everyone, signed in or not, and kept for a year.
        Response.Cookies.Append("portal.lang",
            CookieRequestCultureProvider.MakeCookieValue(new RequestCulture(Languages.Culture(chosen))),
            new CookieOptions
            {
                Expires = clock.GetUtcNow().AddYears(1),
                HttpOnly = true, Secure = true, SameSite = SameSiteMode.Strict, IsEssential = true,
            });

        // A visitor who is signed in keeps their choice.
        if ((User.Identity?.IsAuthenticated ?? false) && await users.GetUserAsync(User) is { } user)
        {
            // Writes only when the language actually changes, so choosing it again touches no
            // rows.
            if (user.Language != chosen)
            {
                user.Language = chosen;
                await users.UpdateAsync(user);
                // The account-manager rows carry their own copy of the language and are updated in
                // place so the two stay the same.
                await db.AccountManagers.Where(m => m.UserId == user.Id)
                    .ExecuteUpdateAsync(s => s.SetProperty(m => m.Language, chosen));
            }
        }

        // Only a local return address is followed, so the form cannot redirect to another site.
        return LocalRedirect(Url.IsLocalUrl(returnUrl) ? returnUrl! : "/");
    }
}
