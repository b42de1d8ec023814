/*
 * One security alert with its kind, subject, text and arguments as JSON, an optional customer and
 * user, and whether it was mailed and when it was seen.
 */
namespace CustomerPortal.Data;

public class SecurityAlert
{
    public Guid Id { get; set; }
    public string? ArgsJson { get; set; }
    public DateTimeOffset At { get; set; }
    public string? Kind { get; set; }
    public string? Subject { get; set; }
    public string? Text { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid? UserId { get; set; }
    public bool Mailed { get; set; }
    public DateTimeOffset? SeenAt { get; set; }
}
