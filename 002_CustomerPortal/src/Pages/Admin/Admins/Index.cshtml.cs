using CustomerPortal.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.Admins;

// Owners (plus administrators with an override) manage administrators. IsOwner is the explicit per-account flag
// (also implied for the primary owner). Who may do what, per action:
//  • Owner authority (change owner rights, make/remove owner):  only the primary owner or an owner override —
//    a plain administrator can never give away or revoke owner rights.
//  • Deactivate an administrator:   any non-owner target.
//  • Send a two-factor reset (email a new setup link): for a target in two-factor sign-in; only the primary owner
//    may also send an initial setup link to an administrator who has not activated two-factor yet.
// The primary owner is always an active owner and nobody may act on themselves here (two-factor resets + settings on
// the account page).
[Authorize(Policy = AuthPolicies.ManageAdmins)]
public partial class IndexModel : PortalPageModel
{
    private readonly ApplicationDbContext _db;
    private readonly UserManager<AppUser> _users;
    public IndexModel(ApplicationDbContext db, UserManager<AppUser> users)
        : base(users) { _db = db; _users = users; }

    public record Row(AppUser User, bool IsOwner);

    public List<Row> Admins { get; private set; } = [];
    public List<Invitation> OpenInvitations { get; private set; } = [];

    [BindProperty]
    public InviteInput Invite { get; set; } = new();

    public string? NewInvitationLink { get; private set; }
    public bool InvitationEmailed { get; private set; }
    public bool ViewerIsOwner { get; private set; }
    public string CurrentUserIdForView { get; private set; } = "";

    // With the remember-device feature off the button is hidden.
    public bool RememberDeviceAllowed { get; private set; }

    public async Task OnGetAsync()
    {
        await LoadAsync();
        ViewerIsOwner = await IsOwnerAsync(await CurrentAsync());
    }

    public async Task<IActionResult> OnPostSetActiveAsync(string userId, bool active)
    {
        var actor = await CurrentAsync();
        var target = await _db.Users.FindAsync(userId);
        if (!RequireAdminTarget(actor, target)) return RedirectToPage();
        if (!active)
        {
            if (target!.IsPrimaryOwner) return Fail("The primary owner cannot be deactivated.");
            // The actor is not considered here: any owner target is refused, so owner rights must
            // be removed through SetOwner before deactivation.
            if (!RequireOwnerIfTargetOwner(actor!, target))
                return Fail("Owners cannot be deactivated; remove their owner rights first.");
            // Customer accounts are refused here even if they reach this handler.
            if (await _users.GetRoleAsync(target) == PortalRoles.Customer)
                return Fail("Staff sign-in rights apply to administrators and advisors; customers are managed separately.");
        }
        else
        {
            // Reactivating restores the row's role (admin or advisor), so an advisor's rights come back as an advisor.
            var role = await _users.GetRoleAsync(target);
            // The target keeps its stored role, so only Admin or Advisor rows can be switched back
            // on.
            if (role != PortalRoles.Admin && role != PortalRoles.Advisor) return Fail("Only administrators or advisors can be activated.");
        }
        target.IsActive = active;
        // Deactivating revokes service access: cookie sign-in, every OAuth grant and API key. Reactivating restores
        // the role but does not re-authorise tools.
        if (!active) await ServiceAccounts.RevokeAllAsync(target, "Portal user deactivated");
        // The audit entry is added before the single SaveChangesAsync, so it is persisted together
        // with the IsActive change.
        _db.AdminActions.Add(new AdminAction { Action = active ? "admin.activate" : "admin.deactivate", TargetEmail = target.Email,
            Detail = $"by {actor?.UserName}" });
        await _db.SaveChangesAsync();
        SetOutcome($"{target.DisplayName} ({target.Email}) was {(active ? "activated" : "deactivated")}.");
        return RedirectToPage();
    }

    // Gives or removes owner authority: shows/hides owner-only settings.
    // Owners manage the settings, administrators do not.
    public async Task<IActionResult> OnPostSetOwnerAsync(string userId, bool owner)
    {
        var actor = await CurrentAsync();
        var target = await _db.Users.FindAsync(userId);
        if (!RequireAdminTarget(actor, target)) return RedirectToPage();
        // Owner authority itself is never handed out, and never revoked, by a plain administrator.
        if (actor == null || !await IsOwnerAsync(actor)) return Forbid();
        // Only promotion checks the Admin role; an advisor can never become an owner, and demotion
        // needs no role check.
        if (owner && !await _users.IsInRoleAsync(target, PortalRoles.Admin))
            return Fail("Only administrators can be owners.");
        if (!owner)
        {
            // The primary owner must stay an owner, so demotion is refused here even for an owner
            // actor.
            if (target.IsPrimaryOwner) return Fail("The primary owner cannot be demoted.");
            if (target.Id == actor.Id) return Fail("Change your own owner rights on the My account page.");
        }
        target.IsOwner = owner;
        _db.AdminActions.Add(new AdminAction { Action = owner ? "admin.make-owner" : "admin.remove-owner", TargetEmail = target.Email,
            Detail = $"by {actor.UserName}" });
        await _db.SaveChangesAsync();
        // Ownership changes are reported as Unexpected so they stand out from routine outcomes.
        SetOutcome($"{target.DisplayName} is {(owner ? "now an owner" : "no longer an owner")}.", MessageRisk.Unexpected);
        return RedirectToPage();
    }

