namespace CustomerPortal.Services.LawWatch;

/// <summary>
/// What one fetch tick did, for the status panel.
/// </summary>
public sealed record LawWatchFetchSummary(int NewItems, IReadOnlyList<LawWatchSourceStatus> Sources)
{
    /// <summary>
    /// Also true when Sources is empty, so a tick with every source disabled reports success.
    /// </summary>
    public bool Ok => Sources.All(s => s.Ok);
}
