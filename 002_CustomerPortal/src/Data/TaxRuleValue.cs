namespace CustomerPortal.Data;

public class TaxRuleValue
{
    public Guid Id { get; set; }
    public int Year { get; set; }
    public string Key { get; set; } = "";
    public string? Reason { get; set; }
}
