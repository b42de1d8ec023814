namespace CustomerPortal.Services.M365;

/// <summary>
/// Outcome of sending an advisor a test message.
/// </summary>
/// <param name="Sent">Whether the test message was sent.</param>
/// <param name="Message">What to say to the person who asked.</param>
public sealed record AdvisorTestResult(bool Sent, string Message);
