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

namespace CustomerPortal.Pages.Admin.AccountManagers;

[Authorize(Policy = "Admin")]
public class EditModel(
    AppDbContext db,
    UserManager<AppUser> users,
    InvitationService invitations,
    ManagerInvitations managerInvitations,
    RememberedDevices remembered,
    AuditLog audit,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty(SupportsGet = true)] public Guid? Id { get; set; }
    [BindProperty] public InputModel Input { get; set; } = new();

    public AppUser? Account { get; private set; }
    public Invitation? OpenInvitation { get; private set; }
    public bool RememberDeviceAllowed { get; private set; }
    public string? NewInvitationLink { get; private set; }
    public bool InvitationEmailed { get; private set; }

    /// <summary>Language the invitation email is written in.</summary>
    public string InvitationLanguage { get; private set; } = "nl";
    public int CustomerCount { get; private set; }
    public List<AccountManager> OtherManagers { get; private set; } = [];

    /// <summary>When on, this advisor sees and manages every client (e.g. for temporary cover).</summary>
    public bool SeesAllCustomers { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        if (Id is null) return Page();                       // new advisor
        var manager = await LoadAsync();
        if (manager is null) return NotFound();
        Input = InputFor(manager);
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // Loading happens before the ModelState check so that, when the form is shown again with
        // errors, the page still has the account, invitation and customer data.
        var manager = Id is null ? null : await LoadAsync();
        if (Id is not null && manager is null) return NotFound();
        if (!ModelState.IsValid) return Page();

        var email = Input.Email.Trim();

        // Only other advisors count as duplicates; for a new advisor Id is null and every row
        // matches m.Id != Id.
        if (await db.AccountManagers.AnyAsync(m => m.Email == email && m.Id != Id))
        {
            ModelState.AddModelError("Input.Email", L["Another advisor already uses this email address."]);
            return Page();
        }
        // Compares against NormalizedEmail with an upper-cased address so the check is
        // case-insensitive; the advisor's own linked account is excluded, so saving an unchanged
        // address does not trip it.
        if (await db.Users.AnyAsync(u => u.NormalizedEmail == email.ToUpperInvariant() && (manager == null || u.Id != manager.UserId)))
        {
            ModelState.AddModelError("Input.Email", L["An account with this email address already exists."]);
            return Page();
        }

        var now = clock.GetUtcNow();
        var isNew = manager is null;
        if (isNew)
        {
            manager = new AccountManager { Id = Guid.NewGuid(), CreatedAt = now };
            db.AccountManagers.Add(manager);
        }
        else
        {
            // Refuse to deactivate an advisor who still owns customers.
            var owned = await db.Customers.CountAsync(c => c.AccountManagerId == manager!.Id);
            // Blocks only the transition from active to inactive while customers are owned; an
            // advisor who is already inactive can still be saved with customers, and reactivation
            // is never blocked.
            if (manager!.IsActive && !Input.IsActive && owned > 0)
            {
                ModelState.AddModelError("Input.IsActive",
                    L["{0} still has {1} customer(s). Give them another advisor first.", manager.DisplayName, owned]);
                return Page();
            }
        }

        // Snapshot taken before the assignments below, so the audit entry records old and new
        // values, and the later check of before.IsActive can tell whether activation changed.
        var before = new { manager!.DisplayName, manager.Email, manager.IsActive, manager.Language };
        manager.DisplayName = Input.DisplayName.Trim();
        manager.Email = email;
        manager.IsActive = Input.IsActive;
        manager.Language = Languages.Normalize(Input.Language);
        manager.UpdatedAt = now;

        var after = new { manager.DisplayName, manager.Email, manager.IsActive, manager.Language };
        audit.Add(isNew ? "account_manager.created" : "account_manager.updated",
            null, nameof(AccountManager), manager.Id.ToString(),
            isNew ? after : new { Before = before, After = after });
        await db.SaveChangesAsync();

        // Keep the linked sign-in account (if there is one) in step.
        if (Account is not null)
        {
            Account.DisplayName = manager.DisplayName;
            if (!string.Equals(Account.Email, email, StringComparison.OrdinalIgnoreCase))
            {
                await users.SetEmailAsync(Account, email);
                await users.SetUserNameAsync(Account, email);
            }
            // Sign-in is switched only when the advisor's active flag actually changed; otherwise
            // the account gets a plain update, so an unrelated save does not refresh the security
            // stamp or write a deactivation entry to the log.
            if (before.IsActive != manager.IsActive)
                await SetSignInAsync(Account, manager.IsActive);
            else
                await users.UpdateAsync(Account);
        }

        TempData["Message"] = L["Advisor {0} saved.", manager.DisplayName].Value;
        return RedirectToPage("Index");
    }

    /// <summary>
    /// Issues a new invitation for this advisor. By default it is also emailed now; with the
    /// checkbox off, no email is sent and the link is shown instead, to pass on some other way.
    /// The language of the email can be chosen; otherwise the advisor's own language is used.
    /// </summary>
    public async Task<IActionResult> OnPostInviteAsync(bool sendEmail = true, string? language = null)
    {
        var manager = await LoadAsync();
        if (manager is null) return NotFound();
        Input = InputFor(manager);

        // An invitation is only issued for an active advisor without a sign-in account; the next
        // check also refuses when any account already uses the advisor's email.
        if (!manager.IsActive || Account is not null)
        {
            TempData["Error"] = (Account is not null
                ? L["This advisor already has a sign-in account."]
                : L["Make the advisor active first."]).Value;
            return RedirectToPage(new { Id });
        }
        if (await users.FindByEmailAsync(manager.Email) is not null)
        {
            TempData["Error"] = L["An account with this email address already exists."].Value;
            return RedirectToPage(new { Id });
        }

        // The open invitation's id is passed along with the new one; the chosen language wins, and
        // when it normalizes to null the advisor's own language, or the current one, is used.
        var sent = await managerInvitations.InviteManagerAsync(
            manager, OpenInvitation?.Id, Languages.Normalize(language) ?? InvitationLanguage, CurrentUserId(), Request, sendEmail);

        NewInvitationLink = sent.Link;
        InvitationEmailed = sendEmail;
        // Reloads after issuing so OpenInvitation reflects the invitation just created; the page
        // is rendered rather than redirected so the one-time link can be shown.
        await LoadAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostRevokeAsync(Guid invitationId)
    {
        // The invitation must be a manager invitation of this advisor, so an id from another
        // advisor or another kind of invitation gets NotFound instead of being withdrawn.
        var belongsToManager = await db.Invitations.AnyAsync(i =>
            i.Id == invitationId && i.Kind == InvitationKind.Manager && i.AccountManagerId == Id);
        if (!belongsToManager) return NotFound();

        // RevokeAsync returns false when the invitation was no longer open, which is reported as a
        // message, not an error.
        TempData["Message"] = (await invitations.RevokeAsync(invitationId)
            ? L["Invitation withdrawn."]
            : L["The invitation was no longer open."]).Value;
        return RedirectToPage(new { Id });
    }

    /// <summary>
    /// Toggles whether this advisor sees and manages everyone's clients. It is off by
    /// default; switching it on is for temporary situations, for instance while a colleague
    /// covers for an adviser who has left, and is recorded in the action log.
    /// </summary>
    public async Task<IActionResult> OnPostSeesAllAsync(bool seesAll)
    {
        var manager = await LoadAsync();
        if (manager is null) return NotFound();

        // Saves and logs only when the flag changes, so posting the same value twice leaves a
        // single audit entry.
        if (manager.SeesAllCustomers != seesAll)
        {
            manager.SeesAllCustomers = seesAll;
            manager.UpdatedAt = clock.GetUtcNow();

            audit.Add("account_manager.sees_all_changed", null, nameof(AccountManager), manager.Id.ToString(),
                new { manager.DisplayName, seesAll });
            await db.SaveChangesAsync();
        }

        TempData["Message"] = (seesAll
            ? L["{0} may now see and manage all clients.", manager.DisplayName]
            : L["{0} now sees and manages only their own clients.", manager.DisplayName]).Value;
        return RedirectToPage(new { Id });
    }

    /// <summary>
    /// Lets a locked-out advisor sign in again, or stops one signing in. Switching it off also
    /// updates the security stamp, so the advisor is signed out everywhere rather than only
    /// losing the ability to sign in again at their next visit.
    /// </summary>
    public async Task<IActionResult> OnPostSetSignInAsync(bool active)
    {
        var manager = await LoadAsync();
        if (manager is null || Account is null) return NotFound();

        // Sign-in can be re-enabled only for an active advisor; switching it off is always
        // allowed.
        if (active && !manager.IsActive)
        {
            TempData["Error"] = L["Make the advisor active first."].Value;
            return RedirectToPage(new { Id });
        }

        await SetSignInAsync(Account, active);
        TempData["Message"] = (active
            ? L["{0} can sign in again.", Account.Email ?? ""]
            : L["{0} can no longer sign in. They are signed out everywhere within a minute.", Account.Email ?? ""]).Value;
        return RedirectToPage(new { Id });
    }

    /// <summary>
    /// Resets an advisor's two-factor sign-in: signs them out everywhere, forgets their
    /// authenticator app and sends a link so they can set it up again. Their own code is
    /// never needed, which is the point: this is how they get back in when they have lost
    /// both their phone and their recovery code.
    /// </summary>
    public async Task<IActionResult> OnPostResetTwoFactorAsync(
        [FromServices] TwoFactorReset reset, [FromServices] PortalLinks links)
    {
        if (await LoadAsync() is null || Account is null) return NotFound();

        var result = await reset.ResetWithDetailsAsync(Account, path => links.Build(Request, path));

        TempData["Message"] = (result.ViaMicrosoft
            ? L["Two-factor sign-in reset for {0}. They sign in with Microsoft 365, so the second step is at Microsoft: their email says to use Sign in with Microsoft, and right after it they set up their authenticator app again (within 24 hours). No password link is needed.", Account.Email ?? ""]
            : L["Two-factor sign-in reset for {0}. They get an email with a link to set up their authenticator app again. If email isn't working, send them this link yourself. It works once, for 24 hours, and is shown only now:", Account.Email ?? ""]).Value;
        // The link is shown only for password accounts; Microsoft 365 users complete the reset via
        // Sign in with Microsoft.
        if (!result.ViaMicrosoft)
            TempData["Link"] = result.Link;
        return RedirectToPage(new { Id });
    }

    /// <summary>
    /// Forgets every device this advisor has remembered, so they are asked for a code at
    /// the next sign-in on each of them.
    /// </summary>
    public async Task<IActionResult> OnPostForgetDevicesAsync()
    {
        if (await LoadAsync() is null || Account is null) return NotFound();

        await remembered.ForgetAsync(Account);
        TempData["Message"] = L["{0} needs a code at the next sign-in on every device. They are also signed out everywhere within a minute.", Account.Email ?? ""].Value;
        return RedirectToPage(new { Id });
    }

    /// <summary>
    /// Removes a Microsoft account link, when someone signs in with Microsoft 365 but
    /// should not. The account keeps working with its password and two-factor code.
    /// </summary>
    public async Task<IActionResult> OnPostUnlinkMicrosoftAsync([FromServices] MicrosoftSignIn microsoft)
    {
        if (await LoadAsync() is null || Account is null) return NotFound();

        await microsoft.UnlinkAsync(Account.Id);
        TempData["Message"] = L["{0} is no longer linked to a Microsoft account.", Account.Email ?? ""].Value;
        return RedirectToPage(new { Id });
    }

    private async Task SetSignInAsync(AppUser account, bool active)
    {
        account.IsActive = active;
        // A lockout end of DateTimeOffset.MaxValue keeps the account locked indefinitely; null
        // clears the lockout.
        account.LockoutEnd = active ? null : DateTimeOffset.MaxValue;
        await users.UpdateAsync(account);
        // A new security stamp makes existing sign-in cookies fail their next validation, which is
        // why the messages say signed out within a minute.
        await users.UpdateSecurityStampAsync(account);
        await audit.WriteAsync(active ? "user.reactivated" : "user.deactivated",
            null, nameof(AppUser), account.Id.ToString(), new { account.Email });
    }

    /// <summary>
    /// Assumes an authenticated user whose NameIdentifier claim is a Guid; otherwise Guid.Parse
    /// throws.
    /// </summary>
    private Guid CurrentUserId() => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    /// <summary>
    /// Permanently removes this advisor, moving their customers to another advisor first
    /// (<paramref name="moveCustomersTo"/>).
    /// </summary>
    public async Task<IActionResult> OnPostDeleteAsync(
        Guid? moveCustomersTo, [FromServices] AccountManagerRemoval removal)
    {
        // Deletion needs an existing id; on failure the removal service's problem text becomes the
        // error and the page stays open.
        if (Id is not Guid id) return NotFound();

        var (removed, problem) = await removal.DeleteAsync(id, moveCustomersTo);
        if (removed is null)
        {
            TempData["Error"] = problem;
            return RedirectToPage(new { Id });
        }

        TempData["Message"] = L["Advisor {0} deleted.", removed.DisplayName].Value
            + (removed.CustomersMoved > 0 ? " " + L["Their {0} customer(s) now belong to {1}.", removed.CustomersMoved, removed.MovedTo ?? ""].Value : "")
            + (removed.HadSignIn ? " " + L["Their sign-in account was removed too."].Value : "");

        return RedirectToPage("Index");
    }

    private static InputModel InputFor(AccountManager manager) => new()
    {
        DisplayName = manager.DisplayName,
        Email = manager.Email,
        Language = manager.Language,
        IsActive = manager.IsActive,
    };

    private async Task<AccountManager?> LoadAsync()
    {
        // The advisor is tracked so the handlers can change and save it; the lists below are read
        // without tracking.
        var manager = await db.AccountManagers.SingleOrDefaultAsync(m => m.Id == Id);
        if (manager is null) return null;

        var now = clock.GetUtcNow();
        SeesAllCustomers = manager.SeesAllCustomers;
        CustomerCount = await db.Customers.CountAsync(c => c.AccountManagerId == manager.Id);

        // Candidates for taking over customers: active advisors only, excluding this one, sorted
        // by name.
        OtherManagers = await db.AccountManagers.AsNoTracking()
            .Where(m => m.IsActive && m.Id != manager.Id)
            .OrderBy(m => m.DisplayName)
            .ToListAsync();

        Account = manager.UserId is null ? null
            : await db.Users.SingleOrDefaultAsync(u => u.Id == manager.UserId);

        // Picks the newest invitation that is neither redeemed, revoked nor expired at the current
        // time; null when none is open.
        OpenInvitation = await db.Invitations.AsNoTracking()
            .Where(i => i.Kind == InvitationKind.Manager && i.AccountManagerId == manager.Id
                        && i.RedeemedAt == null && i.RevokedAt == null && i.ExpiresAt > now)
            .OrderByDescending(i => i.CreatedAt)
            .FirstOrDefaultAsync();

        RememberDeviceAllowed = await remembered.AllowedAsync();
        InvitationLanguage = Languages.Normalize(manager.Language) ?? Languages.Current;
        return manager;
    }

    public class InputModel
    {
        [Required, StringLength(200)]
        [Display(Name = "Name")]
        public string DisplayName { get; set; } = "";

        [Required, EmailAddress, StringLength(320)]
        [Display(Name = "Email address")]
        public string Email { get; set; } = "";

        [Display(Name = "Language")]
        public string? Language { get; set; }

        [Display(Name = "Active")]
        public bool IsActive { get; set; } = true;
    }
}
