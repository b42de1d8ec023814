namespace CustomerPortal.Services.Onboarding;

/// <summary>A value proposed for a person that still waits for the office, and the company it was proposed in.</summary>
public sealed record WaitingValue(string? Value, Guid CustomerId);
