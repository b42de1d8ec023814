namespace CustomerPortal.Services.Tax;

/// <summary>
/// A message code with its arguments.
/// </summary>
public sealed record AllowanceNote(string Code, params object[] Args);

/// <summary>
/// Earnings from work by kind (wages / profit / other).
/// </summary>
public sealed record AllowanceLabour(decimal Wages, decimal Profit, decimal OtherWork)
{
/// <summary>
/// For example, wages 30000, profit 5000 and other work 1000 give a total of 36000.
/// </summary>
public decimal Total => Wages + Profit + OtherWork;
}
