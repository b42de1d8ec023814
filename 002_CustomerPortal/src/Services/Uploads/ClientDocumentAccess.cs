using System.Security.Claims;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Uploads;

/// <summary>
/// Which of the uploads clients have sent a sign-in may see and act on.
/// <para>
/// An upload is addressed by its own identifier, but every lookup goes through <see cref="VisibleAsync"/>
/// before what it asks for is done.
/// </para>
/// </summary>
public static class ClientDocumentAccess
{
    /// <summary>
    /// What this sign-in may see: the uploads sent to the <i>current</i> customer that name no private person,
    /// and the ones the signed-in user sent — never uploads made by staff.
    /// </summary>
    public static async Task<IQueryable<Upload>> VisibleAsync(AppDbContext db, CurrentCustomer current,
                                                              ClaimsPrincipal user, CancellationToken ct = default)
    {
        // Either claim may be missing. A sign-in with only one of them still sees what that one
        // allows.
        var customerId = (await current.GetAsync(ct))?.Id;
        Guid? userId = Guid.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var uid) ? uid : null;

        if (customerId is null && userId is null)
        {
            // Neither claim names anything — a malformed sign-in. An empty query is the cheapest way to
            // express "no" rather than falling through to any other comparison that might not be intended
            // to match it.
            return db.Uploads.Where(u => false);
        }
        // The staff check applies to both branches. An upload the user sent themselves is hidden
        // too if it is marked as a staff upload.
        return db.Uploads.Where(u => !u.UploadedByStaff && (
            (customerId != null && u.CustomerId == customerId && u.PrivatePersonId == null)
            || (userId != null && u.UserId == userId)));
    }

    public static async Task<Upload?> FindAsync(AppDbContext db, CurrentCustomer current,
                                                ClaimsPrincipal user, Guid uploadId, CancellationToken ct = default)
        => await (await VisibleAsync(db, current, user, ct)).SingleOrDefaultAsync(u => u.Id == uploadId, ct);
}
