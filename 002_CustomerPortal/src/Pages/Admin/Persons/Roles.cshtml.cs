using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Persons;

/// <summary>A role being edited, with the page to return to.</summary>
public sealed record RoleEditModel(PersonCompanyRole Role, string ReturnUrl);

/// <summary>
/// Adds, changes and removes a person's roles in companies. Several roles can be
/// added at once with the same share, title and period; a shareholder who is now
/// the sole one is made director as well (<c>AutoDirectorKey</c>).
/// </summary>
[AutoInvite]
[CompanyScope("customerId")]
public class RolesModel : PageModel
{
    private readonly PersonService _persons;
    private readonly StaffScopes _scopes;
    private readonly AppDbContext _db;
    private readonly TimeProvider _clock;
    private readonly IStringLocalizer<SharedResource> _L;

    public RolesModel(PersonService persons, StaffScopes scopes, AppDbContext db,
        TimeProvider clock, IStringLocalizer<SharedResource> L)
    {
        _persons = persons;
        _scopes = scopes;
        _db = db;
        _clock = clock;
        _L = L;
    }

    /// <summary>
    /// Whether the signed-in staff user may change this role at all, before
    /// anything asks which fields the form offers: a role at a company they do
    /// not handle is not theirs to re-title, re-share or remove. A role that no
    /// longer exists has nothing to protect: the caller answers it the same way
    /// it answers one it refused, so the two read alike.
    /// </summary>
    private async Task<bool> MayChangeRoleAsync(Guid roleId) =>
        await _persons.CompanyOfRoleAsync(roleId) is not { } company
        || await _scopes.MayManageCustomerAsync(User, company);

    public IActionResult OnGet() => RedirectToPage("Index");

