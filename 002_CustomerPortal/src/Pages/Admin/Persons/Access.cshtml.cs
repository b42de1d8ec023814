/*
 * Admin handlers that invite a person to a customer's portal, or withdraw that person's invitation
 * or access, and then redirect back. Each handler first asks MayManageAsync whether the current
 * user may manage the customer, and answers NotFound if not. The outcome is reported to the next
 * page through TempData. Both handlers finish through Back, which follows only a local returnUrl.
 */
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Persons;

public class AccessModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly AutoInvitations _auto;
    private readonly PersonAccounts _accounts;
    private readonly PortalLinks _links;
    private readonly IStringLocalizer<SharedResource> L;

    public AccessModel(AppDbContext db, AutoInvitations auto, PersonAccounts accounts,
        PortalLinks links, IStringLocalizer<SharedResource> L)
    {
        _db = db;
        _auto = auto;
        _accounts = accounts;
        _links = links;
        this.L = L;
    }

    /// <summary>Not a place you would arrive by navigation.</summary>
    public IActionResult OnGet() => RedirectToPage("Index");

    public async Task<IActionResult> OnPostInviteAsync(Guid customerId, Guid personId, string? returnUrl)
    {
        if (!await _accounts.MayManageAsync(User, customerId)) return NotFound();

        // Searching the not-invited candidates first means a person who already has access, has an
        // open invitation, or cannot be invited gets a message instead of an InviteAsync call.
        var candidate = (await _auto.NotInvitedAsync(customerId, HttpContext.RequestAborted))
            .FirstOrDefault(c => c.Person.Id == personId);
        if (candidate == null)
        {
            TempData["Message"] = L["Nothing to do: this person already has access or an open invitation, or cannot be invited."].Value;
            return Back(returnUrl, customerId);
        }

        // If the NameIdentifier claim is missing or is not a GUID, TryParse leaves me as
        // Guid.Empty, and that value is passed on as the inviter.
        Guid.TryParse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), out var me);

        // The base link passed in is built from the current request with an empty path.
        var note = await _auto.InviteAsync(
            customerId,
            personId,
            me,
            User.Identity?.Name,
            _links.Build(Request, ""),
            HttpContext.RequestAborted);

        // A null note means no invitation was made even though the candidate check passed, so the
        // same "nothing to do" text is shown; otherwise the note is stored through Keep.
        if (note == null)
            TempData["Message"] = L["Nothing to do: this person already has access or an open invitation, or cannot be invited."].Value;
        else
            AutoInvitations.Keep(TempData, new[] { note });

        return Back(returnUrl, customerId);
    }

    public async Task<IActionResult> OnPostWithdrawAsync(Guid customerId, Guid personId, string kind, string? returnUrl)
    {
        // kind must be exactly "invited" or "added"; any other value gets NotFound, as an
        // unauthorized caller does.
        if (!await _accounts.MayManageAsync(User, customerId) ||
            (kind is not ("invited" or "added")))
            return NotFound();

        // The name is read before the withdrawal; if no person matches, it is null and appears as
        // an empty string in the message.
        var name = await _db.Persons.AsNoTracking()
            .Where(p => p.Id == personId)
            .Select(p => p.DisplayName)
            .SingleOrDefaultAsync();

        var ok = await _auto.WithdrawAsync(customerId, personId, kind, User.Identity?.Name, HttpContext.RequestAborted);

        TempData["Message"] = ok
            ? (kind == "invited" ? L["The invitation to {0} was withdrawn.", name ?? ""].Value
                                 : L["{0} no longer has access to this company.", name ?? ""].Value)
            : L["There was nothing left to withdraw."].Value;

        return Back(returnUrl, customerId);
    }

    private IActionResult Back(string? returnUrl, Guid customerId)
        => string.IsNullOrEmpty(returnUrl) || !Url.IsLocalUrl(returnUrl)
            ? RedirectToPage("/Admin/Customers/Details", new { id = customerId })
            : LocalRedirect(returnUrl);
}
