using CustomerPortal.Data;

namespace CustomerPortal.Services.Kvk;

/// <summary>
/// A proposal for one shareholder that is a registered company: the company below it, the
/// KvK number, name, legal form and address of the parent company, where the data came from,
/// whether it is the sole shareholder and also a director, the existing company that already
/// carries that KvK number (if any), and the share percentage where one is known.
/// </summary>
public sealed record HoldingProposal(
    Guid BelowId,
    string BelowName,
    string KvkNumber,
    string Name,
    LegalForm Form,
    KvkHoldingSource Source,
    bool SoleShareholder,
    bool AlsoDirector,
    string AddressText,
    Guid? ExistingId,
    string ExistingName,
    decimal? Share);
