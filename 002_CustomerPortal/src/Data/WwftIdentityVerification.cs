namespace CustomerPortal.Data;

public class WwftIdentityVerification
{
    public Guid Id { get; set; }
    public int? RiskLevel { get; set; }
    public string? VerifiedAddress { get; set; }
    public Guid CustomerId { get; set; }
    public Guid PersonId { get; set; }
    public string? Provider { get; set; }
    public Guid? TransactionId { get; set; }
    public Guid UserId { get; set; }
    public DateTimeOffset? VerifiedAt { get; set; }
    public string? VerifiedName { get; set; }
}
