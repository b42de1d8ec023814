/*
 * Lists the Microsoft 365 users of the client's organization one page at a time and matches each
 * of them by email against the portal's account managers, sign-in accounts, owners and open
 * invitations. From the same list, staff can invite a person as an account manager or
 * administrator, or turn off a staff account. OnGetAsync calls Microsoft 365 only once the
 * Microsoft settings are complete. Each post handler redirects back with the cleaned search and
 * the page token, so the admin returns to the same page of the list.
 */
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.M365;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.AccountManagers;

/// <summary>
/// Everyone with a Microsoft 365 account of the client's organization, and
/// where each of them stands in the portal.
///
/// Find people by typing. Invite someone as an account manager or as an
/// administrator. Switch off the access of a former staff member.
/// </summary>
[Authorize(Policy = "Admin")]
public class Microsoft365UsersModel(
    AppDbContext db,
    UserManager<AppUser> users,
    TenantUsers tenantUsers,
    ManagerInvitations invitations,
    MicrosoftSettingsStore settingsStore,
    CustomerPortal.Services.Localization.LanguageSettings languages,
    AuditLog audit,
    TimeProvider clock,
    StaffAccess staffAccess,
    IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>
    /// Bound from the query key "q" on both get and post. It is cleaned with
    /// TenantUsers.CleanSearch before it is used for a query or put into a redirect.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "q")] public string? Search { get; set; }

    /// <summary>
    /// Continuation token from the "skip" key, passed unchanged to ListAsync. Values longer than
    /// 4096 characters are dropped in every handler.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "skip")] public string? PageToken { get; set; }

    /// <summary>
    /// When false, OnGetAsync stops before any Microsoft 365 call and Rows stays empty.
    /// </summary>
    public bool Configured { get; private set; }
    /// <summary>
    /// Set when Microsoft 365 is not ready or returned an error; the list stays empty.
    /// </summary>
    public string? NotReady { get; private set; }

    /// <summary>The setup script has not been run since this feature was added.</summary>
    public bool PermissionMissing { get; private set; }

    /// <summary>
    /// One row for each user on the current page, in the order ListAsync returned them.
    /// </summary>
    public List<Row> Rows { get; private set; } = [];
    /// <summary>
    /// Token for the following page, sent back later as "skip"; null on the last page.
    /// </summary>
    public string? NextPage { get; private set; }
    public int? Total { get; private set; }

    /// <summary>
    /// Inviting an administrator and turning off an Admin account both require this.
    /// </summary>
    public bool ViewerIsOwner => User.IsInRole("Owner");

    /// <summary>Where a person stands, as the portal sees them.</summary>
    public enum Standing
    {
        /// <summary>
        /// No sign-in account and no open invitation for the email.
        /// </summary>
        CanInvite,
        AccountManager,
        Administrator,
        /// <summary>
        /// No sign-in account yet, but an invitation for the email that is not redeemed, not
        /// revoked and not expired.
        /// </summary>
        InvitationOpen,
        /// <summary>
        /// A sign-in account exists whose type is neither Admin nor Manager, for example a customer
        /// account using the same email.
        /// </summary>
        OtherAccount,
        /// <summary>
        /// An Admin or Manager account exists for the email but is inactive.
        /// </summary>
        NoAccess
    }

    /// <summary>
    /// ManagerId and AccountId come from an email match. Protected marks owners and the emergency
    /// account, which cannot be turned off.
    /// </summary>
    public sealed record Row(
        TenantUser User,
        Standing Standing,
        Guid? ManagerId,
        Guid? AccountId = null,
        bool Protected = false);

    /// <summary>
    /// Clears the search, checks the settings, reads one page from Microsoft 365 and builds the
    /// rows. Each Microsoft 365 failure ends the handler early with an empty list.
    /// </summary>
    public async Task OnGetAsync(CancellationToken ct)
    {
        Search = TenantUsers.CleanSearch(Search);
        // A continue link is a few bytes. Anything bigger is a typed URL.
        if (PageToken is { Length: > 4096 })
        {
            PageToken = null;
        }
        Configured = (await settingsStore.GetAsync(ct)).IsComplete;
        if (!Configured)
        {
            return;
        }
        TenantUserPage page;
        try
        {
            page = await tenantUsers.ListAsync(Search, PageToken, ct);
        }
        catch (GraphNotReadyException ex)
        {
            NotReady = ex.Message;
            return;
        }
        catch (TenantUsersDeniedException)
        {
            PermissionMissing = true;
            return;
        }
        catch (GraphException ex)
        {
            // Any other Microsoft 365 error is shown with its own message inside a localized
            // sentence.
            NotReady = L["Microsoft 365 did not return the users: {0}", ex.Message].Value;
            return;
        }
        NextPage = page.NextPage;
        Total = page.Total;
        Rows = await StandingsAsync(page.Users, ct);
    }

    /// <summary>
    /// Both invite handlers share InviteAsync and differ only in the asAdmin flag.
    /// </summary>
    public Task<IActionResult> OnPostInviteManagerAsync(Guid userId, CancellationToken ct) => InviteAsync(userId, asAdmin: false, ct);

    public Task<IActionResult> OnPostInviteAdminAsync(Guid userId, CancellationToken ct) => InviteAsync(userId, asAdmin: true, ct);

    /// <summary>
    /// Runs its checks in order: role, id, Microsoft 365 lookup, email, existing account, open
    /// invitation. Only then does it branch by role. Every failure sets TempData["Error"] and
    /// redirects back.
    /// </summary>
    private async Task<IActionResult> InviteAsync(Guid userId, bool asAdmin, CancellationToken ct)
    {
        // Only an owner gives away the portal's supreme role (ADR-0013).
        if (asAdmin && !ViewerIsOwner)
        {
            // Runs before any lookup, so a non-owner causes no Microsoft 365 call.
            return Forbid();
        }
        var back = RedirectToPage(new
        {
            q = TenantUsers.CleanSearch(Search),
            skip = PageToken is { Length: <= 4096 } ? PageToken : null
        });

        // An empty id gets the same message as an unknown user and causes no Microsoft 365 call.
        if (userId == Guid.Empty)
        {
            TempData["Error"] = L["This user was not found in Microsoft 365, or their account is disabled."].Value;
            return back;
        }
        TenantUser? person;
        try
        {
            person = await tenantUsers.GetAsync(userId, ct);
        }
        catch (GraphNotReadyException ex)
        {
            TempData["Error"] = ex.Message;
            return back;
        }
        catch (TenantUsersDeniedException)
        {
            TempData["Error"] = L["The portal may not read the users of your Microsoft 365 organization yet. Run the setup script again from Settings > Microsoft 365; it adds the User.Read.All permission."].Value;
            return back;
        }
        catch (GraphException ex)
        {
            TempData["Error"] = L["Microsoft 365 did not return the users: {0}", ex.Message].Value;
            return back;
        }
        if (person is null)
        {
            TempData["Error"] = L["This user was not found in Microsoft 365, or their account is disabled."].Value;
            return back;
        }
        var email = person.Email.Trim();
        // A rough check only: "a@b" passes, while an empty address or one of more than 320
        // characters is refused.
        if (email.Length > 320 || !email.Contains('@'))
        {
            TempData["Error"] = L["This user has no usable email address in Microsoft 365."].Value;
            return back;
        }
        // Any existing sign-in account with this email stops the invitation, whatever its type.
        if (await users.FindByEmailAsync(email) is not null)
        {
            TempData["Error"] = L["An account with this email address already exists."].Value;
            return back;
        }

        var lower = email.ToLowerInvariant();
        // SingleOrDefaultAsync throws if two account managers share the same lowercased email.
        var manager = await db.AccountManagers.SingleOrDefaultAsync(m => m.Email.ToLower() == lower, ct);
        var now = clock.GetUtcNow();
        // An invitation counts as open when it is not redeemed, not revoked and expires after now,
        // the same rule StandingsAsync uses.
        var pending = await db.Invitations
            .AsNoTracking()
            .Where(i => i.Email.ToLower() == lower
                        && i.RedeemedAt == null
                        && i.RevokedAt == null
                        && i.ExpiresAt > now)
            .ToListAsync(ct);
        if (pending.Count > 0)
        {
            TempData["Error"] = L["{0} already has an open invitation.", email].Value;
            return back;
        }

        // Display names longer than 200 characters are cut, for example 250 characters become the
        // first 200.
        var displayName = Truncate(person.DisplayName.Trim(), 200);
        SentInvitation sent;
        if (asAdmin)
        {
            if (manager is not null)
            {
                // The same email is one person (ADR-0014): an existing
                // account manager is not invited a second time as administrator.
                TempData["Error"] = L["{0} is already an advisor.", email].Value;
                return back;
            }
            // There is no account manager record whose language could be used, so the default
            // language is passed.
            sent = await invitations.InviteAdminAsync(
                email,
                displayName,
                await languages.DefaultAsync(ct),
                CurrentUserId(),
                Request,
                sendEmail: true,
                ct);
            await audit.WriteAsync("admin.invited_from_m365", null, "Invitation", sent.Invitation.Id.ToString(),
                new { MicrosoftUserId = person.Id, Account = email }, ct: ct);
        }
        else
        {
            if (manager is not null && !manager.IsActive)
            {
                TempData["Error"] = L["Make the advisor active first."].Value;
                return back;
            }
            // Covers a manager already linked to an account whose email differs from this one,
            // which the email check above would not find.
            if (manager?.UserId is not null)
            {
                TempData["Error"] = L["This advisor already has a sign-in account."].Value;
                return back;
            }
            if (manager is null)
            {
                // The Microsoft 365 user is added to the list of account
                // managers before the invitation goes out.
                manager = new AccountManager
                {
                    Id = Guid.NewGuid(),
                    DisplayName = displayName,
                    Email = email,
                    IsActive = true,
                    CreatedAt = now,
                    UpdatedAt = now
                };
                // The new manager is saved before InviteManagerAsync is called.
                db.AccountManagers.Add(manager);
                audit.Add("account_manager.created", null, "AccountManager", manager.Id.ToString(),
                    new { manager.DisplayName, manager.Email, manager.IsActive, manager.Language });
                await db.SaveChangesAsync(ct);
            }
            // The invitation uses the manager's own language through languages.ForAsync.
            sent = await invitations.InviteManagerAsync(
                manager,
                null,
                await languages.ForAsync(ct, manager.Language),
                CurrentUserId(),
                Request,
                sendEmail: true,
                ct);
            await audit.WriteAsync("account_manager.invited_from_m365", null, "AccountManager", manager.Id.ToString(),
                new { MicrosoftUserId = person.Id, Account = email }, ct: ct);
        }

        TempData["Message"] = L["{0} is invited and gets the invitation by email. You can also send this link yourself. It works once and is shown only now:", email].Value;
        // The link is kept in TempData for the page after the redirect only.
        TempData["Link"] = sent.Link;
        return back;
    }

    /// <summary>
    /// Switches off the access of a staff account: the account manager is made
    /// inactive, the account is locked and signed out everywhere.
    /// </summary>
    public async Task<IActionResult> OnPostNoAccessAsync(Guid accountId, CancellationToken ct)
    {
        // Checks run in order: the account is a staff account, it is not protected, and the
        // viewer's role allows it. Then the linked manager is made inactive and the account is
        // locked and deactivated.
        var back = RedirectToPage(new
        {
            q = TenantUsers.CleanSearch(Search),
            skip = PageToken is { Length: <= 4096 } ? PageToken : null
        });
        var account = await users.FindByIdAsync(accountId.ToString());
        // Customer accounts, and accounts tied to a customer, are reported as not found.
        if (account is null || account.UserType == UserType.Customer || account.CustomerId is not null)
        {
            TempData["Error"] = L["This account was not found."].Value;
            return back;
        }
        var roles = await users.GetRolesAsync(account);
        var settings = await staffAccess.GetAsync(ct);
        // ADR-0013: the owner and the emergency account are never taken away
        // by one click, and nobody takes away one's own access here either.
        if (roles.Contains("Owner") || account.Id == settings.BreakGlassUserId || account.Id == CurrentUserId())
        {
            TempData["Error"] = L["The owner and the emergency account cannot be turned off here."].Value;
            return back;
        }
        // This comes after the protected check, so the owner, the emergency account and the
        // viewer's own account get the message and not a 403.
        if (roles.Contains("Admin") && !ViewerIsOwner)
        {
            return Forbid();
        }

        // The account manager is found through its UserId link, not by email.
        var manager = await db.AccountManagers.SingleOrDefaultAsync(m => m.UserId == account.Id, ct);
        var withoutAdvisor = 0;
        // The non-archived companies are counted before the manager is made inactive. The number
        // is recorded in the audit entry and shown in the message.
        if (manager is not null && manager.IsActive)
        {
            // The companies of this account manager now show as "No advisor".
            withoutAdvisor = await db.Customers.CountAsync(
                c => c.AccountManagerId == manager.Id && c.Status != CustomerStatus.Archived, ct);
            manager.IsActive = false;
            manager.UpdatedAt = clock.GetUtcNow();
            audit.Add("account_manager.updated", null, "AccountManager", manager.Id.ToString(),
                new
                {
                    Before = new { Active = true },
                    After = new { Active = false },
                    Reason = "Microsoft 365 users: no access",
                    WithoutAdvisor = withoutAdvisor
                });
            await db.SaveChangesAsync(ct);
        }
        // Skipped when the account is already inactive, so a repeated click changes nothing more.
        if (account.IsActive)
        {
            account.IsActive = false;
            // A lockout end of DateTimeOffset.MaxValue keeps the account locked out indefinitely.
            account.LockoutEnd = DateTimeOffset.MaxValue;
            await users.UpdateAsync(account);
            // Changing the security stamp makes existing sign-in cookies fail their next stamp
            // validation, which signs the person out on every device.
            await users.UpdateSecurityStampAsync(account);
            await audit.WriteAsync("user.deactivated", null, "AppUser", account.Id.ToString(),
                new { account.Email, RemovedBy = "Microsoft 365 users: no access" }, ct: ct);
        }

        TempData["Message"] = withoutAdvisor > 0
            ? L["{0} has no access any more and is signed out everywhere. {1} company(ies) now show \"No advisor\": choose a new advisor there.", account.Email ?? "", withoutAdvisor].Value
            : L["{0} has no access any more and is signed out everywhere.", account.Email ?? ""].Value;
        return back;
    }

    /// <summary>
    /// Loads account managers, accounts and open invitations in one query each, filtered by this
    /// page's emails. It also loads the owners and the emergency account id, then classifies each
    /// person in memory.
    /// </summary>
    private async Task<List<Row>> StandingsAsync(IReadOnlyList<TenantUser> people, CancellationToken ct)
    {
        // Duplicates are removed so the IN lists in the queries stay short.
        var emails = people.Select(p => p.Email.ToLowerInvariant()).Distinct().ToList();
        var now = clock.GetUtcNow();
        var managers = await db.AccountManagers
            .AsNoTracking()
            .Where(m => emails.Contains(m.Email.ToLower()))
            .Select(m => new { Email = m.Email.ToLower(), m.Id, HasAccount = m.UserId != null })
            .ToListAsync(ct);
        var accounts = await db.Users
            .AsNoTracking()
            .Where(u => u.Email != null && emails.Contains(u.Email.ToLower()))
            .Select(u => new { Email = u.Email!.ToLower(), u.UserType, u.Id, u.IsActive })
            .ToListAsync(ct);
        var owners = (await users.GetUsersInRoleAsync("Owner")).Select(u => u.Id).ToHashSet();
        var breakGlass = (await staffAccess.GetAsync(ct)).BreakGlassUserId;
        var invited = await db.Invitations
            .AsNoTracking()
            .Where(i => emails.Contains(i.Email.ToLower())
                        && i.RedeemedAt == null
                        && i.RevokedAt == null
                        && i.ExpiresAt > now)
            .Select(i => i.Email.ToLower())
            .ToListAsync(ct);

        return people.Select(p =>
        {
            var email = p.Email.ToLowerInvariant();
            // If several records share the lowercased email, the first one found is used.
            var manager = managers.FirstOrDefault(m => m.Email == email);
            var account = accounts.FirstOrDefault(a => a.Email == email);
            // An active Admin account gives Administrator and an inactive Manager account gives
            // NoAccess. Without an account, an open invitation gives InvitationOpen and otherwise
            // CanInvite.
            var standing = account switch
            {
                { IsActive: true, UserType: UserType.Admin } => Standing.Administrator,
                { IsActive: true, UserType: UserType.Manager } => Standing.AccountManager,
                { IsActive: false, UserType: UserType.Admin or UserType.Manager } => Standing.NoAccess,
                null when invited.Contains(email) => Standing.InvitationOpen,
                null => Standing.CanInvite,
                _ => Standing.OtherAccount
            };
            return new Row(
                p,
                standing,
                manager?.Id,
                account?.Id,
                Protected: account is not null && (owners.Contains(account.Id) || account.Id == breakGlass));
        }).ToList();
    }

    /// <summary>
    /// Cuts a text to at most the given number of characters.
    /// </summary>
    private static string Truncate(string text, int length) =>
        text.Length <= length ? text : text[..length];

    /// <summary>
    /// Throws if the NameIdentifier claim is missing or is not a GUID.
    /// </summary>
    private Guid CurrentUserId() => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
}
