namespace CustomerPortal.Services.SecureMessages;

/// <summary>Convention view-model for the shared reply partial.</summary>
public sealed record SecureReplyModel(
    string Handler,
    bool Formatted = false,
    string? ImageUploadUrl = null);
