/*
 * Links a Stak customer to a holder customer with an optional share percentage; both navigations
 * start as null! and must be loaded before use.
 */
namespace CustomerPortal.Data;

public class CompanyCertificateHolding
{
    public Guid Id { get; set; }
    public Guid StakCustomerId { get; set; }
    public Customer Stak { get; set; } = null!;
    public Guid HolderCustomerId { get; set; }
    public Customer Holder { get; set; } = null!;
    public decimal? SharePercent { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
