/*
 * Queues one outgoing mail with its delivery state: Status, Attempts, NextAttemptAt, SentAt and
 * LastError track sending, and the Related ids can tie it to a customer, an invitation or a
 * request batch.
 */
namespace CustomerPortal.Data;

public class EmailOutboxMessage
{
    public Guid Id { get; set; }
    public string To { get; set; } = "";
    public string Subject { get; set; } = "";
    public string BodyText { get; set; } = "";
    public string? BodyHtml { get; set; }

    /// <summary>
    /// A single string rather than a relation.
    /// </summary>
    public string? MailingFileIds { get; set; }
    public bool BodyProtected { get; set; }
    public EmailKind Kind { get; set; }
    public string? Language { get; set; } // "nl" | "en"
    public Guid? RelatedCustomerId { get; set; }
    public Guid? RelatedInvitationId { get; set; }
    public Guid? RelatedRequestBatchId { get; set; }
    public EmailStatus Status { get; set; }
    public int Attempts { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset NextAttemptAt { get; set; }
    public DateTimeOffset? SentAt { get; set; }
    public string? LastError { get; set; }
    // Sender fallback diagnostics
    public string? SentFrom { get; set; }
    public string? IntendedFrom { get; set; }
    public string? FallbackReason { get; set; }
}
