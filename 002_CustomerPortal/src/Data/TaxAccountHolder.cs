namespace CustomerPortal.Data;

public class TaxAccountHolder
{
    public Guid Id { get; set; }
}
