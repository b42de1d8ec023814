namespace CustomerPortal.Data;

/// <summary>
/// How a bulk intake run was started.
/// </summary>
public enum BulkIntakeMode
{
    /// <summary>The wizard: the five steps, the three boxes, the named-person question, the report.</summary>
    Wizard = 0,

    /// <summary>Files added to a customer who already has a client card (add documents to a client).</summary>
    AddDocuments = 1,
}
