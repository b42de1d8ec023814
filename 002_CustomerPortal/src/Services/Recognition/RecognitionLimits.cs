namespace CustomerPortal.Services.Recognition;

/// <summary>Hard limits on how much work an upload may cause.</summary>
public static class RecognitionLimits
{
    /// <summary>The largest accepted file.</summary>
    public const long MaxFileBytes = 30L * 1024 * 1024;
    /// <summary>Pages read for text.</summary>
    public const int MaxTextPages = 50;
    /// <summary>Pages rendered and OCR-read when a scan yields no text.</summary>
    public const int MaxOcrPages = 10;
    /// <summary>Cap on extracted text, so storage and later parsing are bounded.</summary>
    public const int MaxTextChars = 100_000;
    /// <summary>Wall-clock budget for reading one file.</summary>
    public static readonly TimeSpan MaxTimePerFile = TimeSpan.FromMinutes(3);
}

/// <summary>An unreliable or oversized file, with a reason a person can be shown safely.</summary>
public class UnreadableFileException(string reasonCode, string message) : Exception(message)
{
    /// <summary>
    /// A fixed code, kept apart from the message, that callers can match on.
    /// </summary>
    public string ReasonCode { get; } = reasonCode;
}