    /// <summary>
    /// Person picker for a company, filtered to the caller's scope.
    /// </summary>
    public async Task<IActionResult> OnGetFindAsync(Guid customerId, string? q)
    {
        var ct = HttpContext.RequestAborted;
        var scope = await _scopes.ForAsync(User, ct);
        var (hits, total) = await PersonPick.FindAsync(_db, scope, customerId, q,
            DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime), ct);
        return new JsonResult(new
        {
            total,
            hits = hits.Select(h => new { id = h.Id, name = h.Name, detail = h.Detail,
                linked = h.Linked, deceased = h.Deceased }),
        });
    }

    /// <summary>Add the roles: several at once when asked for several.</summary>
    public async Task<IActionResult> OnPostAddAsync(Guid personId, Guid customerId,
        CompanyRole? role, List<CompanyRole>? roles, string? share, bool isUbo,
        string? title, DateOnly? startDate, DateOnly? endDate, string? returnUrl)
    {
        // Undefined enum values posted from the form are dropped, and Distinct stops the same role
        // being added twice in one request.
        var chosen = (roles ?? []).Where(Enum.IsDefined).Distinct().ToList();
        // A single role, when given, takes precedence and goes down the one-role path below, even
        // if several were also ticked.
        if (chosen.Count > 0 && role == null)
        {
            // The share is parsed once for the whole batch. A bad share rejects every role before
            // any is added.
            if (!CompanyGroups.TryParseShare(share, out var part))
            {
                TempData["Message"] = _L["A share is between 0 and 100 %."].Value;
                return Back(returnUrl, personId);
            }
            var messages = new List<string>();
            foreach (var r in chosen)
            {
                // Only roles that carry a percent get the share; the others are added with null.
                var (failure, notice) = await _persons.AddRoleWithNoticeAsync(new RoleInput(personId,
                    customerId, r, StructureRoles.HasPercent(r) ? part : null, isUbo, title,
                    startDate, endDate));
                // A failure outranks a notice for the same role. Either way the loop goes on, so
                // one failing role does not stop the rest.
                if ((failure ?? notice) is { } problem) messages.Add(problem);
                // The sole-shareholder check runs only after a shareholder role was actually
                // added.
                if (failure == null && r == CompanyRole.Shareholder)
                    await DirectorForSoleShareholderAsync(personId, customerId);
            }
            // "Role added." shows only when no role reported anything; otherwise the per-role
            // messages are shown instead, joined by spaces.
            TempData["Message"] = messages.Count > 0
                ? string.Join(" ", messages)
                : _L["Role added."].Value;
            return Back(returnUrl, personId);
        }

        if (role == null)
        {
            // Guid.Empty means the picker left that field unset.
            if (personId == Guid.Empty || customerId == Guid.Empty)
                TempData["Message"] = _L["Choose a person and a company."].Value;
            else
            {
                // Named a company but no role: the company page lists its
                // directors and shareholders, and granting access is what the
                // invite screen is for. Going there with the person filled in
                // saves a search they were already through here.
                TempData["Message"] = _L["No role in the company: invite the person for portal access below, or go back to the company."].Value;
                return RedirectToPage("/Admin/Customers/InvitePersons",
                    new { customerId, search = personId });
            }
            return Back(returnUrl, personId);
        }
        string? error, addNotice;
        if (!CompanyGroups.TryParseShare(share, out var percent))
        {
            error = _L["A share is between 0 and 100 %."];
            addNotice = null;
        }
        else
        {
            (error, addNotice) = await _persons.AddRoleWithNoticeAsync(new RoleInput(personId,
                customerId, role.Value, percent, isUbo, title, startDate, endDate));
        }
        // An error outranks the add notice, which outranks the plain confirmation.
        TempData["Message"] = error ?? addNotice ?? _L["Role added."].Value;
        if (error == null && role == CompanyRole.Shareholder)
            await DirectorForSoleShareholderAsync(personId, customerId);
        return Back(returnUrl, personId);
    }

    public async Task<IActionResult> OnPostUpdateAsync(Guid roleId, Guid personId,
        string? share, bool isUbo, string? title, DateOnly? startDate,
        DateOnly? endDate, string? returnUrl)
    {
        // A scoped staff user cannot change a role at a company they do not
        // handle.
        if (!await MayChangeRoleAsync(roleId)) return NotFound();

        string? error;
        if (!CompanyGroups.TryParseShare(share, out var percent))
            error = _L["A share is between 0 and 100 %."];
        else
            error = await _persons.UpdateRoleAsync(roleId, percent, isUbo, title,
                startDate, endDate);
        TempData["Message"] = error ?? _L["Role saved."].Value;
        // The company is looked up after the update, whatever kind the role is, so a share change
        // can still make the person sole shareholder. If the role is gone by then, the check is
        // skipped.
        if (error == null && await _persons.CompanyOfRoleAsync(roleId) is { } customerId)
            await DirectorForSoleShareholderAsync(personId, customerId);
        return Back(returnUrl, personId);
    }

    public async Task<IActionResult> OnPostRemoveAsync(Guid roleId,
        Guid personId, string? returnUrl)
    {
        // Same line as the update: a stranger cannot take the role off. A role
        // that no longer exists is left to say so on its own.
        if (!await MayChangeRoleAsync(roleId)) return NotFound();

        // A role that vanished passes MayChangeRoleAsync and ends up here, where false becomes "no
        // longer exists".
        TempData["Message"] = await _persons.RemoveRoleAsync(roleId)
            ? _L["Role removed."].Value
            : _L["This role no longer exists."].Value;
        return Back(returnUrl, personId);
    }

    /// <summary>
    /// Makes the owners of this company partners: the one role named, or every
    /// owner when roleId is none.
    /// </summary>
    public async Task<IActionResult> OnPostMakePartnerAsync(Guid customerId,
        Guid? roleId, string? returnUrl)
    {
        // The one role named is held to the same line as an update: it has to
        // be at a company the staff user handles.
        if (roleId is { } named && !await MayChangeRoleAsync(named)) return NotFound();

        // With roleId null every owner of the company is changed and no single-role check runs.
        var count = await _persons.MakeOwnersPartnersAsync(customerId, roleId);
        TempData["Message"] = _L["{0} owner(s) made partner.", count].Value;
        // An empty or non-local returnUrl falls back to the company page, so the link cannot lead
        // off the site.
        return string.IsNullOrEmpty(returnUrl) || !Url.IsLocalUrl(returnUrl)
            ? RedirectToPage("/Admin/Customers/Details", new { id = customerId })
            : LocalRedirect(returnUrl);
    }

    /// <summary>
    /// Makes the person director as well when PersonService finds them the
    /// company's sole shareholder, and keeps the new role's id for the page.
    /// </summary>
    private async Task DirectorForSoleShareholderAsync(Guid personId, Guid customerId)
    {
        var director = await _persons.AddDirectorForSoleShareholderAsync(personId, customerId);
        // When several shareholder roles are added in one batch, a later director id overwrites an
        // earlier one here.
        if (director != null) TempData[AutoDirectorKey] = director.Id.ToString();
    }

    public const string AutoDirectorKey = "AutoDirectorRoleId";

    /// <summary>
    /// An empty or non-local returnUrl falls back to the person's details page rather than
    /// redirecting anywhere else.
    /// </summary>
    private IActionResult Back(string? returnUrl, Guid personId) =>
        string.IsNullOrEmpty(returnUrl) || !Url.IsLocalUrl(returnUrl)
            ? RedirectToPage("Details", new { id = personId })
            : LocalRedirect(returnUrl);
}
