namespace CustomerPortal.Data;

/// <summary>
/// SameAddress is zero, so a source left unset reads as the address heuristic.
/// </summary>
public enum KvkHoldingSource
{
    /// <summary>Same address as the company (heuristic at import, or set by staff on the page).</summary>
    SameAddress = 0,
    /// <summary>Named in the uploaded KVK extract.</summary>
    Extract = 1,
}
