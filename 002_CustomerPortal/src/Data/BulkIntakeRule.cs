namespace CustomerPortal.Data;

public class BulkIntakeRule
{
    public Guid Id { get; set; }
    public string Key { get; set; } = "";
    public BulkRuleKind Kind { get; set; }
    public string Label { get; set; } = "";
    public BulkBucket Bucket { get; set; }
    public string? Topic { get; set; }
    public string? Note { get; set; }
    public int TimesApplied { get; set; }
    public string? CreatedByName { get; set; }
}
