namespace CustomerPortal.Data;

public class WwftIdDocument
{
    public Guid Id { get; set; }
    public int? HeightCm { get; set; }
    public string? PlaceOfBirth { get; set; }
    public DateTimeOffset? AutoAppliedAt { get; set; }
    public string? AutoAppliedJson { get; set; }
    public string? Sex { get; set; }
    public string? CorrectedFields { get; set; }
    public string? FailedChecks { get; set; }
    public string? LearnedFields { get; set; }
    public Guid CustomerId { get; set; }
    public string? DecidedByName { get; set; }
    public string? DocumentKind { get; set; }
    public string? FileName { get; set; }
    public string? GivenNames { get; set; }
    public string? IssuingCountry { get; set; }
    public string? Nationality { get; set; }
    public string? NumberMasked { get; set; }
    public Guid PersonId { get; set; }
    public Guid? ProposedPersonId { get; set; }
    public string? Status { get; set; }
    public string? Surname { get; set; }
    public Guid? UploadId { get; set; }
}
