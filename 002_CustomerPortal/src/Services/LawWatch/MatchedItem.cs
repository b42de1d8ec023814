using CustomerPortal.Data;

namespace CustomerPortal.Services.LawWatch;

/// <summary>A law-watch item with the clients it concerns (and why).</summary>
public sealed record MatchedItem(LawWatchItem Item, List<ClientMatch> Clients);
