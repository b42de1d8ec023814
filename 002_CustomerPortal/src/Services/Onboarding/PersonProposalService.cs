/*
 * Immutable records hold what was extracted from uploaded files (per-file suggestions, person
 * proposals, intake assets, an ID document count) plus a checklist that is ready once every item
 * is done.
 */
using CustomerPortal.Data;

namespace CustomerPortal.Services.Onboarding;

public sealed record ExtractSuggestion(
    int Index, string Name, CompanyRole Role, decimal? Share, bool IsHolding,
    string? Existing, string Choice, bool OneClick, bool OfferCreate,
    int? DirectorRow);

public sealed record FileExtract(
    string FileName, Guid? UploadId, Guid? BulkItemId)
{
    public bool Read { get; init; }
    public string? Payload { get; init; }
    /// <summary>
    /// Defaults to an empty list, so Any and SuggestionsFor can read it without a null check.
    /// </summary>
    public List<ExtractSuggestion> Suggestions { get; init; } = [];
}

public sealed record FileProposals(
    List<FileExtract> Extracts,
    List<FilePersonProposal> Persons,
    List<(Guid AssetId, string Kind)> Intakes,
    int IdDocuments)
{
    /// <summary>
    /// Intakes alone never make this true; only suggestions, person proposals or a positive
    /// IdDocuments count do.
    /// </summary>
    public bool Any => Extracts.Any(e => e.Suggestions.Count > 0)
        || Persons.Count > 0 || IdDocuments > 0;

    /// <summary>(extract, voorstel) paren, gefilterd op holding.</summary>
    public IEnumerable<(FileExtract Extract, ExtractSuggestion Suggestion)>
        SuggestionsFor(bool holdings)
        => Extracts.SelectMany(e => e.Suggestions
            .Where(s => s.IsHolding == holdings)
            .Select(s => (e, s)));
}

public sealed record WwftReadinessItem(string Text, bool Done, bool ByClient);

public sealed record WwftReadiness(List<WwftReadinessItem> Items)
{
    /// <summary>
    /// All returns true on an empty list, so a checklist without items counts as ready.
    /// </summary>
    public bool Ready => Items.All(i => i.Done);
}