    // Sends a new two-factor setup link by email, so a locked account recovers without the admin seeing a code.
    // Allowed for a target in two-factor sign-in (a re-setup), and — for the primary owner only — also for an
    // administrator who has not activated two-factor yet (initial setup). Never the primary owner and never oneself.
    public async Task<IActionResult> OnPostResetTwoFactorAsync(string userId)
    {
        var actor = await CurrentAsync();
        var target = await _db.Users.FindAsync(userId);
        if (!RequireAdminTarget(actor, target)) return RedirectToPage();
        // Goes on only if the actor is the operator for a hosted target or passes the
        // impersonation check; otherwise it redirects with no change.
        if (!ActorIsOperatorForHostedTarget(actor, target!) && !await RequireActorCanImpersonateOnBehalfAsync(actor, target!)) return RedirectToPage();
        if (target.IsPrimaryOwner) return Fail("The primary owner authenticates on the My account page.");
        // An initial setup, where two-factor is still off, is allowed only for the actor whose Id
        // equals OrganisationPolicy.RootUserId. A re-setup is open to any actor who passed the
        // checks above.
        if (!target.TwoFactorEnabled && actor!.Id != OrganisationPolicy.RootUserId)
            return Fail("Only the primary owner may set up two-factor for an administrator who has not activated it yet.");

        // forReset follows the target's current state, so an enabled account gets a reset link and
        // a new account gets a first setup link.
        var (_, emailed, _) = await IssueSetupLinkAsync(target, forReset: target.TwoFactorEnabled);
        _db.AdminActions.Add(new AdminAction { Action = "admin.reset-2fa", TargetEmail = target.Email, Detail = $"by {actor.UserName}" });
        await _db.SaveChangesAsync();
        SetOutcome(emailed
            ? $"A new two-factor setup link was emailed to {target.Email}."
            : $"The email could not be delivered; check the mail queue and use 'Send setup link' again.", emailed ? MessageRisk.Routine : MessageRisk.Unexpected);
        return RedirectToPage();
    }

    // Unlinks the administrator's Microsoft account so the next visit links again. Same authority rules as a
    // two-factor reset.
    public async Task<IActionResult> OnPostUnlinkMicrosoftAsync(string userId)
    {
        var actor = await CurrentAsync();
        var target = await _db.Users.FindAsync(userId);
        if (!RequireAdminTarget(actor, target)) return RedirectToPage();
        if (!ActorIsOperatorForHostedTarget(actor, target!) && !await RequireActorCanImpersonateOnBehalfAsync(actor, target!)) return RedirectToPage();
        if (!target.MicrosoftLinked) return Fail($"{target.DisplayName} has no Microsoft account linked.");
        // Captured before the identifiers are cleared. It falls back from user name to email to
        // object id, so the audit detail names the removed link.
        var removed = target.MicrosoftUserName ?? target.Email ?? target.MicrosoftObjectId;
        target.MicrosoftObjectId = null;
        target.MicrosoftUserName = null;
        _db.AdminActions.Add(new AdminAction { Action = "admin.unlink-microsoft", TargetEmail = target.Email,
            Detail = $"{removed}; by {actor.UserName}" });
        await _db.SaveChangesAsync();
        SetOutcome($"Microsoft account {removed} was unlinked from {target.Email}; they can link again by signing in with it.");
        return RedirectToPage();
    }

    // Forgets every remembered device: the administrator signs in with two-factor authentication at the next visit
    // on every device (same authority rules as a two-factor reset).
    public async Task<IActionResult> OnPostForgetDevicesAsync(string userId)
    {
        var actor = await CurrentAsync();
        var target = await _db.Users.FindAsync(userId);
        if (!RequireAdminTarget(actor, target)) return RedirectToPage();
        if (!ActorIsOperatorForHostedTarget(actor, target!) && !await RequireActorCanImpersonateOnBehalfAsync(actor, target!)) return RedirectToPage();
        // Refused when two-factor is off, because there are no remembered two-factor devices to
        // forget.
        if (!target.TwoFactorEnabled) return Fail($"{target.DisplayName} has no two-factor sign-in enabled.");
        await ForgetDevicesAsync(target);
        _db.AdminActions.Add(new AdminAction { Action = "admin.forget-devices", TargetEmail = target.Email, Detail = $"by {actor.UserName}" });
        await _db.SaveChangesAsync();
        SetOutcome($"{target.DisplayName} is signed out on all devices and will sign in with two-factor authentication at the next visit.");
        return RedirectToPage();
    }

