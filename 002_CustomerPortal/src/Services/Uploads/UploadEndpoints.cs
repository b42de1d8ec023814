/*
 * Maps the JSON upload API under /api/uploads. Every route requires the Customer policy and the
 * uploads rate limit, and runs through Resolve first. Resolve checks antiforgery, settles which
 * customer the upload belongs to, and stores that customer in HttpContext.Items. It also stores a
 * stakeholder person when one applies. Handlers read the customer back and scope each query or
 * service call to it and to the caller's user id. Resolve also turns handler failures into JSON
 * errors carrying a code and status.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.EntityFrameworkCore;
using CustomerPortal.Data;
using CustomerPortal.Services.Persons;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Uploads;

/// <summary>
/// JSON endpoints behind the resumable upload client.
/// </summary>
public static partial class UploadEndpoints
{
    // Stashed by the resolution filter: the resolved Customer.
    private const string CustomerKey = "upload.customer";

    // The stakeholder person the request's upload target names, when it
    // carries one.
    private const string StakeholderPersonKey = "upload.stakeholder";

    /// <summary>
    /// Relies on Resolve having stored the customer before the handler runs, so it only works for
    /// routes in this group.
    /// </summary>
    private static Customer UploadCustomer(HttpContext http) =>
        (Customer)http.Items[CustomerKey]!;

    public static void MapUploadEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/uploads")
            .RequireAuthorization("Customer")
            .RequireRateLimiting("uploads")
            .AddEndpointFilter(Resolve);

        // Standalone note: no file rides along. A stakeholder-target request
        // may not write one.
        group.MapPost("/notes", async (NoteRequest body, HttpContext http, UploadNotes notes) =>
            {
                // Reuses the filter's 403 no_customer body, so a stakeholder-target caller sees
                // note writing refused the same way as having no customer.
                if (http.Items.ContainsKey(StakeholderPersonKey))
                    return Results.Json(
                        new { error = Localizer(http)["Your account can't upload files."].Value, code = "no_customer" },
                        statusCode: 403);
                return Results.Ok(new
                {
                    id = (await notes.CreateAsync(UploadCustomer(http), UserId(http), body.Text,
                        http.RequestAborted)).Id,
                });
            });

        // Start, or resume a session.
        group.MapPost("/", StartUpload);

        // Session status, for resume-after-disconnect.
        group.MapGet("/{id:guid}", async (Guid id, HttpContext http, AppDbContext db) =>
        {
            var customer = UploadCustomer(http);
            var userId = UserId(http);
            // Matching on customer and user as well as id means another caller's session gives
            // 404, the same as a missing one.
            var session = await db.UploadSessions.AsNoTracking()
                .Where(s => s.Id == id && s.CustomerId == customer.Id && s.UserId == userId)
                .Select(s => new { received = s.BytesReceived, size = s.DeclaredSize, status = s.Status.ToString() })
                .SingleOrDefaultAsync(http.RequestAborted);
            return session is null ? Results.NotFound() : Results.Ok(session);
        });

        // Append one chunk at the given byte offset.
        group.MapPut("/{id:guid}/chunks/{offset:long}", async (
                Guid id, long offset, HttpContext http, UploadService uploads) =>
        {
            // The limit is 10 * 1024 * 1024 = 10,485,760 bytes. A request without Content-Length
            // gives null, which fails the pattern and passes, so ReadChunkAsync enforces the same
            // cap while reading.
            if (http.Request.ContentLength is > 10 * 1024 * 1024)
                return Results.Json(
                    new { error = Localizer(http)["The upload data is too large."].Value, code = "chunk_too_large" },
                    statusCode: 413);
            var customer = UploadCustomer(http);
            var userId = UserId(http);
            // This runs before the body is read, so whatever it rejects fails without the chunk's
            // bytes being buffered.
            await uploads.CheckChunkAsync(customer.Id, userId, id, offset, http.RequestAborted);
            // The callback gets the filled buffer and its byte count. The reply reports the
            // running total received and whether the file is complete.
            return await ChunkedUploads.ReadChunkAsync(http, 10 * 1024 * 1024, async (buffer, length) =>
            {
                var chunk = await uploads.PutChunkAsync(
                    customer, userId, id, offset, buffer, length, http.RequestAborted);
                return Results.Ok(new { chunk.Received, chunk.Completed, chunk.FileName });
            });
        });

        // Abort.
        group.MapDelete("/{id:guid}", async (Guid id, HttpContext http, UploadService uploads) =>
        {
            await uploads.CancelAsync(UploadCustomer(http), UserId(http), id, http.RequestAborted);
            return Results.NoContent();
        });
    }

    // Validates antiforgery, then resolves who may upload and where the upload
    // lands; maps failures to plain JSON errors.
    private static async ValueTask<object?> Resolve(
        EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        var L = Localizer(http);
        // Checked before any customer lookup, so a failed token costs no database work and returns
        // 400.
        if (!await http.RequestServices.GetRequiredService<IAntiforgery>().IsRequestValidAsync(http))
            return Results.Json(
                new { error = L["Your session has changed. Reload the page and try again."].Value, code = "antiforgery" }, statusCode: 400);
        var current = http.RequestServices.GetRequiredService<CurrentCustomer>();
        // A request with a customer of its own never consults the stakeholder target, so it never
        // gets the stakeholder key.
        var customer = await current.GetAsync(http.RequestAborted);
        // Without a customer of its own, the request may still name a
        // stakeholder upload target; that target's customer takes the upload.
        var stakeholder = customer is null
            ? await StakeholderIds.UploadTargetAsync(http)
            : null;
        // Item1 of the target tuple is its customer and Item2 the stakeholder person.
        customer ??= stakeholder?.Item1;
        if (customer is null)
            return Results.Json(
                new { error = L["Your account can't upload files."].Value, code = "no_customer" }, statusCode: 403);
        http.Items[CustomerKey] = customer;
        // The notes route checks whether this key is present to refuse stakeholder-target
        // requests.
        if (stakeholder is not null) http.Items[StakeholderPersonKey] = stakeholder.Value.Item2;
        // Handler exceptions surface here, including failures from UserId and UploadCustomer.
        try { return await next(context); }
        catch (UploadException e)
        {
            // The message is sent to the client as is, together with the exception's own code and
            // HTTP status.
            return Results.Json(new { error = e.Message, code = e.Code }, statusCode: e.Status);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Anything else: an internal message reads as hostile, so say something plain.
            http.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(UploadEndpoints))
                .LogError(e, "Upload request {Method} {Path} failed.", http.Request.Method, http.Request.Path);
            // OperationCanceledException is excluded by the filter above, so aborted requests
            // propagate instead of being logged as 500s.
            return Results.Json(
                new { error = L["Something went wrong on the server. Please try again later."].Value, code = "server_error" }, statusCode: 500);
        }
    }

    /// <summary>
    /// Parse throws if the claim is missing or is not a GUID. Inside a handler, Resolve turns that
    /// into the generic 500 reply.
    /// </summary>
    private static Guid UserId(HttpContext http) =>
        Guid.Parse(http.User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    // Resolved per request rather than stashed.
    private static IStringLocalizer<SharedResource> Localizer(HttpContext http) =>
        http.RequestServices.GetRequiredService<IStringLocalizer<SharedResource>>();

    /// <summary>
    /// Size, RequestId, NoteId, Private and Sha256 default to absent or false, so a client may omit
    /// them.
    /// </summary>
    public record StartRequest(string FileName, long Size, Guid? RequestId = null, Guid? NoteId = null,
        bool Private = false, string? Sha256 = null);

    public record NoteRequest(string Text);
}
