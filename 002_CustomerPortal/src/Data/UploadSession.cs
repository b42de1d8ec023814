/*
 * Tracks an upload in progress: DeclaredSize against BytesReceived, the Graph upload URL held in
 * protected form, status and error code, and expiry and last activity, along with optional target
 * folder, note, person and hash fields.
 */
namespace CustomerPortal.Data;

public class UploadSession
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Guid UserId { get; set; }
    public string FileName { get; set; } = "";
    public long DeclaredSize { get; set; }
    /// <summary>
    /// Compared with DeclaredSize; with DeclaredSize 100 and BytesReceived 40, 60 bytes remain
    /// outstanding.
    /// </summary>
    public long BytesReceived { get; set; }
    public string GraphUploadUrlProtected { get; set; } = "";
    public UploadStatus Status { get; set; }
    public string? ErrorCode { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset LastActivityAt { get; set; }

    public string? TargetFolderItemId { get; set; }

    public Guid? UploadNoteId { get; set; }

    public Guid? PrivatePersonId { get; set; }

    public string? ContentSha256 { get; set; }
}
