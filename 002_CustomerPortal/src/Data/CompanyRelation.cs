/*
 * Links a holder customer to a customer with a CompanyRole, an optional share percentage and an
 * optional end date.
 */
namespace CustomerPortal.Data;

public class CompanyRelation
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;
    public Guid HolderCustomerId { get; set; }
    public Customer Holder { get; set; } = null!;
    public CompanyRole Role { get; set; }
    public decimal? SharePercent { get; set; }
    public DateOnly? EndDate { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
