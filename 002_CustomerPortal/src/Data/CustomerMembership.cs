/*
 * Links a user to a customer with no Id of its own; CompanyAccess and the creation fields sit on
 * the link itself.
 */
namespace CustomerPortal.Data;

public class CustomerMembership
{
    public Guid UserId { get; set; }
    public Guid CustomerId { get; set; }
    public bool CompanyAccess { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedByName { get; set; }
    public Customer? Customer { get; set; }
    public AppUser User { get; set; } = null!;
}
