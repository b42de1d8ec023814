using CustomerPortal.Services.M365;
using CustomerPortal.Services.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Admin.AccountManagers;

/// <summary>Lists the users of the Microsoft 365 organization with their standing in the portal, and lets an account manager invite them as advisor or take their access away.</summary>
public class Microsoft365UsersModel(HybridIdentityService hybrid, GraphService graph) : AdvisorPageModel(hybrid)
{
    /// <summary>True when Microsoft 365 is set up for reading the users.</summary>
    public bool Configured => graph.CanReadUsers;

    /// <summary>True when the viewing account is the owner, who alone may invite administrators.</summary>
    public bool ViewerIsOwner { get; private set; }

    /// <summary>The users of the page shown.</summary>
    public List<Row> Rows { get; } = [];

    /// <summary>The text that was searched by, shown again in the box.</summary>
    public string Search { get; private set; } = string.Empty;

    /// <summary>The token of the page shown, empty on the first page.</summary>
    public string? PageToken { get; private set; }

    /// <summary>The next page token.</summary>
    public string? NextPage { get; private set; }

    /// <summary>The number of users in the organization, when known.</summary>
    public int? Total { get; private set; }

    /// <summary>Why the list is empty, shown instead of it.</summary>
    public string? NotReady { get; private set; }

    /// <summary>True when the list could not be shown because of the permissions of the app registration.</summary>
    public bool PermissionMissing { get; private set; }

    /// <summary>On a page being shown, loads a page of the organization users.</summary>
    /// <param name="skip">The next page token.</param>
    /// <param name="q">The text to search by.</param>
    /// <returns>The page.</returns>
    public async Task<IActionResult> OnGetAsync(string? skip, string? q)
    {
        await Authorize();
        await LoadAsync(skip, q);
        return Page();
    }

    /// <summary>Puts a user with no portal account in the list of the account managers, invites them by email.</summary>
    /// <param name="userId">The Entra object id of the user.</param>
    /// <param name="skip">The next page token.</param>
    /// <param name="q">The text to search by.</param>
    /// <returns>The page.</returns>
    public async Task<IActionResult> OnPostInviteManagerAsync(Guid userId, string? skip, string? q)
    {
        // Any account manager may invite another account manager. Only administrator invitations
        // need the owner.
        await Authorize(Role.AccountManager);
        return await InviteAsync(userId, skip, q, "m365-users-manager-invited", Role.AccountManager);
    }

    /// <summary>Puts a user with no portal account in the list of the administrators, invites them by email. Only the owner may do that.</summary>
    /// <param name="userId">The Entra object id of the user.</param>
    /// <param name="skip">The next page token.</param>
    /// <param name="q">The text to search by.</param>
    /// <returns>The page.</returns>
    public async Task<IActionResult> OnPostInviteAdminAsync(Guid userId, string? skip, string? q)
    {
        await Authorize(Role.AccountManager);
        // The owner check comes before InviteAsync, so no invitation is sent for a non-owner.
        ForbidUnlessOwner();

        return await InviteAsync(userId, skip, q, "m365-users-admin-invited", Role.Administrator);
    }

    /// <summary>Takes away the access of one of the portal accounts the M365 list shows, an advisor or an administrator.</summary>
    /// <param name="accountId">The account id.</param>
    /// <param name="skip">The next page token.</param>
    /// <param name="q">The text to search by.</param>
    /// <returns>The page and a status message.</returns>
    public async Task<IActionResult> OnPostNoAccessAsync(Guid accountId, string? skip, string? q)
    {
        await Authorize(Role.AccountManager);

        var target = await Account.GetAsync(Conn, accountId);
        // && binds tighter than ||, so this reads as "missing, or neither account manager nor
        // administrator". Accounts with any other role get the same not-found message as a missing
        // one.
        if (target == null || !Equals(target.Role, Role.AccountManager) && !Equals(target.Role, Role.Administrator))
        {
            SetModelError(string.Empty, Str("This account was not found."));
            await LoadAsync(skip, q);
            return Page();
        }

        // Only the owner may turn off an administrator. Any account manager may turn off another
        // account manager.
        if (Equals(target.Role, Role.Administrator)) ForbidUnlessOwner();

        // Owner and break-glass accounts are refused even when the owner asks, so the owner cannot
        // lock themselves out here. This matches the Protected flag set in LoadAsync.
        if (target.IsOwner() || target.IsBreakGlass())
        {
            SetModelError(string.Empty, Str("This account cannot be turned off here."));
            await LoadAsync(skip, q);
            return Page();
        }

        // The account itself is kept and only this role is removed. That is why its companies show
        // No manager rather than losing their link.
        await Account.RemoveRoleAsync(Conn, target.Id, target.Role);

        // Sessions are revoked after the role is removed, so existing sign-ins end as well.
        var sessions = new Sessions(Conn);
        await sessions.RevokeAllAsync(target.Id, "m365-users-no-access-manager", UserId, ClientAddress(),
            "{\"managerAccountId\":" + target.Id.ToString("D").Q() +
            ",\"email\":" + target.Email.Q() + "}");

        TempData["Message"] = Str("The access of {0} has been turned off. {1} is not deleted, so their companies show No manager until someone chooses a new one.", target.Email, target.DisplayName);
        // The redirect carries the page token and search so the list comes back at the same page.
        // The fixed path is used if Url.Page returns null.
        return Redirect(Url.Page("Microsoft365Users", new { skip, q = q ?? string.Empty }) ?? "/Admin/AccountManagers/Microsoft365Users");
    }

