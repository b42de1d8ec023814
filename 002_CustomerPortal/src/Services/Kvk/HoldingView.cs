using CustomerPortal.Data;

namespace CustomerPortal.Services.Kvk;

/// <summary>
/// A company together with its holding proposal and, where known, the company at the top of
/// its chain.
/// </summary>
public sealed record HoldingView(
    Guid AnchorId,
    string AnchorName,
    HoldingProposal Proposal,
    Guid? TopId,
    string TopName);
