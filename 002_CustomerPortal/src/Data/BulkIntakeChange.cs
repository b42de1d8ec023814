namespace CustomerPortal.Data;

public class BulkIntakeChange
{
    public Guid Id { get; set; }
    public Guid BulkIntakeId { get; set; }
    public string TargetId { get; set; } = "";
    public Guid TraineeUserId { get; set; }
    public string? TraineeEmail { get; set; }
    public string? TraineeFirstName { get; set; }
    public string? TraineeLastName { get; set; }
    public string TraineeUsername { get; set; } = "";
    public long Kind { get; set; }
}