    private async Task LoadAsync(string? skip, string? q)
    {
        var viewerId = User.GetId();
        // The viewer counts as owner only when their account is found and is the owner.
        ViewerIsOwner = (await Account.GetAsync(Conn, viewerId))?.IsOwner() == true;
        Search = q?.Trim() ?? string.Empty;

        M365 m365 = new(Options);
        Tokens tokens = new(HttpClientFactory, Options);
        GraphUsers users = new(m365, tokens);

        PagedUsers page;

        try
        {
            page = await users.ListUsersAsync(skip, Search, CancellationToken);
        }
        catch (M365NotConnectedException)
        {
            NotReady = Str("Microsoft 365 is not connected yet, so there is no list of users to show.");
            return;
        }
        catch (InvalidOperationException e) when (Equals(e.Message, "M365UsersPermissionMissing"))
        {
            PermissionMissing = true;
            return;
        }

        // PageToken is set only after the list loaded. On the early returns above it stays null.
        PageToken = skip;

        NextPage = page.NextPage;

        // Open invitations are read once per page, not once per user.
        var invitations = await users.OpenInvitationAddressesAsync(CancellationToken);

        foreach (var user in page.Users)
        {
            // The address is trimmed and lower-cased to match accounts regardless of case. A user
            // with no email never matches an account and shows as CanInvite.
            var account = user.Email == null
                ? null
                : await Conn.Connection().Query<Account>(Account.Sql + " AND lower(a.email) = @email",
                    new
                    {
                        email = user.Email.Trim().ToLower()
                    }).FirstOrDefaultAsync(CancellationToken);

            if (account == null)
            {
                var invitation = user.Email != null && invitations.Contains(user.Email);
                Rows.Add(new Row(user, invitation ? Standing.InvitationOpen : Standing.CanInvite, null, false, null));
            }
            else if (Equals(account.Role, Role.AccountManager))
            {
                Rows.Add(new Row(user, Standing.AccountManager, account.Id, account.IsOwner() || account.IsBreakGlass(),
                    null));
            }
            else if (Equals(account.Role, Role.Administrator))
            {
                Rows.Add(new Row(user, Standing.Administrator, account.Id, account.IsOwner() || account.IsBreakGlass(),
                    null));
            }
            else if (account.Roles.Count > 0)
            {
                Rows.Add(new Row(user, Standing.OtherAccount, account.Id, false, null));
            }
            else
            {
                // An account with no roles left is the only standing that carries a ManagerId, set
                // to its own id.
                Rows.Add(new Row(user, Standing.NoAccess, account.Id, false, account.Id));
            }
        }
    }

    private async Task<IActionResult> InviteAsync(Guid userId, string? skip, string? q, string place, Role role)
    {
        var result = await graph.InviteUserAsync(Conn, HttpClientFactory, userId, HttpContext.GetLanguage(), Url,
            CancellationToken);

        // A null result is handled as NotFound. Every status not listed here falls through to the
        // audit and the success message.
        switch (result?.Status ?? InviteManagerStatus.NotFound)
        {
            case InviteManagerStatus.NotConnected:
            {
                SetModelError(string.Empty, Str("Microsoft 365 is not connected yet, so the invite has not been sent."));
                await LoadAsync(skip, q);
                return Page();
            }
            case InviteManagerStatus.NotFound:
            {
                SetModelError(string.Empty, Str("This user was not found."));
                await LoadAsync(skip, q);
                return Page();
            }
            case InviteManagerStatus.AlreadyAnAccount:
            {
                SetModelError(string.Empty,
                    Str("There is already an account in the portal for this e-mail address."));

                await LoadAsync(skip, q);
                return Page();
            }
        }

        // result cannot be null here, because a null result was turned into NotFound and returned
        // above.
        await Audit("account.managers.invite", place,
            "{\"email\":" + result!.Email.Q() +
            ",\"role\":" + role.ToString().Q() +
            ",\"invitationSent\":" + (result.InvitationSent ? "true" : "false") + "}");

        TempData["Message"] = Str("The invitation for {0} has been sent by e-mail. They choose their own password and sign in with Microsoft 365, or enable the authenticator app having signed in with the password.", result.Email);
        return Redirect(Url.Page("Microsoft365Users", new { skip, q = q ?? string.Empty }) ?? "/Admin/AccountManagers/Microsoft365Users");
    }

    /// <summary>One user from the organization, with the state they have in the portal.</summary>
    public readonly record struct Row(M365Avatar User, Standing Standing, Guid? AccountId, bool Protected, Guid? ManagerId);

    /// <summary>The standing of a user from the M365 list against the portal.</summary>
    public enum Standing
    {
        /// <summary>The account is there, but its access has been taken away.</summary>
        NoAccess,

        /// <summary>The user is already in the list of the account managers.</summary>
        AccountManager,

        /// <summary>The user is already in the list of the administrators.</summary>
        Administrator,

        /// <summary>Another account uses this address.</summary>
        OtherAccount,

        /// <summary>An invitation is already waiting for this address.</summary>
        InvitationOpen,

        /// <summary>There is no account nor invite, an account manager may send one.</summary>
        CanInvite
    }
}
