/*
 * Key names the row and Value may be null; each row records when and by which user it was last
 * updated.
 */
namespace CustomerPortal.Data;

// Key-value setting with optional protection.
public class Setting
{
    public string Key { get; set; } = "";
    public string? Value { get; set; }
    public bool IsProtected { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public Guid? UpdatedByUserId { get; set; }
}
