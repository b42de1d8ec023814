namespace CustomerPortal.Data;

public class SecureMessageRecipient
{
    public Guid Id { get; set; }
    public string? CodeHash { get; set; }
    public string? Email { get; set; }
    public Guid? ExternalContactId { get; set; }
    public SecureMessage? Message { get; set; }
    public Guid MessageId { get; set; }
    public string? Mobile { get; set; }
    public string? Name { get; set; }
    public string? Organisation { get; set; }
    public string? SessionHash { get; set; }
    public string? TokenHash { get; set; }
    public Guid UserId { get; set; }
}
