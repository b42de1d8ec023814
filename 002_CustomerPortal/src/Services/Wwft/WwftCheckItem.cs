using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// One checklist row for a WWFT matter. Deliberately implementation-agnostic: each
/// store computes these from its own records.
/// </summary>
public record WwftCheckItem(
    string Key,
    string Text,
    bool Done,
    bool Required,
    string Detail = null);

/// <summary>
/// One person per gap, listing by name the due-diligence data still missing for them.
/// </summary>
public record CddGap(
    Guid PersonId,
    string Name,
    IReadOnlyList<string> Missing);
