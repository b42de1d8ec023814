namespace CustomerPortal.Data;

/// <summary>
/// Open is zero, so a new holding match stays visible to staff only until the customer answers.
/// </summary>
public enum KvkHoldingStatus
{
    /// <summary>Staff see it; the customer does not know ("match found" page).</summary>
    Open = 0,
    /// <summary>The customer accepted. Even if the extraction is empty, the company gets a portal.</summary>
    Accepted = 1,
    /// <summary>The customer declined; the holding stays a KVK-only client for good.</summary>
    Declined = 2,
}
