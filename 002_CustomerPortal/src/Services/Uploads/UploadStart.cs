namespace CustomerPortal.Services.Uploads;

/// <summary>
/// A started or resumed upload: where the browser continues from (<paramref name="Received"/>)
/// and the piece size it sends.
/// </summary>
public sealed record UploadStart(Guid Id, string FileName, long Size, long Received, int ChunkSize);
