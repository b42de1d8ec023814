namespace CustomerPortal.Data;

public class SecurityAlert
{
    public Guid Id { get; set; }
    public string? ArgsJson { get; set; }
    public DateTimeOffset At { get; set; }
    public string? Kind { get; set; }
    public string? Subject { get; set; }
    public string? Text { get; set; }
}
