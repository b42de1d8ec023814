namespace CustomerPortal.Data;

/// <summary>An identity document read from an uploaded picture (its machine-readable zone), and the decision on it.</summary>
public class WwftIdDocument
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Guid? UploadId { get; set; }
    public Guid? PersonId { get; set; }
    /// <summary>
    /// PersonId and ProposedPersonId are separate, so a suggested person can be held before one is
    /// set.
    /// </summary>
    public Guid? ProposedPersonId { get; set; }
    public string FileName { get; set; } = "";
    public string DocumentKind { get; set; } = "";
    public WwftIdDocumentStatus Status { get; set; }
    public string? IssuingCountry { get; set; }
    public string? Nationality { get; set; }
    /// <summary>
    /// The document number is stored only in this masked form.
    /// </summary>
    public string? NumberMasked { get; set; }
    public string? Surname { get; set; }
    public string? GivenNames { get; set; }
    public DateOnly? BirthDate { get; set; }
    public string? PlaceOfBirth { get; set; }
    public string? Sex { get; set; }
    public int? HeightCm { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    public bool MrzValid { get; set; }
    public string? FailedChecks { get; set; }
    public string? CorrectedFields { get; set; }
    public string? LearnedFields { get; set; }
    public DateOnly? CheckedOn { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? DecidedAt { get; set; }
    public string? DecidedByName { get; set; }
    public DateTimeOffset? AutoAppliedAt { get; set; }
    public string? AutoAppliedJson { get; set; }
}
