namespace CustomerPortal.Data;

/// <summary>
/// Where a doubt-box document (a "document of which it must be checked what it concerns") is in
/// the session-only doubt session the advisor runs from the doubt chip on the person's Documents tab.
/// </summary>
public enum DoubtMarkState
{
    /// <summary>Marked as a doubt document by the scanner; waiting for a decision this session.</summary>
    Skipped = 0,

    /// <summary>The advisor handled it: unmarked into the ordinary file (also what happens to all
    /// of them when the session is closed).</summary>
    Handled = 1,

    /// <summary>The advisor decided the document does not belong to the file: filed AEB250
    /// "Niet relevant" with the reading as source, put aside in the quarantine box, and removed
    /// from the ordinary view (the page then looks as if the system had never filed it).</summary>
    NotRelevant = 2,
}
