using CustomerPortal.Data;

namespace CustomerPortal.Services.SecureMessages;

/// <summary>One rendered post in a conversation</summary>
public sealed record PostView(
    Guid Id,
    SecureAuthorKind AuthorKind,
    string AuthorName,
    DateTimeOffset At,
    string Html,
    IReadOnlyList<SecureMessageFile> Files);
