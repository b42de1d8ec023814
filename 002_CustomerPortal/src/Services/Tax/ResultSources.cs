/*
 * Holds the fixed source codes a business result may carry, and checks whether a posted string is
 * one of them.
 */
namespace CustomerPortal.Services.Tax;

/// <summary>Where a business result came from.</summary>
public static class ResultSources
{
    public const string Manual = "manual";
    public const string AnnualAccounts = "annual-accounts";
    public const string TaxReturn = "tax-return";
    public const string Forecast = "forecast";

    public static readonly IReadOnlyList<string> All = [Manual, AnnualAccounts, TaxReturn, Forecast];

    /// <summary>
    /// Null is rejected; matching is exact and case-sensitive, so "Manual" or "tax-return " is
    /// unknown.
    /// </summary>
    public static bool IsKnown(string? s) => s is not null && All.Contains(s);
}
