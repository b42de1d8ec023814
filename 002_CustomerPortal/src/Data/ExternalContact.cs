namespace CustomerPortal.Data;

public class ExternalContact
{
    public Guid Id { get; set; }
    public string? CreatedByName { get; set; }
    public string? DeactivatedReason { get; set; }
    public string? Email { get; set; }
    public string? Mobile { get; set; }
    public string? Name { get; set; }
    public string? Organisation { get; set; }
    public Guid UserId { get; set; }
}
