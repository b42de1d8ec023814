namespace CustomerPortal.Services.Wwft;

/// <summary>
/// What came of taking the citizen service number off a document.
/// </summary>
/// <param name="State">
/// <c>redacted</c> when the number was found and blacked out in the bytes returned;
/// <c>none</c> when nothing looking like one was found; anything else when it could not be done.
/// </param>
public sealed record RedactionResult(
    string State,
    byte[] Content,
    string? FileName,
    int Boxes,
    IReadOnlyList<string> Reasons)
{
    /// <summary>
    /// Only this state means the returned bytes differ from the input; every other state leaves the
    /// caller to keep its own bytes.
    /// </summary>
    public bool IsRedacted => State == "redacted";
}
