namespace CustomerPortal.Data;

/// <summary>A completed review of a client's file, frozen as a snapshot; kept after the customer is deleted.</summary>
public class WwftReview
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public string? KvkNumber { get; set; }
    public DateTimeOffset CompletedAt { get; set; }
    public string? CompletedByName { get; set; }
    public WwftRiskLevel RiskLevel { get; set; }
    public DateOnly? NextReviewDate { get; set; }
    public string Regime { get; set; } = "Wwft";
    public string SnapshotJson { get; set; } = "";
    public DateTimeOffset? RelationshipEndedAt { get; set; }
    public DateTimeOffset? RetainUntil { get; set; }
}
