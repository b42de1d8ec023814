/*
 * Holds one bulk intake as a flat record: the received upload with its byte and item counters, its
 * status and error code, the people involved by id and name, and the times of its later stages.
 * BulkIntakeItem, BulkIntakePerson and BulkIntakeChange rows point back to it through a Guid
 * BulkIntakeId.
 */
namespace CustomerPortal.Data;

public class BulkIntake
{
    public Guid Id { get; set; }
    public string? ChosenAddress { get; set; }
    public string? ChosenAddressBy { get; set; }
    public string? QuestionsDone { get; set; }
    public int? WizardStep { get; set; }
    public Guid? BannerHiddenForUserId { get; set; }
    public BulkIntakeStatus? BannerHiddenStatus { get; set; }
    public BulkIntakeMode? Mode { get; set; }
    public bool TracksChanges { get; set; }
    public DateTimeOffset? UndoneAt { get; set; }
    public string? UndoneByName { get; set; }
    public Guid? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public Guid? AccountManagerId { get; set; }
    public string FileName { get; set; } = "";
    public long SizeBytes { get; set; }
    public long BytesReceived { get; set; }
    /// <summary>
    /// Status is not nullable, so a new instance starts at the enum member with value 0, while
    /// BannerHiddenStatus on the same enum stays null until set.
    /// </summary>
    public BulkIntakeStatus Status { get; set; }
    public string? ErrorCode { get; set; }
    /// <summary>
    /// TotalItems can be 0, so a share such as ProcessedItems * 100 / TotalItems must test for zero
    /// first; with 30 of 120, that integer division gives 25.
    /// </summary>
    public int TotalItems { get; set; }
    public int ProcessedItems { get; set; }
    public int Documents { get; set; }
    public int? EmployeeCount { get; set; }
    public Guid? KvkExtractId { get; set; }
    public Guid? PersonsPanelPersonId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public Guid CreatedByUserId { get; set; }
    public string? CreatedByName { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? ReadyAt { get; set; }
    public bool ReadyEmailQueued { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public DateTimeOffset? ApprovedAt { get; set; }
    public Guid? ApprovedByUserId { get; set; }
    public string? ApprovedByName { get; set; }
    public DateTimeOffset? OverdueSince { get; set; }
}
