namespace CustomerPortal.Data;

/// <summary>
/// Resumable-upload state for <see cref="DocumentUpload"/>.
/// </summary>
public enum UploadStatus
{
    /// <summary>No chunk yet.</summary>
    Uploading = 0,
    /// <summary>Finalized: the file is a normal <see cref="TaxDocument"/> row.</summary>
    Completed = 1,
    /// <summary>First chunk's magic-byte check failed; no document row.</summary>
    Failed = 2,
    /// <summary>Customer deleted the upload; file removed.</summary>
    Cancelled = 3,
    /// <summary>No activity for 24 hours; swept up by the abandon job.</summary>
    Abandoned = 4,
}
