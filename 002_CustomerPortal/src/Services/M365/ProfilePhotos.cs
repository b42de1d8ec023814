using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;

namespace CustomerPortal.Services.M365;

/// <summary>
/// A staff member's picture, display name and work phone from Microsoft Graph, kept in memory so a page
/// is not a round trip to Graph each time.
/// </summary>
public class ProfilePhotos(GraphConnector connector, IGraphTokenSource tokens, IMemoryCache cache,
    ILogger<ProfilePhotos> logger)
{
    /// <summary>How long a picture or phone number read from Graph is kept, so a page is not a new round trip each.</summary>
    public static readonly TimeSpan CacheTime = TimeSpan.FromHours(6);

    /// <summary>How long to remember that the grant is missing, so each page load does not ask Graph again.</summary>
    private static readonly TimeSpan DeniedTime = TimeSpan.FromMinutes(10);

    private const string DeniedKey = "m365-photo:denied";

    /// <summary>The application permission the photo is read with.</summary>
    public const string Permission = "ProfilePhoto.Read.All";

    /// <summary>The picture size asked of Graph.</summary>
    public const string Size = "96x96";

    /// <summary>Above this the picture is not read.</summary>
    public const int MaxBytes = 512 * 1024;

    private static readonly HashSet<string> ImageTypes = new(StringComparer.OrdinalIgnoreCase) { "image/jpeg", "image/png", "image/gif" };

    /// <summary>
    /// The user's picture, as bytes. Only JPEG, PNG and GIF are passed on, so a file that turns out not to
    /// be a picture is not passed to the browser as one. <c>null</c> when the person has no picture, has not
    /// been found, or the grant is not in place.
    /// </summary>
    public async Task<ProfilePhoto?> GetAsync(string user, CancellationToken ct = default)
    {
        var key = "m365-photo:" + user.Trim().ToLowerInvariant();
        // A cached null means the person has no picture; it is returned without asking Graph again
        // until the entry expires.
        if (cache.TryGetValue(key, out ProfilePhoto? cached)) return cached;
        // While the denied marker lives, every caller gets null, including people whose pictures
        // are already cached elsewhere only through their own key.
        if (cache.TryGetValue(DeniedKey, out _)) return null;

        ProfilePhoto? photo;
        try
        {
            photo = await ReadAsync(user, ct);
        }
        catch (GraphNotReadyException)
        {
            return null;
        }
        catch (GraphException ex) when (ex.Status is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            // The token or the grant was refused: drop the token and stop asking for a while.
            tokens.Forget();
            cache.Set(DeniedKey, true, DeniedTime);
            logger.LogInformation("Microsoft Graph refused to return a profile photo; {Permission} is probably not granted.", Permission);
            return null;
        }
        catch (Exception ex) when (ex is GraphException or System.Net.Http.HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            logger.LogWarning("Could not read a profile photo from Microsoft Graph: {Message}", ex.Message);
            return null;
        }

        cache.Set(key, photo, CacheTime);
        return photo;
    }

    /// <summary>
    /// The staff member's display name and first work phone, from their directory record. Where Graph
    /// gives no answer, both are <c>null</c>.
    /// </summary>
    public async Task<ManagerProfile> GetProfileAsync(string email, CancellationToken ct = default)
    {
        var key = "m365-profile:" + email.Trim().ToLowerInvariant();
        // A null entry is treated as a miss, unlike GetAsync where a cached null is an answer.
        if (cache.TryGetValue(key, out ManagerProfile? cached) && cached is not null) return cached;

        var profile = new ManagerProfile(null, null);
        try
        {
            var access = await connector.ConnectAsync(ct);
            var found = await access.Graph.GetAsync(
                $"users/{Uri.EscapeDataString(email.Trim())}?$select=displayName,businessPhones", ct);
            // The first number of at most 40 characters is the one offered.
            var phone = found.TryGetProperty("businessPhones", out var phones) && phones.ValueKind == JsonValueKind.Array
                ? phones.EnumerateArray()
                    .Where(p => p.ValueKind == JsonValueKind.String)
                    .Select(p => p.GetString()!.Trim())
                    .FirstOrDefault(p => p.Length is > 0 and <= 40)
                : null;
            var name = found.TryGetProperty("displayName", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
            profile = new ManagerProfile(name, phone);
        }
        catch (GraphNotReadyException)
        {
            // Not cached, so the next page asks again.
            return profile;
        }
        catch (Exception ex) when (ex is GraphException or System.Net.Http.HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Not logged; the empty profile is cached like an answer.
        }

        cache.Set(key, profile, CacheTime);
        return profile;
    }

    private async Task<ProfilePhoto?> ReadAsync(string user, CancellationToken ct)
    {
        var access = await connector.ConnectAsync(ct);
        var graph = access.Graph;
        var id = Uri.EscapeDataString(user.Trim());
        (byte[] bytes, string? type)? read;
        try
        {
            // MaxBytes goes to the read itself so an oversized picture is not loaded into memory.
            read = await graph.GetBytesAsync($"users/{id}/photos/{Size}/$value", MaxBytes, ct);
        }
        catch (GraphException ex) when (ex.Status == System.Net.HttpStatusCode.NotFound)
        {
            // No picture at that size; ask for the default one.
            try { read = await graph.GetBytesAsync($"users/{id}/photo/$value", MaxBytes, ct); }
            catch (GraphException ex2) when (ex2.Status == System.Net.HttpStatusCode.NotFound) { return null; }
        }

        // The content type comes from Graph's response; anything other than the three image types,
        // or an empty body, gives no picture.
        return read is ({ Length: > 0 } bytes, { } type) && ImageTypes.Contains(type)
            ? new ProfilePhoto(bytes, type.ToLowerInvariant())
            : null;
    }

    /// <summary>
    /// Up to two initials for a person: the first letters of the first and last word, or one letter for a
    /// single word or an email address; "?" when there is none.
    /// </summary>
    public static string Initials(string? name)
    {
        var words = (name ?? "").Split(new[] { ' ', '.', '-', '@' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetter(w[0])).ToList();
        if (words.Count == 0) return "?";
        if (words.Count == 1 || (name ?? "").Contains('@'))
            return char.ToUpperInvariant(words[0][0]).ToString();
        return $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[^1][0])}";
    }
}

/// <summary>A picture, as the bytes Microsoft Graph returns them, and what it said they are.</summary>
public record ProfilePhoto(byte[] Content, string ContentType);

/// <summary>A staff member's display name and work phone, <c>null</c> where not set.</summary>
public record ManagerProfile(string? DisplayName, string? BusinessPhone);
