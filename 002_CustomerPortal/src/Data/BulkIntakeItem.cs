namespace CustomerPortal.Data;

public class BulkIntakeItem
{
    public Guid Id { get; set; }
    public string? Evidence { get; set; }
    public int? SetAsideFrom { get; set; }
    public string? SetAsideReason { get; set; }
    public Guid BulkIntakeId { get; set; }
}
