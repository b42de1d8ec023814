namespace CustomerPortal.Data;

/// <summary>
/// Which box a document of a bulk intake run lands in.
/// </summary>
public enum BulkBucket
{
    /// <summary>
    /// Important is zero, so a document whose bucket was never set counts as important.
    /// </summary>
    Important = 0,
    Doubt = 1,
    NotNeeded = 2,
}
