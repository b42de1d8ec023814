/*
 * Records for a knowledge-pack import: per-row items with state and optional existing id or
 * reason, a plan grouping them, and final outcome totals.
 */
namespace CustomerPortal.Services.Recognition.KnowledgePacks;

public sealed record ImportItem(
    KnowledgePart Part, string Label, ImportState State, object Row,
    Guid? ExistingId, string? Reason);

public sealed record ImportPlan(
    KnowledgePack Pack,
    IReadOnlyList<ImportItem> Items,
    IReadOnlyList<string> UnknownParts)
{
    /// <summary>
    /// Scans every item on each call, counting those that match both part and state; returns zero
    /// when none match.
    /// </summary>
    public int Count(KnowledgePart part, ImportState state) =>
        Items.Count(i => i.Part == part && i.State == state);
}

public sealed record ImportResult(
    int Added, int Overwritten, int Kept, int Same, int Refused);
