/*
 * Records a completed upload stored in SharePoint with its customer, user, size and session. Later
 * it gains categorising, filing, pairing of ID sides, person linking and content-hash checks.
 */
namespace CustomerPortal.Data;

public class Upload
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Guid UserId { get; set; }
    public string FileName { get; set; } = "";
    public long SizeBytes { get; set; }
    public string SharePointItemId { get; set; } = "";
    public Guid? UploadSessionId { get; set; }
    public DateTimeOffset CompletedAt { get; set; }

    public Guid? UploadNoteId { get; set; }

    public string? Category { get; set; }

    /// <summary>
    /// Marks a category that was set by hand rather than left as it was.
    /// </summary>
    public bool CategoryManual { get; set; }

    public string? ClientCategory { get; set; }
    public string? ClientCategoryNote { get; set; }

    public string? SharePointPath { get; set; }

    public DateTimeOffset? FiledAt { get; set; }

    public bool UploadedByStaff { get; set; }

    public string? IdSide { get; set; }
    public string? IdSideBy { get; set; }
    /// <summary>
    /// Links this row to another upload's id, next to IdSide and the names recorded for setting the
    /// side and the pair.
    /// </summary>
    public Guid? IdFrontUploadId { get; set; }
    public string? IdPairBy { get; set; }

    public Guid? PrivatePersonId { get; set; }
    public DateTimeOffset? BsnCheckedAt { get; set; }
    public string? BsnState { get; set; }

    // SHA-256 of the uploaded bytes
    public string? ContentSha256 { get; set; }
    /// <summary>
    /// The hash is nullable while this flag defaults to false, so a hash can be stored before it is
    /// marked verified.
    /// </summary>
    public bool ContentSha256Verified { get; set; }
}
