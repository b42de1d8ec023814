namespace CustomerPortal.Data;

/// <summary>One identity check through a provider (iDIN, an eID broker or the simulated one) and what it returned.</summary>
public class WwftIdentityVerification
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Guid? PersonId { get; set; }
    public Guid? UserId { get; set; }
    public string Provider { get; set; } = "";
    public string? TransactionId { get; set; }
    public string VerifiedName { get; set; } = "";
    public DateOnly? DateOfBirth { get; set; }
    public string? VerifiedAddress { get; set; }
    public DateTimeOffset VerifiedAt { get; set; }
    public bool Simulated { get; set; }
    /// <summary>The verified name fits the person's name (and date of birth) in the portal.</summary>
    public bool NameMatched { get; set; }
    /// <summary>The file's risk when the check was made.</summary>
    public WwftRiskLevel? RiskLevel { get; set; }
}
