using System.Security.Cryptography;
using System.Text;
using CustomerPortal.Data;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Licensing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services;

/// <summary>
/// Invitation links.
///
/// The database holds <b>only a hash</b> of the token. The raw token goes into the
/// email and nowhere else; it is returned by CreateAsync exactly once so the caller
/// can build the link. All lifetime and intent checks — expired, revoked, used,
/// customer suspended — are evaluated on the stored row, not on what the link claims.
///
/// Redeeming is the interesting part: it creates the account, the matching role
/// and the links that belong to the invitation's kind, and must do that atomically
/// while refusing to accept the same link twice (ExecuteUpdateAsync’s guarded
/// update). If anything fails after the guarded update, the transaction rolls
/// back, so the link stays usable.
/// </summary>
public class InvitationService(
    AppDbContext db,
    UserManager<AppUser> users,
    AuditLog audit,
    TimeProvider clock,
    IOptions<PortalOptions> options,
    IStringLocalizer<SharedResource> L,
    RestrictedMode restricted)
{
    /// <summary>One message for "this link won't work" — whatever the actual reason.</summary>
    public const string InvalidInvitationMessage =
        "This invitation link is not valid. It may have expired, been used already, or been withdrawn. Please ask for a new invitation.";

    /// <summary>
    /// 32 random bytes give 256 bits of entropy; Base64Url keeps the token safe in a URL path
    /// without escaping.
    /// </summary>
    public static string NewToken()
        => WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Only this hash is stored; lookups hash the presented token and compare, so the database
    /// alone cannot rebuild a link.
    /// </summary>
    public static string HashToken(string token)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <param name="accountManagerId">Optional: assign the unit to this advisor from day one.</param>
    /// <param name="createdBy">The admin or advisor who sent the invitation — for the audit trail.</param>
    public async Task<CreatedInvitation> CreateAsync(
        InvitationKind kind, Guid? customerId, string email, string displayName, Guid createdBy,
        Guid? accountManagerId = null, string? language = null, CancellationToken ct = default,
        Guid? personId = null, bool stakeholderOnly = false, Guid? externalContactId = null)
    {
        // Each kind requires its own target; these checks run before the restriction check and
        // before anything is written.
        if (kind == InvitationKind.External && externalContactId is null)
            throw new ArgumentException("An external relation's invitation needs the relation.", nameof(externalContactId));
        if (kind == InvitationKind.Customer && customerId is null)
            throw new ArgumentException("A customer invitation needs a customer.", nameof(customerId));
        if (kind == InvitationKind.Manager && accountManagerId is null)
            throw new ArgumentException("A manager invitation needs an advisor.", nameof(accountManagerId));

        // New client access (customer / external) is a *new* customer user: refuse it past the limit.
        if (kind is InvitationKind.Customer or InvitationKind.External)
            await restricted.EnsureAllowedAsync(RestrictedAction.Invitation, ct);

        // Forget what the controller sent if it doesn't fit the kind.
        if (kind != InvitationKind.Customer) customerId = null;
        // Ids that do not match the kind are dropped so the stored row never carries a stray
        // customer or advisor.
        if (kind != InvitationKind.Manager) accountManagerId = null;

        // One timestamp serves both CreatedAt and ExpiresAt, so the lifetime is exactly
        // InvitationLifetimeHours, e.g. 72 hours after creation.
        var now = clock.GetUtcNow();
        // The raw token lives only in memory and in the returned CreatedInvitation; only its hash
        // is persisted.
        var token = NewToken();

        var invitation = new Invitation
        {
            Id = Guid.NewGuid(),
            Kind = kind,
            CustomerId = customerId,
            AccountManagerId = accountManagerId,
            ExternalContactId = kind == InvitationKind.External ? externalContactId : null,
            Email = email.Trim(),
            DisplayName = displayName.Trim(),
            Language = Languages.Normalize(language) ?? Languages.Current,
            PersonId = kind == InvitationKind.Customer ? personId : null,
            // Portal access is optional (relations always without).
            StakeholderOnly = kind == InvitationKind.Customer && personId.HasValue && stakeholderOnly,
            TokenHash = HashToken(token),
            CreatedByUserId = createdBy,
            CreatedAt = now,
            ExpiresAt = now.AddHours(options.Value.InvitationLifetimeHours)
        };
        // Tracked only; nothing is written until SaveChangesAsync, which stores the invitation and
        // its audit entry together.
        db.Invitations.Add(invitation);

        audit.Add("invitation.created", customerId, nameof(Invitation), invitation.Id.ToString(),
            new { invitation.Email, Kind = kind.ToString(), invitation.ExpiresAt, invitation.StakeholderOnly });

        await db.SaveChangesAsync(ct);
        // This is the one place the raw token leaves the service.
        return new CreatedInvitation(invitation, token);
    }

    /// <summary>
    /// Whether this link was already redeemed. FindOpenAsync also answers “false” for an
    /// accepted link — so a page that needs to tell those two apart (“signed in already” vs
    /// “not valid any more”) asks this only in that case. The token hash is the whole credential.
    /// </summary>
    public async Task<bool> WasUsedAsync(string? token, CancellationToken ct = default)
    {
        // The length cap skips hashing oversized input; NewToken produces 43 characters, so
        // genuine tokens always pass.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 100) return false;
        var hash = HashToken(token);
        return await db.Invitations.AnyAsync(i => i.TokenHash == hash && i.RedeemedAt != null, ct);
    }

    /// <summary>The invitation behind a token, if it is still open. Read-only — for showing the accept page.</summary>
    public async Task<Invitation?> FindOpenAsync(string? token, CancellationToken ct = default)
    {
        // Same bounds as WasUsedAsync; empty, whitespace or overlong tokens never reach the
        // database.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 100) return null;

        var hash = HashToken(token);
        var invitation = await db.Invitations
            .Include(i => i.Customer)
            .SingleOrDefaultAsync(i => i.TokenHash == hash, ct);

        // Expiry, revocation and redemption are judged from the stored row and the current clock,
        // never from the link itself.
        if (invitation is null || !invitation.IsOpen(clock.GetUtcNow())) return null;

        // A suspended unit can’t take new users — the admin must reinstate it first.
        if (invitation.Kind == InvitationKind.Customer && invitation.Customer?.Status != CustomerStatus.Active) return null;

        // A manager invitation needs its advisor record still active and not yet linked to an account.
        if (invitation.Kind == InvitationKind.Manager
            && !await db.AccountManagers.AnyAsync(m => m.Id == invitation.AccountManagerId && m.IsActive && m.UserId == null, ct))
            return null;
        // External invitations are never reported open here, so they cannot be accepted through
        // this path.
        if (invitation.Kind == InvitationKind.External) return null;   // One portal user per relation, no re-link
        return invitation;
    }

    /// <summary>
    /// Redeem an invitation: create the account, its role and the links that belong to its kind.
    ///
    /// The guarded ExecuteUpdateAsync is what makes this race-safe and single-use: a
    /// link can be redeemed once, by one request. Everything after it happens inside
    /// a transaction, so a failed account creation (e.g. a password that fails policy)
    /// rolls the invitation back to “redeemable” — the customer can simply try again.
    /// </summary>
    public async Task<RedeemResult> RedeemAsync(string? token, string password, CancellationToken ct = default)
    {
        // Reuses the open check, including kind-specific rules; any reason for refusal yields the
        // same generic message.
        var invitation = await FindOpenAsync(token, ct);
        if (invitation is null)
        {
            // The reason is deliberately not distinguished, matching the single message shown to
            // the user.
            await audit.WriteAsync("invitation.rejected", meta: new { reason = "invalid, expired, used or revoked" }, ct: ct);
            return RedeemResult.Fail([L[InvalidInvitationMessage].Value]);
        }

        // Checked before claiming the link, so an existing address never consumes the invitation.
        if (await users.FindByEmailAsync(invitation.Email) is not null)
            return RedeemResult.Fail([L["An account with this email address already exists. Please sign in instead."].Value]);

        // Everything from the claim onward runs in one transaction so a failure at any step leaves
        // no half-created account and no consumed link.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        var now = clock.GetUtcNow();
        // The guarded update claims the row only if it is still unredeemed, unrevoked and
        // unexpired at this instant; the row count, not the earlier FindOpenAsync check, decides
        // which of two concurrent requests wins.
        var claimed = await db.Invitations
            .Where(i => i.Id == invitation.Id && i.RedeemedAt == null && i.RevokedAt == null && i.ExpiresAt > now)
            .ExecuteUpdateAsync(s => s.SetProperty(i => i.RedeemedAt, now), ct);

        // Returning here disposes the transaction without commit, so nothing written inside it
        // survives.
        if (claimed != 1)
        {
            // Lost the race to another redemption of the same link.
            return RedeemResult.Fail([L[InvalidInvitationMessage].Value]);
        }

        // The user type and role follow the invitation's kind; any kind not listed falls back to
        // Customer.
        var user = new AppUser
        {
            Id = Guid.NewGuid(),
            UserName = invitation.Email,
            Email = invitation.Email,
            EmailConfirmed = true,   // the inbox receiving the link is the verification
            DisplayName = invitation.DisplayName,
            UserType = invitation.Kind switch
            {
                InvitationKind.Admin => UserType.Admin,
                InvitationKind.Manager => UserType.Manager,
                InvitationKind.External => UserType.External,
                _ => UserType.Customer
            },
            CustomerId = invitation.Kind == InvitationKind.Customer ? invitation.CustomerId : null,
            Language = Languages.Normalize(invitation.Language) ?? Languages.Current,
            PersonId = invitation.Kind == InvitationKind.Customer ? invitation.PersonId : null,
            StakeholderOnly = invitation.Kind == InvitationKind.Customer && invitation.StakeholderOnly,
            CreatedAt = now,
            LockoutEnabled = true
        };

        var created = await users.CreateAsync(user, password);
        if (!created.Succeeded)
        {
            // Rolling back undoes the RedeemedAt claim, so a password that fails policy leaves the
            // link redeemable for another attempt.
            await tx.RollbackAsync(ct);
            // The invitation claim is rolled back with the transaction, so the customer can try
            // again with a different password. Detach whatever the failed CreateAsync tracked.
            db.ChangeTracker.Clear();
            // Identity's own error descriptions are returned so the page can show what the
            // password lacked.
            return new RedeemResult(false, null, created.Errors.Select(e => e.Description).ToList());
        }

        // Runs after creation succeeded and before the commit, so a role is never committed
        // without its user.
        await users.AddToRoleAsync(user, invitation.Kind switch
        {
            InvitationKind.Admin => "Admin",
            InvitationKind.Manager => "Manager",
            InvitationKind.External => "External",
            _ => "Customer"
        });

        // An advisor invitation links the advisor record to the new account, so the
        // data reaches them from the moment they sign in.
        if (invitation.Kind == InvitationKind.Manager)
        {
            // Atomic with the user’s existence: refuses rather than overwriting.
            var linked = await db.AccountManagers
                .Where(m => m.Id == invitation.AccountManagerId && m.UserId == null)
                .ExecuteUpdateAsync(s => s.SetProperty(m => m.UserId, user.Id), ct);
            // Zero rows means the advisor record was linked or removed since FindOpenAsync;
            // rolling back keeps the invitation unclaimed and creates no account.
            if (linked != 1)
            {
                await tx.RollbackAsync(ct);
                db.ChangeTracker.Clear();
                return RedeemResult.Fail([L[InvalidInvitationMessage].Value]);
            }
        }

        // An external partner logs in but sees nothing until each relation points at
        // the account — the relation is the sharing control.
        if (invitation.Kind == InvitationKind.External)
        {
            var linked = await db.ExternalContacts
                .Where(e => e.Id == invitation.ExternalContactId && e.UserId == null)
                .ExecuteUpdateAsync(s => s.SetProperty(e => e.UserId, user.Id), ct);
            // Zero rows means the relation already has a portal user or no longer exists; the
            // whole redemption, including the new account, is undone.
            if (linked != 1)
            {
                await tx.RollbackAsync(ct);
                db.ChangeTracker.Clear();
                return RedeemResult.Fail([L[InvalidInvitationMessage].Value]);
            }

            // The invitation was addressed to this relation, so its secure messages
            // are this account's the moment it is linked.
            await db.SecureMessageRecipients
                .Where(r => r.ExternalContactId == invitation.ExternalContactId && r.UserId == null)
                .ExecuteUpdateAsync(s => s.SetProperty(r => r.UserId, user.Id), ct);
        }

        // Set after account creation because the user id exists only now; it shares the
        // transaction with the claim, so both persist or neither.
        await db.Invitations.Where(i => i.Id == invitation.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(i => i.RedeemedByUserId, user.Id), ct);

        // Record the newcomer's membership of the customer.
        if (invitation.Kind == InvitationKind.Customer && invitation.CustomerId is { } redeemedFor)
            await MembershipStore.RedeemedAsync(db, audit, invitation, user, now, ct);

        // Record the redemption, and the link to the invited person, on the user's own audit row.
        audit.Add("invitation.redeemed", invitation.CustomerId, nameof(Invitation), invitation.Id.ToString(),
            new { invitation.Email }, user.Id, user.Email);
        PersonAccounts.AuditLinkedByInvitation(audit, invitation, user);

        // Audit rows and membership changes added to the context are flushed inside the
        // transaction, so they commit together with the account and links.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        return new RedeemResult(true, user, []);
    }

    /// <summary>Withdraw an invitation that has not been redeemed yet.</summary>
    public async Task<bool> RevokeAsync(Guid invitationId, CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        var invitation = await db.Invitations.SingleOrDefaultAsync(i => i.Id == invitationId, ct);
        // Unknown, expired, revoked or redeemed invitations are refused, so revoking twice returns
        // false the second time.
        if (invitation is null || !invitation.IsOpen(now)) return false;

        invitation.RevokedAt = now;

        // Don't leave the invitation email queued for send — it would go out after the
        // withdrawal. The token in it is dead for security already; this keeps
        // the retry machinery from ever sending a withdrawn email.
        var queued = await db.EmailOutbox
            .Where(m => m.RelatedInvitationId == invitationId && m.Status == EmailStatus.Pending)
            .ToListAsync(ct);
        foreach (var pending in queued)
        {
            // Only pending messages are cancelled; mail already sent or failed is left unchanged.
            pending.Status = EmailStatus.Cancelled;
            // Clearing the body removes the copy of the link from the outbox.
            pending.BodyText = "";
            pending.LastError = L["Invitation withdrawn before it was sent."];
        }

        audit.Add("invitation.revoked", invitation.CustomerId, nameof(Invitation), invitation.Id.ToString(),
            new { invitation.Email });
        // The revocation, the cancelled emails and the audit entry are saved in one call.
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Build the public accept link for a freshly created token.</summary>
    public string BuildLink(HttpRequest request, string token)
        => new PortalLinks(options).Build(request, "/Invite/" + token);
}
