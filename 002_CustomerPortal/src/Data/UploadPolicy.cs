namespace CustomerPortal.Data;

// A null CustomerId row is the global default.
public class UploadPolicy
{
    /// <summary>
    /// Row for one customer; the global default row has a null CustomerId.
    /// </summary>
    public Guid Id { get; set; }
    public Guid? CustomerId { get; set; }
    public long MaxFileBytes { get; set; }
    public string AllowedExtensions { get; set; } = ""; // lowercase, comma separated
    /// <summary>
    /// Null means no daily limit.
    /// </summary>
    public int? MaxFilesPerDay { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
