namespace CustomerPortal.Services.Wwft;

/// <summary>What is read from the national terrorism list: the names found and the warnings raised.</summary>
public sealed record TerrorismListResult(List<SanctionsName> Names, List<string> Warnings);
