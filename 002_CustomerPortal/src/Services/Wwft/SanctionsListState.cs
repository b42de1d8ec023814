namespace CustomerPortal.Services.Wwft;

/// <summary>
/// One sanctions list's source and the state of its last load.
/// </summary>
public sealed record SanctionsListState(
    string Code, string Url, bool On, DateTimeOffset? UpdatedAt,
    int EntryCount, string? Error, string? Warning)
{
    /// <summary>
    /// The display name is looked up from Code, so it cannot disagree with it.
    /// </summary>
    public string Name => SanctionsLists.Name(Code);
}
