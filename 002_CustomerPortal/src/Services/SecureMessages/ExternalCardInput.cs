namespace CustomerPortal.Services.SecureMessages;

/// <summary>
/// Input shape for the externalCardInput custom action.
/// </summary>
public sealed record ExternalCardInput(
    string Name,
    string Organisation,
    string Email,
    string Mobile);
