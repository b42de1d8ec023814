namespace CustomerPortal.Services.SecureMessages;

/// <summary>One message shown in the advisor's personal inbox, one per
/// matching recipient row, with that recipient's state.</summary>
public sealed record InboxRow(
    Guid MessageId,
    Guid RecipientId,
    string Subject,
    string Customer,
    DateTimeOffset LastActivityAt,
    bool New,
    bool Closed,
    string From);
