using System.Text.Json;

namespace CustomerPortal.Services.Recognition;

/// <summary>One request to the separate reader: a JSON header, then the raw bytes of the uploaded
/// member where the request is about one.</summary>
public sealed record ReadRequest(
    string Op,
    string? FileName = null,
    bool Pdf = false,
    int PageIndex = 0,
    IReadOnlyList<int>? Pages = null,
    PictureEdit? Edit = null,
    bool Png = false,
    int MaxSide = 0,
    double MinScale = 1,
    int Number = 0);

/// <summary>The reader's answer: either a result, an unreadable file, or a reader that could not.</summary>
public sealed record ReadReply(string? Error = null, string? Code = null, string? Message = null, JsonElement? Result = null);

/// <summary>An image the reader sends back: its size and content type.</summary>
public sealed record ReadPicture(int Width, int Height, string? ContentType = null);

/// <summary>Adds the reader's own disposition to the unreadable-file taxonomy: the *file* is fine,
/// the *reader* is not, and that must never surface as a rejected upload or a document that no longer renders.</summary>
public sealed class ReaderStoppedException : UnreadableFileException
{
    /// <summary>
    /// This reason code lets callers tell a reader failure apart from a file that really could not
    /// be read.
    /// </summary>
    public const string ReasonCodeValue = "reader_stopped";

    /// <summary>
    /// Kind is kept apart from the message so logs can group failures without exposing file
    /// details.
    /// </summary>
    public ReaderStoppedException(string kind, string message)
        : base(ReasonCodeValue, message) => Kind = kind;

    /// <summary>A category of the failure, never a path or the file's content.</summary>
    public string Kind { get; }
}
