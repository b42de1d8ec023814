namespace CustomerPortal.Services.Tax;

/// <summary>One progressive tax bracket: income up to <paramref name="UpTo"/> is taxed at <paramref name="Rate"/>. null = no upper bound.</summary>
public sealed record Bracket(decimal? UpTo, decimal Rate);

/// <summary>Box 3 bracket: the savings share that applies up to <paramref name="UpTo"/>. null = no upper bound.</summary>
public sealed record Box3Bracket(decimal? UpTo, decimal SavingsShare);
