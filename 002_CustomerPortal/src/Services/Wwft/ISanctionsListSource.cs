/*
 * Downloads a sanctions list from a URL as a stream for the caller to read.
 */
namespace CustomerPortal.Services.Wwft;

public interface ISanctionsListSource
{
    Task<Stream> DownloadAsync(string url, CancellationToken ct);
}
