namespace CustomerPortal.Services.Uploads;

/// <summary>
/// The answer to one piece: the bytes received so far, whether the file is complete, and its
/// name (the stored name once complete).
/// </summary>
public sealed record ChunkResult(long Received, bool Completed, string FileName);
