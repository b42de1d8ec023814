namespace CustomerPortal.Data;

/// <summary>
/// Where a bulk intake run stands.
/// </summary>
public enum BulkIntakeStatus
{
    /// <summary>The archive is still being uploaded.</summary>
    Uploading = 0,

    /// <summary>Uploaded and waiting until the system has time for it.</summary>
    Queued = 1,

    /// <summary>The system is open and taking the files apart.</summary>
    Unpacking = 2,

    /// <summary>The system is reading the documents, one after the other.</summary>
    Reading = 3,

    /// <summary>All the documents are read and classified; the wizard is waiting for the advisor.</summary>
    ReadyForReview = 4,

    /// <summary>The advisor has approved; the documents are being moved to the file.</summary>
    Approving = 5,

    /// <summary>Finished.</summary>
    Done = 6,

    /// <summary>Stopped by the advisor.</summary>
    Rejected = 7,

    /// <summary>Stopped by the advisor (the wizard's cancel exit).</summary>
    Cancelled = 8,
}
