/*
 * Tracks the scheduled, start and finish times of a send, along with its status, recipient and
 * unsubscribe counts, and an optional refusal reason and 24-hour sent count, both nullable.
 */
namespace CustomerPortal.Data;

// One actual send of a mailing.
public class MailingRun
{
    public Guid Id { get; set; }
    public Guid MailingId { get; set; }
    public Mailing Mailing { get; set; } = null!;
    public DateTimeOffset ScheduledAt { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public MailingRunStatus Status { get; set; }
    public int RecipientCount { get; set; }
    public int UnsubscribedCount { get; set; }
    public string? RefusedReason { get; set; }
    public int? SentLast24Hours { get; set; }
}
