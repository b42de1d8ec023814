namespace CustomerPortal.Data;

public class WwftReview
{
    public Guid Id { get; set; }
    public string Regime { get; set; } = "";
    public DateTimeOffset? CompletedAt { get; set; }
    public string? CompletedByName { get; set; }
    public Guid CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? KvkNumber { get; set; }
    public DateOnly? RetainUntil { get; set; }
    public string? SnapshotJson { get; set; }
}
