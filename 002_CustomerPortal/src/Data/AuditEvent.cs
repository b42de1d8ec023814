namespace CustomerPortal.Data;

/// <summary>
/// Audit row with a long key that keeps its own copy of names and ids.
/// </summary>
public class AuditEvent
{
    public long Id { get; set; }
    public DateTimeOffset At { get; set; }
    public string EventType { get; set; } = ""; // e.g. login.succeeded
    // Null for failed logins with unknown account
    public Guid? ActorUserId { get; set; }
    // Display name at the moment of the event
    public string? ActorName { get; set; }
    public Guid? CustomerId { get; set; }
    public string? TargetType { get; set; }
    public string? TargetId { get; set; }
    public string? Ip { get; set; }
    public string? DetailsJson { get; set; }
}
