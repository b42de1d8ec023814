namespace CustomerPortal.Data;

public class BulkIntakeRule
{
    public Guid Id { get; set; }
}
