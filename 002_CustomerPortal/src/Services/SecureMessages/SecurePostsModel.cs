namespace CustomerPortal.Services.SecureMessages;

/// <summary>Convention view-model for the shared thread-rendering partial.</summary>
public sealed record SecurePostsModel(
    IReadOnlyList<PostView> Posts,
    Func<Guid, string> ImageUrl,
    Func<Guid, string> FileUrl,
    string? ClosedText = null);
