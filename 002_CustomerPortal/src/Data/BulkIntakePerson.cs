namespace CustomerPortal.Data;

public class BulkIntakePerson
{
    public Guid Id { get; set; }
    public string? PartnerKey { get; set; }
    public int? PartnerKind { get; set; }
    public Guid BulkIntakeId { get; set; }
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public DateOnly? DateOfBirth { get; set; }
    public string? Role { get; set; }
    public decimal? SharePercent { get; set; }
    public string? Source { get; set; }
    public string? Sources { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid? PersonId { get; set; }
    public Guid? CreatedPersonId { get; set; }
    public BulkPersonDecision Decision { get; set; }
    public string? DecisionReason { get; set; }
    public DateTimeOffset? DecidedAt { get; set; }
    public Guid? DecidedByUserId { get; set; }
    public bool PersonAnswered { get; set; }
    public string? ServiceEmail { get; set; }
    public string? StatusKey { get; set; }
    public string? CompanyRoles { get; set; }
}
