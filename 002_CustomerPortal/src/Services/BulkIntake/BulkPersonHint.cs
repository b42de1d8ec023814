using CustomerPortal.Data;

namespace CustomerPortal.Services.BulkIntake;

/// <param name="Name">The printed name.</param>
/// <param name="DateOfBirth">The printed date of birth; null where the block states none.</param>
/// <param name="Role">What the block says the person holds; null where none is named.</param>
/// <param name="SharePercent">The printed share percentage; null where none is printed.</param>
/// <param name="Heading">The label the document printed the block under; null unlabeled.</param>
public sealed record BulkPersonHint(
    string Name,
    DateOnly? DateOfBirth,
    CompanyRole? Role,
    decimal? SharePercent,
    string? Heading)
{
    /// <summary>
    /// Whether this hint only supplies details for a person another hint already names.
    /// </summary>
    public bool EnrichOnly { get; init; }

    /// <summary>
    /// Whether <see cref="Name"/> is kept exactly as printed.
    /// </summary>
    public bool NameAsPrinted { get; init; }
}
