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

    // ---- Added by the persons part (/Admin/ExternalContacts; also read by Services/SecureMessages/ExternalContacts) ----
    /// <summary>A new contact is active; switching off keeps the card and its messages.</summary>
    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? DeactivatedAt { get; set; }
}
