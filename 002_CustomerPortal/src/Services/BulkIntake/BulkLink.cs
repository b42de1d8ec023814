namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// What the bulk-intake linking screen shows for one company's drop:
/// matched residents, unmatched drop names and files needing no link.
/// </summary>
public sealed record BulkLinkView(
    Guid CompanyId,
    string CompanyName,
    IReadOnlyList<BulkLinkGroup> Groups,
    IReadOnlyList<BulkUnknownName> Unknown,
    IReadOnlyList<BulkLinkFile> NotNeeded,
    IReadOnlyList<(string Name, string Id)> Owners,
    IReadOnlyList<BulkDataDifference> Differences,
    string? OtherCompany)
{
    /// <summary>Candidates already ticked to link.</summary>
    public int Ticked => Groups.Sum(g => g.Files.Count(f => f.Ticked))
        + Unknown.Sum(u => u.Files.Count(f => f.Ticked))
        + NotNeeded.Count(f => f.Ticked);

    /// <summary>Every candidate the drop offered.</summary>
    public int Total => Groups.Sum(g => g.Files.Count)
        + Unknown.Sum(u => u.Files.Count) + NotNeeded.Count;
}

/// <summary>The operator's decisions from the linking screen: which files
/// to keep, the picked owners, and the drop names as typed.</summary>
public sealed record BulkLinkInput(
    IReadOnlyCollection<Guid> Keep,
    IReadOnlyDictionary<Guid, string> Owners,
    IReadOnlyDictionary<string, string> Names);
