using System.Buffers;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Uploads;

/// <summary>
/// Chunked uploads — the "upload as you scan" mode.
/// <para>
/// The phone scanner is handed one <see cref="ChunkSize"/> slice at a time rather than the whole file. Posting
/// the entire file in one request cannot be relied on to finish over a slow or unreliable mobile connection.
/// </para>
/// <para>
/// <see cref="WithUploadChecks"/> is an endpoint filter on a route group rather than a global middleware, so it
/// only answers requests that match one of the group's routes.
/// </para>
/// </summary>
public static class ChunkedUploads
{
    /// <summary>The largest body one part request may carry — the phone scanner slices at this size.</summary>
    public const int ChunkSize = 10 * 1024 * 1024;

    /// <summary>
    /// Reads a body that must fit in one chunk into an <see cref="ArrayPool{T}"/> buffer and hands it to
    /// <paramref name="handle"/> with its length; the buffer is put back once the handler has produced its reply.
    /// </summary>
    public static async Task<IResult> ReadChunkAsync(HttpContext http, int max, Func<byte[], int, Task<IResult>> handle)
    {
        // One length check before anything is read — a chunk is always within the maximum — taken from the
        // declared size rather than measured, because the body is read into a pooled buffer below that a
        // larger body would have to be thrown away again.
        if (http.Request.ContentLength > max)
        {
            return TooLarge(http);
        }

        // One byte over the maximum is rented so that a body larger than it is still caught by the
        // loop below, even when the declared length is absent.
        var buffer = ArrayPool<byte>.Shared.Rent(max + 1);
        try
        {
            var length = 0;
            int n;
            // Each read fills only the space left in the buffer, so with max 10 the eleventh byte
            // trips the check and nothing is written past the rented array.
            while ((n = await http.Request.Body.ReadAsync(buffer.AsMemory(length, buffer.Length - length), http.RequestAborted)) > 0)
            {
                length += n;
                if (length > max)
                {
                    return TooLarge(http);
                }
            }
            // The pooled buffer can be longer than asked for, so the handler must use length and
            // never buffer.Length.
            return await handle(buffer, length);
        }
        finally
        {
            // Cleared on return, because the next renter would otherwise see this client's bytes.
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }

    /// <summary>
    /// Writes one chunk at its position in a staged upload, after checking the client's view of how far it
    /// had got against the file's own — throwing what an endpoint filter turns into the reply.
    /// </summary>
    public static async Task AppendAsync(string path, long received, long size, long offset, byte[] buffer, int length,
                                         IStringLocalizer L, CancellationToken ct)
    {
        if (offset != received)
        {
            // The client did not notice how far it had really got — a reply lost halfway, or a second copy
            // of this page open. The server is what says where to carry on from.
            throw new UploadException(409, L["The upload is out of step. It continues from where the server is."].Value,
                                          "offset_mismatch");
        }
        var remaining = size - received;
        // Only the last chunk may be shorter than ChunkSize. With a 25 MiB file the parts are 10,
        // 10 and 5 MiB, and a 4 MiB part at offset 10 MiB is refused.
        if (length <= 0 || length > remaining || (length < ChunkSize && length != remaining))
        {
            throw new UploadException(400, L["The upload data is not what was expected."].Value, "bad_chunk");
        }

        var file = new FileInfo(path);
        // A staged file shorter than what the server recorded as received cannot be continued from
        // that point.
        if (!file.Exists || file.Length < received)
        {
            throw new UploadException(404, L["This upload was not found."].Value, "not_found");
        }

        // FileShare.None keeps a second request for the same upload from writing at the same time;
        // that request fails to open the file.
        await using var output = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None);
        // Cut back to the byte the client has been told about — anything written after it is the chunk
        // that is about to be rewritten, never a byte that had been confirmed.
        output.SetLength(received);
        output.Seek(received, SeekOrigin.Begin);
        await output.WriteAsync(buffer.AsMemory(0, length), ct);
        // Flushed before returning, so the reply that moves the client's offset on is sent only
        // after the bytes are written.
        await output.FlushAsync(ct);
    }

    static IResult TooLarge(HttpContext http)
        => Results.Json(new { error = Localizer(http)["The upload data is too large."].Value,
                              code = "chunk_too_large" }, statusCode: 413);

    static IStringLocalizer<SharedResource> Localizer(HttpContext http)
        => http.RequestServices.GetRequiredService<IStringLocalizer<SharedResource>>();

    /// <summary>
    /// The checks a part request gets: an anti-forgery check on every request other than a GET, and the
    /// reply an <see cref="UploadException"/> stands for.
    /// </summary>
    public static RouteGroupBuilder WithUploadChecks(this RouteGroupBuilder group)
    {
        group.AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            // GET requests skip the forgery check, so a GET route in this group must not change
            // anything.
            if (!HttpMethods.IsGet(http.Request.Method) &&
                !await http.RequestServices.GetRequiredService<IAntiforgery>().IsRequestValidAsync(http))
            {
                return Results.Json(new
                {
                    error = Localizer(http)["Your session has changed. Reload the page and try again."].Value,
                    code = "antiforgery"
                }, statusCode: 400);
            }

            try
            {
                // Exceptions other than UploadException pass through unchanged.
                return await next(context);
            }
            catch (UploadException error)
            {
                return Results.Json(new { error = error.Message, code = error.Code }, statusCode: error.Status);
            }
        });
        return group;
    }
}
