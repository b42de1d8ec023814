namespace CustomerPortal.Data;

public class BulkIntake
{
    public Guid Id { get; set; }
    public string? ChosenAddress { get; set; }
    public string? ChosenAddressBy { get; set; }
    public string? QuestionsDone { get; set; }
    public Guid? BannerHiddenForUserId { get; set; }
    public int? BannerHiddenStatus { get; set; }
    public int? Mode { get; set; }
    public bool TracksChanges { get; set; }
    public DateTimeOffset? UndoneAt { get; set; }
    public string? UndoneByName { get; set; }
}
