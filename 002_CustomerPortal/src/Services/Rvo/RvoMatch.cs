namespace CustomerPortal.Services.Rvo;

/// <summary>What it needs to know about a customer: the client facts, its SBI codes and
/// texts, and where it operates.</summary>
public sealed record RvoCompany(
    CustomerPortal.Services.LawWatch.ClientFacts Facts,
    IReadOnlyList<string> SbiCodes,
    IReadOnlyList<string>? SbiTexts = null,
    string? Province = null);

/// <summary>One customer, matched.</summary>
public sealed record RvoHit(Guid CustomerId, IReadOnlyList<string> Reasons, int Score = 0);
