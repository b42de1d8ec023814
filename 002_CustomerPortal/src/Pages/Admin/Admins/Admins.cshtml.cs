using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Admins;

// The administrator list is open to every administrator. The handlers that
// touch owners check for the Owner role themselves.
[Authorize(Policy = "Admin")]
public class IndexModel(AppDbContext db, UserManager<AppUser> users, InvitationService invitations,
                        Notifier notifier, AuditLog audit, RememberedDevices remembered, TimeProvider clock,
                        IStringLocalizer<SharedResource> L) : PageModel
{
    // Whether the signed-in administrator is an owner; used by the view and
    // by the handlers that protect owners.
    public bool ViewerIsOwner => User.IsInRole("Owner");

    public List<Row> Admins { get; private set; } = new();
    public List<Invitation> OpenInvitations { get; private set; } = new();
    public string? NewInvitationLink { get; private set; }
    public bool InvitationEmailed { get; private set; }
    // One flag for the whole list: when remembering devices is not allowed,
    // the view shows no device entries.
    public bool RememberDeviceAllowed { get; private set; }

    public record Row(AppUser User, bool IsOwner);

    [BindProperty]
    public InviteInput Invite { get; set; } = new();

    /// <summary>One person invited to the administrator team.</summary>
    public class InviteInput
    {
        [Required, StringLength(200), Display(Name = "Name")]
        public string DisplayName { get; set; } = "";

        [Required, EmailAddress, StringLength(320), Display(Name = "Email address")]
        public string Email { get; set; } = "";

        // The invitation opens in this language.
        [Display(Name = "Invitation language")]
        public string? Language { get; set; }

        [Display(Name = "Send the invitation by email")]
        public bool SendEmail { get; set; } = true;
    }

    public async Task OnGetAsync() => await LoadAsync();

    public async Task<IActionResult> OnPostInviteAsync()
    {
        // The duplicate lookup runs only once the input is valid, so a blank or malformed address
        // never reaches the store. It trims the address, so padding cannot slip past it.
        if (ModelState.IsValid && await users.FindByEmailAsync(Invite.Email.Trim()) != null)
            ModelState.AddModelError("Invite.Email", L["An account with this email address already exists."]);
        if (!ModelState.IsValid)
        {
            await LoadAsync();
            return Page();
        }

        // An unknown or empty language falls back to the viewer's current language, so the
        // invitation always opens in a supported one.
        var created = await invitations.CreateAsync(InvitationKind.Admin, null, Invite.Email,
            Invite.DisplayName, CurrentUserId(), null, Languages.Normalize(Invite.Language) ?? Languages.Current);
        NewInvitationLink = invitations.BuildLink(Request, created.Token);
        InvitationEmailed = Invite.SendEmail;
        if (Invite.SendEmail)
        {
            await notifier.QueueInvitationAsync(created.Invitation, NewInvitationLink);
            // Saving here persists whatever the notifier queued; with email off nothing is queued
            // and no save is needed.
            await db.SaveChangesAsync();
        }

        // Clearing ModelState is required, or the form would redisplay the posted values instead
        // of the fresh empty input.
        Invite = new InviteInput();
        ModelState.Clear();
        await LoadAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostRevokeAsync(Guid invitationId)
    {
        // Limiting this to administrator invitations keeps the page from withdrawing invitations
        // of other kinds by id.
        if (!await db.Invitations.AnyAsync(i => i.Id == invitationId && i.Kind == InvitationKind.Admin))
            return NotFound();

        // A false result means the invitation was already redeemed, revoked or expired, which is
        // reported rather than treated as an error.
        TempData["Message"] = await invitations.RevokeAsync(invitationId)
            ? L["Invitation withdrawn."].Value
            : L["The invitation was no longer open."].Value;
        return RedirectToPage();
    }

    // The two-factor sign-in is set up by the person themselves, and if that
    // never happens they cannot proceed. So another administrator may send
    // the set-up-again link.
    //
    // An administrator who is not an owner cannot do this to an owner: the
    // link works once and then sends the person to exactly where an owner
    // goes, so it would be one step away from being able to log in as them.
    public async Task<IActionResult> OnPostResetTwoFactorAsync(Guid userId,
        [FromServices] TwoFactorReset reset, [FromServices] PortalLinks links)
    {
        var user = await db.Users.SingleOrDefaultAsync(u => u.Id == userId && u.UserType == UserType.Admin);
        if (user == null)
            return NotFound();
        // Looking up the target's role only when the viewer is not an owner saves a query for
        // owners, who may reset anyone's two-factor sign-in except their own.
        if (!ViewerIsOwner && await users.IsInRoleAsync(user, "Owner"))
            return Forbid();
        // This check runs after the owner check, so a non-owner trying it on an owner is refused
        // outright rather than shown the message.
        if (user.Id == CurrentUserId())
        {
            TempData["Message"] = L["Another owner has to reset your own two-factor sign-in."].Value;
            return RedirectToPage();
        }

        var result = await reset.ResetWithDetailsAsync(user, path => links.Build(Request, path));

        // A person who signs in with Microsoft is set up there, not here, so
        // the message says so and no link is shown for them.
        TempData["Message"] = result.ViaMicrosoft
            ? L["Two-factor sign-in reset for {0}. They sign in with Microsoft 365, so the second step is at Microsoft: their email says to use Sign in with Microsoft, and right after it they set up their authenticator app again (within 24 hours). No password link is needed.", user.Email ?? ""].Value
            : L["Two-factor sign-in reset for {0}. They get an email with a link to set up their authenticator app again. If email isn't working, send them this link yourself. It works once, for 24 hours, and is shown only now:", user.Email ?? ""].Value;
        // The link is kept only for a single redirect and shown once; Microsoft sign-ins get no
        // link because setup happens there.
        if (!result.ViaMicrosoft)
            TempData["Link"] = result.Link;
        return RedirectToPage();
    }

    // Forgets every device the person had remembered, so the next sign-in on
    // each one needs a code again. Only owners may do this to an owner.
    public async Task<IActionResult> OnPostForgetDevicesAsync(Guid userId)
    {
        var user = await db.Users.SingleOrDefaultAsync(u => u.Id == userId && u.UserType == UserType.Admin);
        if (user == null)
            return NotFound();
        if (!ViewerIsOwner && await users.IsInRoleAsync(user, "Owner"))
            return Forbid();

        await remembered.ForgetAsync(user);
        TempData["Message"] = L["{0} needs a code at the next sign-in on every device. They are also signed out everywhere within a minute.", user.Email ?? ""].Value;
        return RedirectToPage();
    }

    // Removing a person's link to their Microsoft account. Only owners may do
    // this to another owner; anyone may do it to themselves.
    public async Task<IActionResult> OnPostUnlinkMicrosoftAsync(Guid userId,
        [FromServices] MicrosoftSignIn microsoft)
    {
        var user = await db.Users.SingleOrDefaultAsync(u => u.Id == userId && u.UserType == UserType.Admin);
        if (user == null)
            return NotFound();
        // The self check comes before the role lookup, so an administrator who is not an owner can
        // still unlink their own account while being an owner is not required.
        if (!ViewerIsOwner && user.Id != CurrentUserId() && await users.IsInRoleAsync(user, "Owner"))
            return Forbid();

        await microsoft.UnlinkAsync(user.Id);
        TempData["Message"] = L["{0} is no longer linked to a Microsoft account.", user.Email ?? ""].Value;
        return RedirectToPage();
    }

    // Granting or removing owner rights. Nothing else the administrator list
    // offers is this powerful, so it is an owner's capability, not an admin's.
    public async Task<IActionResult> OnPostSetOwnerAsync(Guid userId, bool owner)
    {
        if (!ViewerIsOwner)
            return Forbid();

        var user = await db.Users.SingleOrDefaultAsync(u => u.Id == userId && u.UserType == UserType.Admin);
        if (user == null)
            return NotFound();
        // The account made during setup always stays an owner.
        if (user.IsPrimaryOwner && !owner)
        {
            TempData["Message"] = L["{0} is the account made during setup. It always stays an owner.", user.Email ?? ""].Value;
            return RedirectToPage();
        }

        // Granting to an existing owner or removing from a non-owner falls through to the last
        // branch: no stamp change and no audit entry.
        var wasOwner = await users.IsInRoleAsync(user, "Owner");
        if (owner && !wasOwner)
        {
            // An owner who can never complete the two-factor sign-in is a
            // lockout waiting to happen.
            if (!user.IsActive || !user.TwoFactorEnabled)
            {
                TempData["Message"] = L["{0} must be active and have two-factor sign-in set up before becoming an owner.", user.Email ?? ""].Value;
                return RedirectToPage();
            }
            await users.AddToRoleAsync(user, "Owner");
        }
        else if (!owner && wasOwner)
        {
            // Removing your own owner rights is allowed, and nobody else could
            // take them back, so never take the last active owner down with you.
            var activeOwners = (await users.GetUsersInRoleAsync("Owner")).Count(u => u.IsActive);
            // Example: two owners, one deactivated, gives a count of 1, so removal is refused even
            // though two accounts hold the role.
            if (activeOwners <= 1)
            {
                TempData["Message"] = L["The portal needs at least one owner. Make someone else an owner first."].Value;
                return RedirectToPage();
            }
            await users.RemoveFromRoleAsync(user, "Owner");
        }
        else
        {
            return RedirectToPage();
        }

        // Refreshing the stamp makes the person's sessions pick up the new role set; without it a
        // removed owner could keep owner rights in an open session until the cookie is reissued.
        await users.UpdateSecurityStampAsync(user);
        await audit.WriteAsync(owner ? "user.owner_granted" : "user.owner_removed",
            null, "AppUser", user.Id.ToString(), new { email = user.Email });
        TempData["Message"] = owner ? L["{0} is now an owner.", user.Email ?? ""].Value : L["{0} is no longer an owner.", user.Email ?? ""].Value;
        // Losing your own owner rights can leave you on a page that is no
        // longer yours, so go back to the admin start page.
        return user.Id == CurrentUserId() ? Redirect("/Admin") : RedirectToPage();
    }

    public async Task<IActionResult> OnPostSetActiveAsync(Guid userId, bool active)
    {
        var user = await db.Users.SingleOrDefaultAsync(u => u.Id == userId && u.UserType == UserType.Admin);
        if (user == null)
            return NotFound();

        // Blocking this for both values keeps an administrator from deactivating themselves;
        // reactivating yourself cannot happen anyway while you are signed in.
        if (user.Id == CurrentUserId())
        {
            TempData["Message"] = L["You cannot deactivate your own account."].Value;
            return RedirectToPage();
        }

        // The setup account cannot be deactivated, not even by another owner.
        if (user.IsPrimaryOwner)
        {
            TempData["Message"] = L["{0} is the account made during setup. It cannot be deactivated.", user.Email ?? ""].Value;
            return RedirectToPage();
        }

        // Owner rights have to be removed before an owner is deactivated.
        if (!active && await users.IsInRoleAsync(user, "Owner"))
        {
            TempData["Message"] = L["Owner accounts cannot be deactivated here. Remove their owner rights first."].Value;
            return RedirectToPage();
        }

        user.IsActive = active;
        // A lockout end of DateTimeOffset.MaxValue never passes, so Identity refuses every sign-in
        // until reactivation sets it back to null.
        user.LockoutEnd = active ? null : DateTimeOffset.MaxValue;
        await users.UpdateAsync(user);
        // Changing the security stamp makes existing cookies for this person fail their next
        // validation, so the change reaches sessions already open and not just the next sign-in.
        await users.UpdateSecurityStampAsync(user);
        await audit.WriteAsync(active ? "user.reactivated" : "user.deactivated",
            null, "AppUser", user.Id.ToString(), new { email = user.Email });

        TempData["Message"] = active ? L["{0} reactivated.", user.Email ?? ""].Value : L["{0} deactivated.", user.Email ?? ""].Value;
        return RedirectToPage();
    }

    /// <summary>
    /// This assumes an authenticated principal with a name identifier that holds a Guid; the Admin
    /// policy on the page is what lets the handlers rely on it.
    /// </summary>
    private Guid CurrentUserId() => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    public Guid CurrentUserIdForView => CurrentUserId();

    private async Task LoadAsync()
    {
        var now = clock.GetUtcNow();
        RememberDeviceAllowed = await remembered.AllowedAsync();
        // This sets a default only when nothing was posted, so after a failed post the chosen
        // language is kept.
        Invite.Language ??= Languages.Current;

        // One read for the owner flag, not one per administrator.
        var owners = (await users.GetUsersInRoleAsync("Owner")).Select(u => u.Id).ToHashSet();
        var all = await db.Users
            .AsNoTracking()
            .Where(u => u.UserType == UserType.Admin)
            .OrderBy(u => u.Email)
            .ToListAsync();
        Admins = all.Select(u => new Row(u, owners.Contains(u.Id))).ToList();
        OpenInvitations = await db.Invitations
            .AsNoTracking()
            .Where(i => i.Kind == InvitationKind.Admin && i.RedeemedAt == null && i.RevokedAt == null
                        && i.ExpiresAt > now)
            .OrderByDescending(i => i.CreatedAt)
            .ToListAsync();
    }
}
