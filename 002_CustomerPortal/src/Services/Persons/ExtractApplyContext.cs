using CustomerPortal.Services.Companies;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// In-memory state for one extraction run: the actor, the resolved
/// <see cref="CompanyEdit"/>, and the snapshot-id → person-id map.
/// </summary>
public sealed class ExtractApplyContext
{
    /// <summary>Actor on this conversation.</summary>
    public required ProfileActor Actor { get; init; }

    /// <summary>
    /// Resolved lazily; null until first set, then reused for the rest
    /// of the run.
    /// </summary>
    public CompanyEdit? CompanyEdit { get; set; }

    /// <summary>
    /// Snapshot-id (the integer emitted in the snapshot JSON) →
    /// the stored person Guid.
    /// </summary>
    public Dictionary<int, Guid> Persons { get; } = new();
}
