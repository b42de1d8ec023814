namespace CustomerPortal.Data;

/// <summary>
/// One recipient of a secure message: a contact person with a portal account, an external relation
/// or a one-off outsider, with when they were told, read it and last looked, and for an outsider the
/// hashed link, code and session of the one-off access.
/// </summary>
public class SecureMessageRecipient
{
    public Guid Id { get; set; }
    public Guid MessageId { get; set; }
    public SecureMessage? Message { get; set; }
    public SecureRecipientKind Kind { get; set; }
    public Guid? UserId { get; set; }
    public Guid? ExternalContactId { get; set; }
    public string Name { get; set; } = "";
    public string? Organisation { get; set; }
    public string? Email { get; set; }
    public string? Mobile { get; set; }

    public DateTimeOffset? NotifiedAt { get; set; }
    public DateTimeOffset? ReadAt { get; set; }
    public DateTimeOffset? DownloadedAt { get; set; }
    public DateTimeOffset? LastReminderAt { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }

    public string? TokenHash { get; set; }
    public DateTimeOffset? AccessExpiresAt { get; set; }
    public string? CodeHash { get; set; }
    public DateTimeOffset? CodeExpiresAt { get; set; }
    public DateTimeOffset? CodeSentAt { get; set; }
    public int CodeAttempts { get; set; }
    public DateTimeOffset? SmsWindowStart { get; set; }
    public int SmsCount { get; set; }
    public string? SessionHash { get; set; }
    public DateTimeOffset? SessionExpiresAt { get; set; }
}
