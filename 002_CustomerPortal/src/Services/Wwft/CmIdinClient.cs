using CustomerPortal.Services.Signing;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Settings for how long a bank identification's status is polled.
/// </summary>
public sealed class CmIdinOptions
{
    /// How often the status is asked before the session is given up on
    public int StatusAttempts { get; set; } = 3;

    /// How long is waited before the next attempt
    public TimeSpan StatusRetryDelay { get; set; } = TimeSpan.FromSeconds(2);
}

/// One bank the customer can identify with
public sealed record IdinBank(string IssuerId, string Name);

/// One country and its banks
public sealed record IdinCountry(string Country, IReadOnlyList<IdinBank> Banks);

/// A refused request or an unreadable reply, the detail carries what CM said
public class CmIdinException(string message, string? detail = null) : IdentityVerificationException(message)
{
    /// <summary>
    /// Kept apart from the message so the text from CM can be logged without being shown as the
    /// message itself.
    /// </summary>
    public string? Detail { get; } = detail;
}
