/*
 * Controls which users see shielded customers, and records changes to a customer's shield.
 * ApplyAsync runs CloseAsync for authenticated Admins or Managers who are not Owners, before the
 * rest of the pipeline. CloseAsync closes the request's AppDbContext shield and stores the user's
 * active account-manager id on it. VisibleToAsync works out the same advisor scope straight from
 * the database, while IsHiddenAsync reads the context's ShieldOpen flag. SetAsync reconciles a
 * customer's shield flag and advisor rows, adds an audit entry, and saves with one
 * SaveChangesAsync call.
 */
using System.Security.Claims;
using CustomerPortal.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Services;

public class CustomerShield(AppDbContext db, AuditLog audit, TimeProvider clock)
{
    public const string HiddenName = "Shielded company";

    /// <summary>
    /// Runs at the tail of auth middleware, on every request.
    /// </summary>
    public static async Task ApplyAsync(HttpContext ctx, Func<Task> next)
    {
        var user = ctx.User;
        // Owner is tested first, so a user who holds Owner as well as Admin or Manager skips
        // CloseAsync. Other users pass on without any change to the context.
        if (user.Identity?.IsAuthenticated == true && !user.IsInRole("Owner")
            && (user.IsInRole("Admin") || user.IsInRole("Manager")))
        {
            var db = ctx.RequestServices.GetRequiredService<AppDbContext>();
            // A missing or non-Guid NameIdentifier claim becomes null, which leaves
            // ShieldAdvisorId null in CloseAsync.
            var userId = Guid.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var g) ? g : (Guid?)null;
            await CloseAsync(db, userId, ctx.RequestAborted);
        }
        await next();
    }

    public static async Task CloseAsync(AppDbContext db, Guid? userId, CancellationToken ct = default)
    {
        db.ShieldOpen = false;
        // Only an active account manager counts. FirstOrDefaultAsync gives null when the user has
        // none, so the shield is closed with no advisor.
        db.ShieldAdvisorId = userId is null ? null : await db.AccountManagers.AsNoTracking()
            .Where(m => m.UserId == userId && m.IsActive)
            .Select(m => (Guid?)m.Id)
            .FirstOrDefaultAsync(ct);
    }

    public static async Task<HashSet<Guid>?> VisibleToAsync(AppDbContext db, Guid? userId, CancellationToken ct = default)
    {
        // We deliberately repeat CloseAsync's lookup instead of reading db.ShieldAdvisorId: the
        // authorisation read must not depend on whether the caller remembered to set the scope,
        // and ShieldAdvisorId can be older than the principal the request is acting as.
        if (userId is null) return [];
        // Owners get null rather than a set, which separates "no restriction" from an empty scope.
        // A user with no active manager record gets an empty set instead.
        if (await db.UserRoles.AnyAsync(ur => ur.UserId == userId
                && db.Roles.Any(r => r.Id == ur.RoleId && r.Name == "Owner"), ct))
            return null;
        var manager = await db.AccountManagers.AsNoTracking()
            .Where(m => m.UserId == userId && m.IsActive)
            .Select(m => (Guid?)m.Id)
            .FirstOrDefaultAsync(ct);
        if (manager is null) return [];

        return (await db.CustomerShieldAdvisors.AsNoTracking()
                .Where(a => a.AccountManagerId == manager)
                .Select(a => a.CustomerId)
                .ToListAsync(ct))
            .ToHashSet();
    }

    /// <summary>
    /// True only when the shield is closed, the customer exists and is shielded with query filters
    /// ignored, and the filtered Customers query still does not return it. An unknown id gives
    /// false.
    /// </summary>
    public async Task<bool> IsHiddenAsync(Guid customerId, CancellationToken ct = default)
        => !db.ShieldOpen && await db.Customers.IgnoreQueryFilters().AnyAsync(c => c.Id == customerId && c.IsShielded, ct)
           && !await db.Customers.AnyAsync(c => c.Id == customerId, ct);

    public Task<List<Guid>> AdvisorsAsync(Guid customerId, CancellationToken ct = default)
        => db.CustomerShieldAdvisors.AsNoTracking()
            .Where(a => a.CustomerId == customerId)
            .Select(a => a.AccountManagerId)
            .ToListAsync(ct);

    /// <summary>
    /// Saves the shield, reconciles the assigned advisors and audits the change.
    /// </summary>
    public async Task SetAsync(Guid customerId, bool shielded, IReadOnlyCollection<Guid> advisors, CancellationToken ct = default)
    {
        // SingleAsync throws when no customer has this id, so nothing is changed or audited.
        var customer = await db.Customers.IgnoreQueryFilters().SingleAsync(c => c.Id == customerId, ct);
        // Unshielding wants no advisors, so every existing advisor row is removed.
        var wanted = shielded ? advisors.Distinct().ToHashSet() : [];

        var existing = await db.CustomerShieldAdvisors.Where(a => a.CustomerId == customerId).ToListAsync(ct);
        var before = existing.Select(a => a.AccountManagerId).ToHashSet();

        // When neither the flag nor the advisor set changes, nothing is written and no audit entry
        // is added.
        if (customer.IsShielded == shielded && before.SetEquals(wanted)) return;

        // Ids in wanted with no AccountManagers row drop out here, so they are neither added nor
        // named in the audit. Inactive managers are not filtered out.
        var managers = await db.AccountManagers.Where(m => wanted.Contains(m.Id))
            .Select(m => new { m.Id, m.DisplayName })
            .ToListAsync(ct);

        var now = clock.GetUtcNow();

        // For example, with before {A,B} and wanted {B,C}, A's row is removed, C's row is added
        // and B's row is kept.
        db.CustomerShieldAdvisors.RemoveRange(existing.Where(a => !wanted.Contains(a.AccountManagerId)));
        db.CustomerShieldAdvisors.AddRange(managers.Where(m => !before.Contains(m.Id)).Select(m => new CustomerShieldAdvisor
        {
            CustomerId = customerId, AccountManagerId = m.Id, CreatedAt = now,
        }));

        var wasShielded = customer.IsShielded;
        customer.IsShielded = shielded;
        customer.UpdatedAt = now;

        audit.Add("customer.shield_changed", customerId, targetType: "customer", targetId: customerId.ToString(),
            detail: new { wasShielded, isShielded = shielded,
                advisors = managers.Select(m => m.DisplayName).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList() });
        await db.SaveChangesAsync(ct);
    }
}
