namespace CustomerPortal.Data;

public class TaxOverviewEntry
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
}