    // Creates the invitation, sends it by email and records the audit entry.
    public async Task<IActionResult> OnPostInviteAsync()
    {
        var actor = await CurrentAsync();
        // Answers NotFound rather than Forbid when the actor lacks owner authority or federation
        // is off.
        if (actor == null || !await OrganisationPolicy.OwnerAuthorisedAsync(_db, actor) || !_hasFederation())
            return NotFound();
        // Page() renders the lists, which are not kept between requests, so they are reloaded
        // before returning.
        if (!ModelState.IsValid)
        {
            await LoadAsync();
            return Page();
        }

        var email = Invite.Email.Trim();
        // Any invitation row blocks the address, including one past ExpiresAt, until it is
        // revoked.
        if (await _users.FindByEmailAsync(email) != null || await _db.Invitations.AnyAsync(x => x.Email == email))
        {
            ModelState.AddModelError("Invite.Email", "That address already has an account or an open invitation.");
            await LoadAsync();
            return Page();
        }

        var invitation = InvitationStore.Create(Invite.DisplayName, email);
        _db.Invitations.Add(invitation);
        _db.AdminActions.Add(new AdminAction { Action = "admin.invite", TargetEmail = email, Detail = $"by {actor.UserName}" });
        // Saved before the email is sent, so the invitation and its audit entry exist even if
        // delivery fails.
        await _db.SaveChangesAsync();

        // Passing Request.Scheme makes the link absolute, which the email needs.
        var link = Url.Page("/Account/Invite", null, new { token = invitation.Token }, Request.Scheme)!;
        var sent = await OutboundMail.SendToAsync(email, Invite.Language,
            Html.Raw($"You are invited to the {CompanyIdentity.Name} administration as {Invite.DisplayName}. Set up your account: <a href=\"{link}\">{link}</a>. The link works once and expires after 14 days. This e-mail is a service message in reply to your administrator's invitation."),
            _ => "Administrator invitation: portal",
            new { invite_url = link, inviter = actor.UserName });

        // Stamped only while still empty, so an earlier stamp is kept. This runs after the send
        // attempt, whatever its result.
        if (invitation.SentAt == null)
        {
            invitation.SentAt = now();
            await _db.SaveChangesAsync();
        }

        SetOutcome($"Invitation for {invitation.DisplayName} ({invitation.Email}) was sent. They set a password with the new code and sign in with two-factor authentication to this address (it counts as confirmed, and does not count against the ten-administrator limit).",
            sent ? MessageRisk.Routine : MessageRisk.Unexpected);
        return RedirectToPage();
    }

    // An invitation link works only while its row exists; deleting it withdraws the invitation.
    public async Task<IActionResult> OnPostRevokeAsync(int invitationId)
    {
        var actor = await CurrentAsync();
        var invitation = await _db.Invitations.FindAsync(invitationId);
        // A missing invitation and a missing authority both answer Forbid.
        if (actor == null || invitation == null || !await OrganisationPolicy.OwnerAuthorisedAsync(_db, actor)) return Forbid();
        _db.Invitations.Remove(invitation);
        _db.AdminActions.Add(new AdminAction { Action = "admin.invite.revoke", TargetEmail = invitation.Email, Detail = $"by {actor.UserName}" });
        await _db.SaveChangesAsync();
        SetOutcome($"The invitation for {invitation.Email} was withdrawn.");
        return RedirectToPage();
    }

    private Task LoadAsync() { RememberDeviceAllowed = OrganisationPolicy.RememberDeviceAllowed(_customize); return LoadListsAsync(); }

    private async Task LoadListsAsync()
    {
        // Lists administrators and advisors only, with customers excluded, ordered by email.
        var users = await _db.Users.Where(u => u.Role == PortalRoles.Admin || u.Role == PortalRoles.Advisor).OrderBy(u => u.Email).ToListAsync();
        Admins = users.Select(u => new Row(u, OrganisationPolicy.IsOwner(u))).ToList();
        OpenInvitations = await _db.Invitations.OrderBy(i => i.ExpiresAt).ToListAsync();
        CurrentUserIdForView = CurrentUserId;
    }

    // Shared shape of the target checks: returns whether the action may proceed; a false carries the error message
    // on its TempData slot of the redirect.
    private bool RequireAdminTarget(AppUser? actor, AppUser? target)
    {
        // A true return guarantees actor and target are non-null, which the null-forgiving uses in
        // the handlers rely on.
        if (actor == null || target == null) { SetOutcome("The user or the request could not be verified — nothing happened.", MessageRisk.Declined); return false; }
        // This refuses every action on oneself, for all handlers that call this check.
        if (target.Id == actor.Id) { SetOutcome("You cannot change your own status here. Staff settings are on the My account page.", MessageRisk.Declined); return false; }
        if (target.Role != PortalRoles.Admin && target.Role != PortalRoles.Advisor)
        { SetOutcome("Only administrator accounts can be managed here. Customers are in the Customers area.", MessageRisk.Declined); return false; }
        return true;
    }

    // Whether the target is neither the primary owner nor an owner.
    private bool RequireOwnerIfTargetOwner(AppUser actor, AppUser target)
    {
        if (target.IsPrimaryOwner) return false;
        // Covers owners by the explicit flag and any implied by OrganisationPolicy.IsOwner.
        if (OrganisationPolicy.IsOwner(target)) return false;
        return true;
    }

    private IActionResult Fail(string message)
    {
        SetOutcome(message, MessageRisk.Declined);
        return RedirectToPage();
    }
}
