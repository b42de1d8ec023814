namespace CustomerPortal.Services.Companies;

using CustomerPortal.Data;

/// <summary>
/// One structural requirement: at least <c>Min</c> contacts with one
/// of <c>Roles</c>, or a warning with the offered add action.
/// </summary>
public sealed record StructureRequirement(
    string Code,
    IReadOnlyList<CompanyRole> Roles,
    int Min,
    string Text,
    CompanyRole AddRole,
    string AddLabel,
    IssueSeverity Severity = IssueSeverity.Missing,
    bool PersonsOnly = false);
