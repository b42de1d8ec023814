namespace CustomerPortal.Data;

// One addressee of a run with the exact values
// that were merged, frozen for the run record.
public class MailingRecipient
{
    public Guid Id { get; set; }
    public Guid RunId { get; set; }
    public MailingRun Run { get; set; } = null!;
    public Guid? CustomerId { get; set; }
    public Guid? UserId { get; set; }
    /// <summary>
    /// Values are copied at send time, so later edits don't change the record.
    /// </summary>
    public string Email { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public string ContactName { get; set; } = "";
    public string AccountManagerName { get; set; } = "";
    public string Language { get; set; } = "";
    public string? VariantKey { get; set; }
    public string? ValuesJson { get; set; }
    public Guid? OutboxMessageId { get; set; }
    public DateTimeOffset? QueuedAt { get; set; }
    public bool Skipped { get; set; }
    /// <summary>
    /// Only a hash of the unsubscribe token is stored.
    /// </summary>
    public string? UnsubscribeTokenHash { get; set; }
}
