/*
 * Records that a customer opted out of birthday mails, and when and by whom.
 */
namespace CustomerPortal.Data;

public class BirthdayMailOptOut
{
    public Guid CustomerId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedByName { get; set; }
}
