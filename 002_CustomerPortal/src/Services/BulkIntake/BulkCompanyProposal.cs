using CustomerPortal.Data;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>How many of a company's files gave one postal address.</summary>
public sealed record BulkAddressCount(BulkAddress Address, int Files, int Senders, bool FromExtract)
{
    public bool Main { get; init; }

    public int Own { get; init; }
}

/// <summary>
/// What a company gathers from its batches: a KvK number, a name and an address.
/// </summary>
public sealed record BulkCompanyProposal(
    string? KvkNumber,
    string? Name,
    LegalForm LegalForm,
    BulkAddress? Address,
    IReadOnlyList<BulkAddressCount> Locations,
    IReadOnlyList<string> Reasons,
    Guid? ExtractItemId,
    IReadOnlyList<string> OtherKvkNumbers)
{
    public Guid? ExistingId { get; init; }
    public string? ExistingName { get; init; }

    public string? AddressSource { get; init; }

    public bool AddressChosen { get; init; }

    /// <summary>
    /// Defaults to an empty list, so readers need no null check when an initializer leaves it out.
    /// </summary>
    public IReadOnlyList<BulkAddressCount> OtherAddresses { get; init; } = Array.Empty<BulkAddressCount>();

    /// <summary>
    /// Only the KvK number, name and address count here. A proposal holding just locations, reasons
    /// or other KvK numbers still reports false.
    /// </summary>
    public bool HasAnything => KvkNumber is not null || Name is not null || Address is not null;
}
