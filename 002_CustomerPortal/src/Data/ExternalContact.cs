namespace CustomerPortal.Data;

/// <summary>
/// An outside relation of the office (a notary, a bank) that staff can send secure messages to:
/// reached by email and a code by text message. Switched off rather than deleted once used.
/// </summary>
public class ExternalContact
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? Organisation { get; set; }
    public string Email { get; set; } = "";
    public string? Mobile { get; set; }
    public Guid? UserId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedByName { get; set; }
    public DateTimeOffset? DeactivatedAt { get; set; }
    public string? DeactivatedReason { get; set; }
}
