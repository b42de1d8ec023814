/*
 * Join row linking a customer to an account manager, with a creation time.
 */
namespace CustomerPortal.Data;

public class CustomerShieldAdvisor
{
    public Guid CustomerId { get; set; }
    public Guid AccountManagerId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
