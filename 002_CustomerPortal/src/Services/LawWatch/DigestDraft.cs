using CustomerPortal.Data;
using CustomerPortal.Services.Rvo;
using CustomerPortal.Services.Tax;

namespace CustomerPortal.Services.LawWatch;

/// <summary>
/// One advisor's digest, ready to preview or send.
/// </summary>
public sealed record DigestDraft(
    AccountManager Advisor,
    DateTimeOffset Since,
    DateTimeOffset Until,
    IReadOnlyList<MatchedItem> Items,
    string Language,
    string Subject,
    string Body,
    bool OptedOut,
    IReadOnlyList<RvoDigestItem>? Subsidies = null,
    AllowanceDigest? Allowances = null)
{
    /// <summary>
    /// True when any of the three sections has an entry; null Subsidies or Allowances count as
    /// empty, so a draft with no law items can still be sent for subsidies or allowances alone.
    /// </summary>
    public bool HasContent =>
        Items.Count > 0 ||
        (Subsidies is { Count: > 0 }) ||
        (Allowances?.Items is { Count: > 0 });

    /// <summary>Distinct clients across the advisor's matched items.</summary>
    public int ClientCount => Items.SelectMany(i => i.Clients).Select(c => c.Client.CustomerId).Distinct().Count();
}
