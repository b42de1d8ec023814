namespace CustomerPortal.Services.Wwft;

/// <summary>Downloads a sanctions list (or the page that links it) over HTTP, whole, into memory.</summary>
public class HttpSanctionsListSource(IHttpClientFactory clients) : ISanctionsListSource
{
    public const string HttpClientName = "SanctionsLists";

    public async Task<Stream> DownloadAsync(string url, CancellationToken ct)
    {
        using var response = await clients.CreateClient(HttpClientName).GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        var copy = new MemoryStream();
        await response.Content.CopyToAsync(copy, ct);
        copy.Position = 0;
        return copy;
    }
}
