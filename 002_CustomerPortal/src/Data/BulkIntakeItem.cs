namespace CustomerPortal.Data;

public class BulkIntakeItem
{
    public Guid Id { get; set; }
    public string? Evidence { get; set; }
    public int? SetAsideFrom { get; set; }
    public string? SetAsideReason { get; set; }
    public Guid BulkIntakeId { get; set; }
    public Guid? CustomerId { get; set; }
    public int Sequence { get; set; }
    public string Path { get; set; } = "";
    public string FileName { get; set; } = "";
    public long SizeBytes { get; set; }
    public string? Sha256 { get; set; }
    public BulkItemStatus Status { get; set; }
    public BulkBucket Bucket { get; set; }
    public bool BucketByStaff { get; set; }
    public string? DocumentType { get; set; }
    public int? Confidence { get; set; }
    public int? Year { get; set; }
    public string? Reason { get; set; }
    public string? Error { get; set; }
    public string? Flags { get; set; }
    public string? Subject { get; set; }
    public string? Sender { get; set; }
    public string? KvkNumber { get; set; }
    public string? Company { get; set; }
    public string? PartnerHint { get; set; }
    public string? EmployeeKey { get; set; }
    public Guid? PersonId { get; set; }
    public Guid? DeclaringPersonId { get; set; }
    public Guid? TemplateId { get; set; }
    public Guid? UploadId { get; set; }
    public Guid? DuplicateOfId { get; set; }
    public DateTimeOffset? ReadAt { get; set; }
    public bool CanAnswer { get; set; }
}
