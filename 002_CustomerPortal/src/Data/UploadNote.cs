/*
 * Stores a user's note for a customer, and MaxLength declares a 1000-character limit for Text.
 */
namespace CustomerPortal.Data;

public class UploadNote
{
    public const int MaxLength = 1000;

    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Guid UserId { get; set; }
    public AppUser? User { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    public string Text { get; set; } = "";
}
