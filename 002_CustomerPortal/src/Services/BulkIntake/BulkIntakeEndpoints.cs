/*
 * Maps the staff bulk zip intake routes onto BulkIntakeService, which does all the session and
 * chunk work. Every route sits in one group, so the staff, rate-limit and upload-check policies
 * cover them all. Start, status and cancel first resolve the caller's viewer through
 * DocumentRequestService and pass it along with the caller's user id. The chunk PUT passes only
 * the user id. The status route adds per-bucket item counts read directly from AppDbContext.
 */
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Uploads;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// Resumable zip intake for staff: <c>POST /api/bulk-intake</c> starts a
/// session, the PUT chunks resume by offset,
/// <c>GET /api/bulk-intake/{id}</c> reports progress and bucket counts,
/// <c>DELETE</c> cancels. The browser streams the zip in chunks so it
/// survives disconnects between chunks.
/// </summary>
public static class BulkIntakeEndpoints
{
    /// <summary>
    /// Size is the total zip length in bytes. The optional customer and account manager ids go to
    /// StartAsync unchanged.
    /// </summary>
    public record StartRequest(
        string FileName,
        long Size,
        Guid? CustomerId = null,
        Guid? AccountManagerId = null);

    public static void MapBulkIntakeEndpoints(this IEndpointRouteBuilder app)
    {
        // Policies set on the group apply to every route mapped on it below.
        var group = app.MapGroup("/api/bulk-intake")
            .RequireAuthorization("Staff")
            .RequireRateLimiting("uploads")
            .WithUploadChecks();

        group.MapPost("/", async (
            StartRequest body,
            HttpContext http,
            BulkIntakeService bulk,
            DocumentRequestService requests) =>
        {
            var viewer = await requests.ViewerAsync(http.User, http.RequestAborted);
            var start = await bulk.StartAsync(
                viewer, UserId(http), http.User.Identity?.Name,
                body.FileName, body.Size, body.CustomerId, body.AccountManagerId, http.RequestAborted);
            // The client takes ChunkSize and Received from the start result to decide which offset
            // to send next.
            return Results.Ok(new
            {
                start.Id,
                start.FileName,
                start.Size,
                start.Received,
                ChunkSize = start.ChunkSize
            });
        });

        group.MapGet("/{id:guid}", async (Guid id, HttpContext http, BulkIntakeService bulk, DocumentRequestService requests, AppDbContext db) =>
        {
            var viewer = await requests.ViewerAsync(http.User, http.RequestAborted);
            var session = await bulk.FindAsync(viewer, UserId(http), id, http.RequestAborted);
            // FindAsync is given the viewer and user id, and any null result becomes a 404.
            if (session is null)
            {
                return Results.NotFound();
            }

            // The localizer is resolved from RequestServices rather than injected as a handler
            // parameter.
            var localizer = http.RequestServices.GetRequiredService<IStringLocalizer<SharedResource>>();

            // Counts by bucket in one round trip.
            var counts = await db.BulkIntakeItems.AsNoTracking()
                .Where(i => i.BulkIntakeId == id && i.Status != BulkItemStatus.Deleted)
                .GroupBy(i => i.Bucket)
                .Select(i => new { i.Key, Count = i.Count() })
                .ToDictionaryAsync(g => g.Key, g => g.Count, http.RequestAborted);

            // Counts skip Deleted items, and a bucket with no rows is absent from the dictionary,
            // so GetValueOrDefault reports 0. Percent uses integer division: 37 of 120 processed
            // gives 3700 / 120 = 30. A TotalItems of 0 yields 0 instead of dividing by zero.
            return Results.Ok(new
            {
                Received = session.BytesReceived,
                session.SizeBytes,
                Status = session.Status.ToString(),
                session.ProcessedItems,
                session.TotalItems,
                Percent = session.TotalItems > 0 ? session.ProcessedItems * 100 / session.TotalItems : 0,
                Working = BulkIntakeText.IsWorking(session.Status),
                StatusLabel = BulkIntakeText.StatusLabel(session, localizer),
                Important = counts.GetValueOrDefault(BulkBucket.Important),
                Doubt = counts.GetValueOrDefault(BulkBucket.Doubt),
                NotNeeded = counts.GetValueOrDefault(BulkBucket.NotNeeded),
                BucketsSummary = localizer["Important {0} · Doubt {1} · Not needed {2}",
                    counts.GetValueOrDefault(BulkBucket.Important),
                    counts.GetValueOrDefault(BulkBucket.Doubt),
                    counts.GetValueOrDefault(BulkBucket.NotNeeded)].Value
            });
        });

        // The offset in the route lets a client resend from where it stopped. ReadChunkAsync
        // receives 10 * 1024 * 1024 = 10,485,760 as its size argument.
        group.MapPut("/{id:guid}/chunks/{offset:long}", (Guid id, long offset, HttpContext http, BulkIntakeService bulk) =>
            ChunkedUploads.ReadChunkAsync(http, 10 * 1024 * 1024, async (buffer, length) =>
            {
                // Unlike the other routes, this call receives no viewer, only the user id.
                var (fetched, complete) = await bulk.PutChunkAsync(
                    UserId(http), id, offset, buffer, length, http.RequestAborted);
                return Results.Ok(new { Fetched = fetched, Complete = complete });
            }));

        // This returns 204 once CancelAsync completes without throwing.
        group.MapDelete("/{id:guid}", async (Guid id, HttpContext http, BulkIntakeService bulk, DocumentRequestService requests) =>
        {
            var viewer = await requests.ViewerAsync(http.User, http.RequestAborted);
            await bulk.CancelAsync(viewer, UserId(http), id, http.RequestAborted);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Guid.Parse throws if the NameIdentifier claim is missing or is not a Guid. The ! only
    /// silences the nullable warning.
    /// </summary>
    private static Guid UserId(HttpContext http) =>
        Guid.Parse(http.User.FindFirstValue(ClaimTypes.NameIdentifier)!);
}
