/*
 * Maps the staff-only, rate-limited HTTP routes for chunked training uploads, and each one hands
 * its work to TrainingUploads. A client POSTs the name and size, PUTs chunks at the Received
 * offset it gets back, GETs the state to resume after a break or to poll while the file is being
 * added, and DELETEs to cancel. Every call passes the caller's id from the NameIdentifier claim,
 * so a user only reaches their own uploads.
 */
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services.Recognition.Training;
using CustomerPortal.Services.Uploads;

namespace CustomerPortal.Services.Recognition.Training;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

/// <summary>
/// Chunked, resumable uploads for the training exercise. The file is assembled on disk, not in
/// memory, so a connection that breaks does not mean starting again.
/// </summary>
public static class TrainingUploadEndpoints
{
    public const string Route = "/api/training-uploads";

    public static void MapTrainingUploadEndpoints(this IEndpointRouteBuilder app)
    {
        // The Staff policy, the "uploads" rate limiter and WithUploadChecks apply to every route
        // in the group.
        var group = app.MapGroup(Route)
            .RequireAuthorization("Staff")
            .RequireRateLimiting("uploads")
            .WithUploadChecks();

        group.MapPost("/", async (StartRequest body, HttpContext http, TrainingUploads uploads) =>
        {
            var upload = await uploads.StartAsync(UserId(http), http.User.Identity?.Name, body.FileName, body.Size, http.RequestAborted);
            // Received is nonzero when an unfinished matching upload is resumed, and the client
            // continues from that offset.
            return Results.Ok(new { upload.Id, upload.FileName, upload.Size, upload.Received, upload.ChunkSize });
        });

        // Where assembly got to, so an interrupted transfer resumes at the byte.
        group.MapGet("/{id:guid}", async (Guid id, HttpContext http, TrainingUploads uploads) =>
        {
            var upload = await uploads.FindAsync(UserId(http), id, http.RequestAborted);
            return upload == null ? Results.NotFound() : Results.Ok(State(upload, uploads));
        });

        // 10 MB is the same value as TrainingUploads.ChunkSize. The chunk's buffer and length go
        // to PutChunkAsync, which writes them at the given offset.
        group.MapPut("/{id:guid}/chunks/{offset:long}", (Guid id, long offset, HttpContext http, TrainingUploads uploads) =>
            ChunkedUploads.ReadChunkAsync(http, 10 * 1024 * 1024, async (buffer, length) =>
            {
                var result = await uploads.PutChunkAsync(UserId(http), id, offset, buffer, length, http.RequestAborted);
                // On the last chunk Completed is true: a ZIP comes back Queued with working true,
                // so the client keeps polling GET, while a single document comes back Done or
                // Failed.
                return Results.Ok(new { result.Received, result.Completed, Status = result.Status.ToString(), working = TrainingUploads.IsWorking(result.Status) });
            }));

        group.MapDelete("/{id:guid}", async (Guid id, HttpContext http, TrainingUploads uploads) =>
        {
            await uploads.CancelAsync(UserId(http), id, http.RequestAborted);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Progress text is produced only while the status is Queued or Adding; otherwise it is null.
    /// </summary>
    static object State(TrainingUpload upload, TrainingUploads uploads) => new
    {
        received = upload.BytesReceived,
        size = upload.SizeBytes,
        status = upload.Status.ToString(),
        working = TrainingUploads.IsWorking(upload.Status),
        processed = upload.Processed,
        total = upload.Total,
        progress = TrainingUploads.IsWorking(upload.Status) ? uploads.ProgressText(upload) : null
    };

    /// <summary>
    /// The ! assumes the claim is present. Guid.Parse throws if it is missing or is not a GUID.
    /// </summary>
    static Guid UserId(HttpContext http) =>
        Guid.Parse(http.User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    /// <summary>
    /// Size is the total byte count, checked in StartAsync against the document or ZIP limit and
    /// the free disk space.
    /// </summary>
    public record StartRequest(string FileName, long Size);
}
