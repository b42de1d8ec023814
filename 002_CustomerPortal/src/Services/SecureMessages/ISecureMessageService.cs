using CustomerPortal.Data;

namespace CustomerPortal.Services.SecureMessages;

/// <summary>One recipient's row in an inbox / sent listing, with its delivery marks, access window and kind.</summary>
public sealed record RecipientStatus(Guid Id, SecureRecipientKind Kind, string Name, string? Organisation, string? Email, string? Mobile,
    DateTimeOffset? NotifiedAt, DateTimeOffset? ReadAt, DateTimeOffset? DownloadedAt, DateTimeOffset? LastReminderAt, DateTimeOffset? AccessExpiresAt);

/// <summary>One row in a user's secure-message inbox or sent box — a message with its
/// <see cref="Recipients"/> and their per-recipient delivery marks.</summary>
public sealed record MessageRow(Guid Id, Guid CustomerId, string? Customer, string Subject, DateTimeOffset CreatedAt, string? CreatedBy,
    DateTimeOffset LastActivityAt, bool StartedByClient, bool Retracted, DateTimeOffset? ExpiresAt, bool ClientConsent, string? ConsentBy, DateTimeOffset? ConsentAt,
    IReadOnlyList<RecipientStatus> Recipients, int Posts, bool AnswerWaiting, int Attachments);
