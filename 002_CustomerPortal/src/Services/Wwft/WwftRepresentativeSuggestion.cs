using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// One of the people a representative may be drawn from, as the picker shows it.
/// </summary>
public record RepresentativeOption(Guid PersonId, string Name, string Reason);

/// <summary>
/// The person the core question page suggests as a representative, and the people a customer may pick instead.
/// </summary>
public record RepresentativeSuggestion(
    Guid PersonId,
    string Name,
    string Reason,
    IReadOnlyList<RepresentativeOption> Others);
