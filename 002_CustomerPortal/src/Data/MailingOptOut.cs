namespace CustomerPortal.Data;

// One opt-out per email address.
public class MailingOptOut
{
    /// <summary>
    /// One row per email address; Source records where the opt-out came from.
    /// </summary>
    public Guid Id { get; set; }
    public string Email { get; set; } = "";
    public string Source { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
}
