/*
 * Deletes an advisor and their linked login account as one transaction. If the advisor still has
 * customers, an active advisor other than the one being deleted must take them over, or the call
 * returns a localized message and changes nothing. Otherwise each customer is moved, audited and
 * announced to the new advisor. Pending mail linked to the advisor is cancelled, the advisor's
 * invitations are removed, then the advisor row and the identity user are deleted. Problems before
 * the transaction starts come back in the Blocked half of the tuple; a failed identity deletion
 * throws instead.
 */
using CustomerPortal.Data;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services;

/// <summary>Removes an account advisor and reassigns the customers they managed.</summary>
public class AccountManagerRemoval
{
    private readonly AppDbContext _db;
    private readonly UserManager<AppUser> _users;
    private readonly AuditLog _audit;
    private readonly Notifier _notifier;
    private readonly TimeProvider _clock;
    private readonly IStringLocalizer<SharedResource> _localizer;

    public AccountManagerRemoval(AppDbContext db, UserManager<AppUser> users, AuditLog audit,
        Notifier notifier, TimeProvider clock, IStringLocalizer<SharedResource> L)
    {
        _db = db;
        _users = users;
        _audit = audit;
        _notifier = notifier;
        _clock = clock;
        _localizer = L;
    }

    /// <summary>
    /// Deletes <paramref name="managerId"/>, moving their customers to <paramref name="moveCustomersTo"/>.
    /// The reassignment is the whole point of the action, so it cannot be skipped: with customers attached,
    /// the caller must pick who inherits them.
    /// </summary>
    public async Task<(RemovedAccountManager? Removed, string? Blocked)> DeleteAsync(
        Guid managerId, Guid? moveCustomersTo, CancellationToken ct = default)
    {
        var manager = await _db.AccountManagers.SingleOrDefaultAsync(m => m.Id == managerId, ct);
        if (manager == null)
            return (null, _localizer["Advisor not found."].Value);

        var customers = await _db.Customers.Where(c => c.AccountManagerId == managerId).ToListAsync(ct);
        AccountManager? target = null;

        if (customers.Count > 0)
        {
            // Passing the advisor's own id, an unknown id or an inactive advisor all leave target
            // null, so the call is blocked. With no customers, moveCustomersTo is ignored.
            if (moveCustomersTo.HasValue && moveCustomersTo.Value != managerId)
                target = await _db.AccountManagers.SingleOrDefaultAsync(m => m.Id == moveCustomersTo.Value && m.IsActive, ct);
            if (target == null)
                return (null, _localizer["{0} has {1} customer(s). Choose the advisor who takes them over.",
                    manager.DisplayName, customers.Count].Value);
        }

        // Disposing an uncommitted transaction rolls it back, so an exception anywhere below
        // (including the identity failure) undoes the reassignments, cancellations and deletions.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        var now = _clock.GetUtcNow();
        foreach (var c in customers)
        {
            // target is non-null here because the loop only runs when customers exist, and that
            // path returned unless a target was found.
            c.AccountManagerId = target!.Id;
            c.UpdatedAt = now;
            _audit.Add("customer.updated", c.Id, "Customer",
                c.Id.ToString(),
                new
                {
                    Before = new Dictionary<string, string> { ["Advisor"] = manager.DisplayName },
                    After = new Dictionary<string, string> { ["Advisor"] = target!.DisplayName }
                });
            await _notifier.QueueAsync(c, target!.Id, "customer moved to you",
                [$"Name: {c.DisplayName}", $"Previous advisor: {manager.DisplayName} (deleted)"], ct);
        }

        // Anything tied to the advisor that has not been sent yet describes a manager who will no longer
        // exist; cancel it first so a still-queued invitation mail can't go out afterwards.
        var invitationIds = await _db.Invitations.Where(i => i.AccountManagerId == managerId).Select(i => i.Id).ToListAsync(ct);
        // Only pending mail linked to one of this advisor's invitations is cancelled. Its body is
        // cleared as well.
        foreach (var m in (await _db.EmailOutbox.Where(m => m.Status == EmailStatus.Pending
                                                            && m.RelatedInvitationId != null
                                                            && invitationIds.Contains(m.RelatedInvitationId.Value)).ToListAsync(ct)))
        {
            m.Status = EmailStatus.Cancelled;
            m.BodyText = "";
            m.LastError = "Advisor deleted before the invitation was sent.";
        }
        // Mail addressed to the advisor's email is limited to rows created before the timestamp
        // taken above and not linked to an invitation, so the invitation mail handled just above
        // is not matched twice.
        foreach (var m in (await _db.EmailOutbox.Where(m => m.Status == EmailStatus.Pending
                                                            && m.To == manager.Email
                                                            && m.RelatedInvitationId == null
                                                            && m.CreatedAt < now).ToListAsync(ct)))
        {
            m.Status = EmailStatus.Cancelled;
            m.LastError = "Advisor deleted before the email was sent.";
        }
        // ExecuteDeleteAsync runs its SQL at once and bypasses the change tracker. The tracked
        // outbox and customer changes are therefore saved first, inside the same transaction.
        await _db.SaveChangesAsync(ct);

        await _db.Invitations.Where(i => i.AccountManagerId == managerId).ExecuteDeleteAsync(ct);

        var user = manager.UserId.HasValue ? await _users.FindByIdAsync(manager.UserId.Value.ToString()) : null;
        // The user is loaded before the link is cleared, because the id is needed after the
        // advisor row is gone.
        manager.UserId = null;
        _db.AccountManagers.Remove(manager);
        await _db.SaveChangesAsync(ct);
        if (user != null)
        {
            // Deleting the identity user happens after the advisor row is saved. A failure throws,
            // and the transaction is never committed.
            var identityResult = await _users.DeleteAsync(user);
            if (!identityResult.Succeeded)
                throw new InvalidOperationException(
                    $"Account {user.Email} could not be deleted: {string.Join("; ", identityResult.Errors.Select(e => e.Description))}");
        }

        // Moved is null when the advisor had no customers. This entry is saved by the final
        // SaveChangesAsync before commit.
        _audit.Add("account_manager.deleted", null, "AccountManager", managerId.ToString(),
            new { manager.DisplayName, manager.Email, Moved = target?.DisplayName, Customers = customers.Count, HadAccount = user != null });
        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);

        return (new RemovedAccountManager(manager.DisplayName, customers.Count, target?.DisplayName, user != null), null);
    }
}
