/*
 * Admin handlers that link a customer user account to a person, reject a proposed pairing so it is
 * not offered again, or remove a link. Each handler resolves the account's company with
 * CompanyOfAsync. It returns NotFound when the id is not a customer-type user or has no company,
 * and Forbid when the current user may not manage that company, before it calls PersonAccounts.
 * The result text goes into TempData, and Back redirects to a local returnUrl or to the person's
 * Details page.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Persons;

public class AccountsModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly PersonAccounts _accounts;
    private readonly IStringLocalizer<SharedResource> L;

    public AccountsModel(AppDbContext db, PersonAccounts accounts, IStringLocalizer<SharedResource> L)
    {
        _db = db;
        _accounts = accounts;
        this.L = L;
    }

    /// <summary>Not a place you would arrive by navigation.</summary>
    public IActionResult OnGet() => RedirectToPage("Index");

    public async Task<IActionResult> OnPostLinkAsync(Guid userId, Guid personId, string? returnUrl)
    {
        var customerId = await CompanyOfAsync(userId);
        if (customerId == null) return NotFound();
        if (!await _accounts.MayManageAsync(User, customerId.Value)) return Forbid();

        // LinkAsync returns text only when something went wrong; null means success, so the
        // default confirmation is shown.
        TempData["Message"] = (await _accounts.LinkAsync(userId, personId)) ?? L["Account linked to the person."].Value;
        return Back(returnUrl, personId);
    }

    public async Task<IActionResult> OnPostRejectAsync(Guid userId, Guid personId, string? returnUrl)
    {
        var customerId = await CompanyOfAsync(userId);
        if (customerId == null) return NotFound();
        if (!await _accounts.MayManageAsync(User, customerId.Value)) return Forbid();

        var ok = await _accounts.RejectAsync(userId, personId, User.Identity?.Name);
        TempData["Message"] = ok ? L["Understood. This account won't be proposed for this person again."].Value
                                 : L["This account no longer exists."].Value;
        return Back(returnUrl, personId);
    }

    public async Task<IActionResult> OnPostUnlinkAsync(Guid userId, Guid personId, string? returnUrl)
    {
        var customerId = await CompanyOfAsync(userId);
        if (customerId == null) return NotFound();
        if (!await _accounts.MayManageAsync(User, customerId.Value)) return Forbid();

        // Unlinking needs only the account id; personId is used only for the redirect.
        var ok = await _accounts.UnlinkAsync(userId);
        TempData["Message"] = ok ? L["Link removed. The account and the person both stay."].Value
                                 : L["This account no longer exists."].Value;
        return Back(returnUrl, personId);
    }

    /// <summary>
    /// Yields null both when no customer-type user has this id and when the user's CustomerId is
    /// null.
    /// </summary>
    private Task<Guid?> CompanyOfAsync(Guid userId) => _db.Users.AsNoTracking()
        .Where(u => u.Id == userId && u.UserType == UserType.Customer)
        .Select(u => u.CustomerId)
        .SingleOrDefaultAsync();

    /// <summary>
    /// An empty or non-local returnUrl falls back to the Details page in this folder for personId.
    /// </summary>
    private IActionResult Back(string? returnUrl, Guid personId)
        => string.IsNullOrEmpty(returnUrl) || !Url.IsLocalUrl(returnUrl)
            ? RedirectToPage("Details", new { id = personId })
            : LocalRedirect(returnUrl);
}
