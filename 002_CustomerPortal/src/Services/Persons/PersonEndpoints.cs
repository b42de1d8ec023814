/*
 * Serves a person's stored photo at an authenticated GET route. The handler runs the access check
 * first, then loads the photo's content, type and version and sets caching headers. The check
 * requires multi-factor sign-in, hands staff roles to StaffScopes and lets a customer see only the
 * person linked to their own user.
 */
using System.Security.Claims;

using CustomerPortal.Data;

using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Minimal-API endpoints for Person resources.
/// </summary>
public static class PersonEndpoints
{
    public static void MapPersonEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/persons/{id:guid}/photo", async (Guid id, HttpContext http, AppDbContext db) =>
        {
            // A denied caller gets the same 404 as a missing photo, so the response does not
            // reveal whether the person exists.
            if (!await MaySeeAsync(id, http, db))
            {
                return Results.NotFound(); // 404, not 403
            }

            // SingleOrDefaultAsync throws if a person has more than one photo row.
            var photo = await db.PersonPhotos
                .AsNoTracking()
                .Where(p => p.PersonId == id)
                .Select(p => new { p.Content, p.ContentType, p.Version })
                .SingleOrDefaultAsync(http.RequestAborted);

            if (photo is null)
            {
                return Results.NotFound();
            }

            // Only a request whose query v equals the stored Version is cached for a year. Any
            // other request, or one with no v, must revalidate.
            http.Response.Headers.CacheControl =
                http.Request.Query["v"] == photo.Version
                    ? "private, max-age=31536000, immutable"
                    : "private, no-cache";
            http.Response.Headers.XContentTypeOptions = "nosniff";

            return Results.Bytes(photo.Content, photo.ContentType);
        })
        .RequireAuthorization();
    }

    /// <summary>
    /// The resource decides. Without multi-factor sign-in nobody sees anything.
    /// A customer sees exactly themselves; staff see whom their scope allows.
    /// Everyone else sees nothing.
    /// </summary>
    private static async Task<bool> MaySeeAsync(Guid personId, HttpContext http, AppDbContext db)
    {
        var c = http.User;

        // Multi-factor sign-in is checked before any role, so no role can skip it.
        if (!Policies.HasMfa(c))
        {
            return false;
        }

        if (c.IsInRole("Owner") || c.IsInRole("Admin") || c.IsInRole("Manager"))
        {
            return await http.RequestServices
                .GetRequiredService<StaffScopes>()
                .MaySeePersonAsync(c, personId, http.RequestAborted);
        }

        // A missing or non-Guid NameIdentifier falls through to false.
        if (c.IsInRole("Customer")
         && Guid.TryParse(c.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), out var userId))
        {
            // A customer sees exactly one person: their own.
            return await db.Users.AnyAsync(u => u.Id == userId
                                             && u.IsActive
                                             && u.PersonId == personId,
                                             http.RequestAborted);
        }

        return false;
    }
}
