/*
 * Immutable records for bulk import: owner and company rows as they arrive from the file, plus
 * per-owner summaries built from counts by type.
 */
using CustomerPortal.Data;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// One owner as it arrives from the import file.
/// </summary>
public sealed record BulkOwnerInput(
    Guid? PersonId,
    string RoleCode,
    decimal? Share,
    DateOnly? DateOfBirth,
    string? Street,
    string? HouseNumber,
    string? Postcode,
    string? City,
    string? Partner,
    RelationKind PartnerKind);

/// <summary>
/// One company row, with a main address and further addresses in ExtraLocations.
/// </summary>
public sealed record BulkCompanyInput(
    string Name,
    string KvkNumber,
    LegalForm LegalForm,
    string? Street,
    string? HouseNumber,
    string? Postcode,
    string? City,
    IReadOnlyList<BulkAddress> ExtraLocations);

public sealed record BulkKindCount(string Type, int Count);

/// <summary>
/// Total is given separately, not summed from Kinds here.
/// </summary>
public sealed record BulkOwnerGroup(
    Guid? PersonId,
    string Name,
    IReadOnlyList<BulkKindCount> Kinds,
    int Total,
    bool Approved);
