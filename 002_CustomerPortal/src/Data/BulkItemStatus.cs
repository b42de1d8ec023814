namespace CustomerPortal.Data;

/// <summary>
/// Where one document inside a bulk intake run stands.
/// </summary>
public enum BulkItemStatus
{
    /// <summary>Waiting for the reader to open it.</summary>
    Pending = 0,

    /// <summary>Read and classified.</summary>
    Read = 1,

    /// <summary>The reader could not make sense of it; shown under "could not be read".</summary>
    Failed = 2,

    /// <summary>Filed into the customer's portal.</summary>
    Filed = 3,

    /// <summary>Deleted, per the advisor's choice.</summary>
    Deleted = 4,

    /// <summary>Filing failed; shown under "could not be filed".</summary>
    FileFailed = 5,

    /// <summary>Another document in the same reading session already covers this one (the period cover).</summary>
    AlreadyInPortal = 6,
}
