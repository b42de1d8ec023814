namespace CustomerPortal.Services.Signing;

/// <summary>An identity user that can be appointed as a signer.</summary>
public record SignerCandidate(Guid UserId, string Name, string Email);
