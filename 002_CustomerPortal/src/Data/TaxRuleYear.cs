namespace CustomerPortal.Data;

public class TaxRuleYear
{
    public Guid Id { get; set; }
    public int Year { get; set; }
}
