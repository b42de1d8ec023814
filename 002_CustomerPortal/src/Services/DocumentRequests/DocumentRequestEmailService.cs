using CustomerPortal.Data;

namespace CustomerPortal.Services.DocumentRequests;

/// <summary>What one mailing came to, and for whom, so the admin page can say
/// something precise.</summary>
public record RequestMailResult(
    RequestMailOutcome Outcome,
    List<string>       To);

/// <summary>Addressed to someone on the request's own terms — their address, the name to
/// show, the language their letter is going to be in, and whether a person or a company
/// is being addressed.</summary>
public sealed record RequestRecipient(string Email, string DisplayName, string Language, bool IsPerson, bool IsCompanyAddress = false);

/// <summary>Who has been written to about a request, and what came of it.</summary>
public record RequestMailView(
    DocumentRequestEmailState State,
    DateTimeOffset?    EmailedAt,
    bool               Failed,
    List<string>       FailedTo,
    List<string>       To)
{
    /// <summary>No address to write to.</summary>
    public bool NotSent    => State == DocumentRequestEmailState.NoAddress;
    /// <summary>Whether there was anyone to send the request to at all.</summary>
    public bool HasAddress => To.Count > 0;
    /// <summary>
    /// True when any of three conditions holds: the state records no address, the send failed, or
    /// the To list is empty. The state check and the list check are separate, so an empty list
    /// flags a problem even when the state says otherwise.
    /// </summary>
    public bool Problem    => NotSent || Failed || !HasAddress;
}
