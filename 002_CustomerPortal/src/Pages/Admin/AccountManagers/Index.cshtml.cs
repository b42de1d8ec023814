/*
 * Builds the admin list of account managers, sorted by display name, in one no-tracking query.
 * Each row counts the customers assigned to the manager, says whether a linked user exists and is
 * active, and flags a pending invitation. Photo display depends on whether the Microsoft settings
 * are complete.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.M365;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.AccountManagers;

[Authorize(Policy = "Admin")]
public class IndexModel(AppDbContext db, MicrosoftSettingsStore microsoft, TimeProvider clock) : PageModel
{
    private readonly AppDbContext db = db;
    private readonly MicrosoftSettingsStore microsoft = microsoft;
    private readonly TimeProvider clock = clock;

    public List<Row> Managers { get; private set; } = [];

    public bool PhotosAvailable { get; private set; }

    public record Row(Guid Id, string DisplayName, string Email, bool IsActive, int CustomerCount,
        bool HasAccount, bool AccountActive, bool Invited, bool SeesAll = false);

    public async Task OnGetAsync()
    {
        // The clock is read once, so every invitation is checked against the same instant.
        var now = clock.GetUtcNow();
        var settings = await microsoft.GetAsync();
        PhotosAvailable = settings.IsComplete;
        // Invited is false whenever a user exists. Otherwise it needs an invitation that is
        // unredeemed, unrevoked and expires after now.
        Managers = await db.AccountManagers.AsNoTracking().OrderBy(m => m.DisplayName)
            .Select(m => new Row(
                m.Id,
                m.DisplayName,
                m.Email,
                m.IsActive,
                db.Customers.Count(c => c.AccountManagerId == m.Id),
                m.User != null,
                m.User != null && m.User.IsActive,
                m.User == null && db.Invitations.Any(i => i.AccountManagerId == m.Id && i.RedeemedAt == null
                    && i.RevokedAt == null && i.ExpiresAt > now),
                m.SeesAllCustomers))
            .ToListAsync();
    }
}
