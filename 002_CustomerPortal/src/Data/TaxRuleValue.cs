namespace CustomerPortal.Data;

public class TaxRuleValue
{
    public Guid Id { get; set; }
}
