namespace CustomerPortal.Data;

/// <summary>Where an RVO match stands with the advisor.</summary>
public enum RvoMatchStatus
{
    /// <summary>
    /// New is zero, so a match with no status set counts as not yet handled.
    /// </summary>
    New = 0,
    NotRelevant = 1,
    Discussed = 2,
}
