namespace CustomerPortal.Data;

/// <summary>One person's PEP and identity check on a customer's file.</summary>
public class WwftPersonCheck
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Guid PersonId { get; set; }
    public Person? Person { get; set; }
    public WwftPepStatus PepStatus { get; set; }
    public DateOnly? PepCheckedOn { get; set; }
    public string? PepNote { get; set; }
    public WwftVerificationMethod IdentityMethod { get; set; }
    public DateOnly? IdentityVerifiedOn { get; set; }
    /// <summary>Further nationalities, two-letter codes separated by commas.</summary>
    public string? OtherNationalities { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public string? UpdatedByName { get; set; }
}
