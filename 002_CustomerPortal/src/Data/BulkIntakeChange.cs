/*
 * A change recorded in a bulk intake: BulkIntakeId ties it to the intake, TargetId to what
 * changed, and Before and After hold both values as text.
 */
namespace CustomerPortal.Data;

public class BulkIntakeChange
{
    public Guid Id { get; set; }
    public Guid BulkIntakeId { get; set; }
    public Guid TargetId { get; set; }
    public string Kind { get; set; } = "";
    public DateTimeOffset At { get; set; }
    public string? Field { get; set; }
    public string? Label { get; set; }
    public string? Before { get; set; }
    public string? After { get; set; }
}
