using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace CustomerPortal.Services.M365;

/// <summary>
/// Calls Microsoft Graph with one bearer token. Paths are relative to the named "graph" client's
/// base address (the Graph v1.0 endpoint, a setting); an answer that is not a success becomes a
/// <see cref="GraphException"/>.
/// </summary>
public class GraphClient(HttpClient http, string token)
{
    public Task<JsonElement> GetAsync(string path, CancellationToken ct)
        => SendAsync(HttpMethod.Get, path, null, null, ct);

    /// <summary>A GET with extra request headers, such as ConsistencyLevel.</summary>
    public Task<JsonElement> GetAsync(string path, IReadOnlyDictionary<string, string> headers, CancellationToken ct)
        => SendAsync(HttpMethod.Get, path, null, headers, ct);

    public Task<JsonElement> PostAsync(string path, object body, CancellationToken ct)
        => SendAsync(HttpMethod.Post, path, Json(body), null, ct);

    public Task<JsonElement> PatchAsync(string path, object body, CancellationToken ct)
        => SendAsync(HttpMethod.Patch, path, Json(body), null, ct);

    public Task<JsonElement> DeleteAsync(string path, CancellationToken ct)
        => SendAsync(HttpMethod.Delete, path, null, null, ct);

    /// <summary>Posts a whole message in MIME form, base64-encoded, as Graph takes it.</summary>
    public Task<JsonElement> PostMimeAsync(string path, string base64Mime, CancellationToken ct)
        => SendAsync(HttpMethod.Post, path, new StringContent(base64Mime, Encoding.ASCII, "text/plain"), null, ct);

    /// <summary>
    /// The bytes of a file or picture and their content type; <c>null</c> when they are larger than
    /// <paramref name="maxBytes"/>, which are then not read further.
    /// </summary>
    public async Task<(byte[] Content, string? ContentType)?> GetBytesAsync(string path, int maxBytes, CancellationToken ct)
    {
        using var response = await RequestAsync(HttpMethod.Get, path, null, null, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.Content.Headers.ContentLength > maxBytes)
            return null;
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct)) > 0)
        {
            buffer.Write(chunk, 0, read);
            if (buffer.Length > maxBytes)
                return null;
        }
        return (buffer.ToArray(), response.Content.Headers.ContentType?.MediaType);
    }

    /// <summary>Copies a file's content into <paramref name="target"/>.</summary>
    public async Task DownloadAsync(string path, Stream target, CancellationToken ct)
    {
        using var response = await RequestAsync(HttpMethod.Get, path, null, null, HttpCompletionOption.ResponseHeadersRead, ct);
        await response.Content.CopyToAsync(target, ct);
    }

    /// <summary>
    /// The application roles in an access token's <c>roles</c> claim; none when the token cannot be
    /// read. The token is not verified here: Graph does that.
    /// </summary>
    public static IReadOnlyList<string> ReadRoles(string token)
        => Claims(token) is { } payload && payload.TryGetProperty("roles", out var roles) && roles.ValueKind == JsonValueKind.Array
            ? roles.EnumerateArray().Where(r => r.ValueKind == JsonValueKind.String).Select(r => r.GetString()!).ToList()
            : [];

    /// <summary>The payload of a JSON web token, or <c>null</c> when it is not one.</summary>
    internal static JsonElement? Claims(string token)
    {
        var parts = token.Split('.');
        if (parts.Length < 2) return null;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            return doc.RootElement.Clone();
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    private static StringContent Json(object body)
        => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, HttpContent? content,
        IReadOnlyDictionary<string, string>? headers, CancellationToken ct)
    {
        using var response = await RequestAsync(method, path, content, headers, HttpCompletionOption.ResponseContentRead, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        // 202 and 204 carry no body: the answer is an undefined element.
        if (string.IsNullOrWhiteSpace(text))
            return default;
        using var doc = JsonDocument.Parse(text);
        return doc.RootElement.Clone();
    }

    private async Task<HttpResponseMessage> RequestAsync(HttpMethod method, string path, HttpContent? content,
        IReadOnlyDictionary<string, string>? headers, HttpCompletionOption completion, CancellationToken ct)
    {
        // A next link from Graph is absolute; everything else is relative to the base address.
        var address = path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                      || path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            ? new Uri(path)
            : new Uri(http.BaseAddress!, path);
        using var request = new HttpRequestMessage(method, address) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
            request.Headers.TryAddWithoutValidation(name, value);

        var response = await http.SendAsync(request, completion, ct);
        if (response.IsSuccessStatusCode)
            return response;

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            string? code = null;
            var message = response.ReasonPhrase ?? response.StatusCode.ToString();
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
                {
                    code = error.TryGetProperty("code", out var c) ? c.GetString() : null;
                    message = error.TryGetProperty("message", out var m) ? m.GetString() ?? message : message;
                }
            }
            catch (JsonException)
            {
            }
            throw new GraphException(response.StatusCode, code, message);
        }
    }
}
