namespace CustomerPortal.Services.SecureMessages;

/// <summary>
/// The outcome of sending an SMS through CM.com.
/// </summary>
public sealed record SmsResult(SmsProblem Problem, string? Reference = null, string? Details = null)
{
    /// <summary><c>true</c> when there was no problem.</summary>
    public bool Sent => Problem == SmsProblem.None;
}
