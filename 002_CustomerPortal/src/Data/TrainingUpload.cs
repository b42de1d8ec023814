/*
 * One uploaded batch for training, with its byte counts, its counters of items processed, added,
 * skipped and duplicated, and any zip error.
 */
namespace CustomerPortal.Data;

public class TrainingUpload
{
    public Guid Id { get; set; }
    public string? CreatedByName { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public string FileName { get; set; } = "";
    public TrainingUploadStatus Status { get; set; }
    public long SizeBytes { get; set; }
    public long BytesReceived { get; set; }
    public int Processed { get; set; }
    /// <summary>
    /// Total can be 0, so any share built from Processed and Total must test for zero before
    /// dividing.
    /// </summary>
    public int Total { get; set; }
    public int Added { get; set; }
    public int Skipped { get; set; }
    public int Duplicates { get; set; }
    public bool Full { get; set; }
    public string? ZipError { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
