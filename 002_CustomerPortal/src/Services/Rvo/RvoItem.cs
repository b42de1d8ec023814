namespace CustomerPortal.Services.Rvo;

/// <summary>One scheme as the RVO open data lists it.</summary>
public sealed record RvoItem(
    string Id,
    string Title,
    string Url,
    string? Intro,
    string Type,
    IReadOnlyList<string> Sectors,
    IReadOnlyList<string> Targets,
    IReadOnlyList<string> Subjects,
    IReadOnlyList<string> Tags,
    IReadOnlyList<string> Countries,
    DateTimeOffset? Created,
    DateTimeOffset? Changed,
    string? Status,
    DateOnly? OpensOn,
    DateOnly? ClosesOn);
