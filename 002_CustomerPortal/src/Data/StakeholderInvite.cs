namespace CustomerPortal.Data;

public class StakeholderInvite
{
    public Guid Id { get; set; }
    public string? BaseUrl { get; set; }
    public Guid CustomerId { get; set; }
    public string? InvitedByName { get; set; }
    public Guid PersonId { get; set; }
}
