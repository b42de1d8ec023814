namespace CustomerPortal.Data;

/// <summary>
/// What the advisor decided about a named person that the names in the documents point to.
/// </summary>
public enum BulkPersonDecision
{
    /// <summary>Not decided yet (the advisor has not pressed a button).</summary>
    Open = 0,

    /// <summary>Points to a person who is already in the portal (value = that person's id).</summary>
    Existing = 1,

    /// <summary>A new person to add (value = the name the advisor typed).</summary>
    New = 2,

    /// <summary>Not relevant: the documents under this name go to the not-needed box, not to a person.</summary>
    NotNeeded = 3,

    /// <summary>The advisor settled this one from the example tab (the Choose button; value = the name the example gave).</summary>
    Chosen = 4,

    /// <summary>Folded into another row that names the same person; outside the advisor's choice.</summary>
    Merged = 5,

    /// <summary>Set by the reading itself (a holder the reader found on a file); outside the advisor's choice.</summary>
    Reader = 6,
}
