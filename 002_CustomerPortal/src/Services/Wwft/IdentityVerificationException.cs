namespace CustomerPortal.Services.Wwft;

/// <summary>An identity check that could not be started or completed; the message is written for the customer.</summary>
public class IdentityVerificationException(string message) : Exception(message);
