namespace CustomerPortal.Data;

public class BulkIntakePerson
{
    public Guid Id { get; set; }
    public string? PartnerKey { get; set; }
    public int? PartnerKind { get; set; }
    public Guid BulkIntakeId { get; set; }
}
