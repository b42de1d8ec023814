/*
 * Fixed section keys that tax rows and sums are grouped by, plus the list of sections IsKnown
 * accepts and the financing-cost figure keys.
 */
namespace CustomerPortal.Services.Tax;

public static class TaxSections
{
    public const string Work = "work";
    public const string Woz = "home-woz";
    public const string Mortgage = "home-mortgage";
    public const string Bank = "box3-bank";
    public const string Investments = "box3-investments";
    public const string Debts = "box3-debts";
    public const string Healthcare = "pga-healthcare";
    public const string Alimony = "pga-alimony";
    public const string Gifts = "pga-gifts";
    public const string Annuity = "annuity";
    public const string Profit = "box1-profit";
    public const string OtherWork = "box1-other-work";
    public const string Provisional = "provisional-assessment";
    /// <summary>The financing costs (cost-* keys) are figures of the mortgage section.</summary>
    public const string MortgageCosts = Mortgage;

    /// <summary>
    /// Null is rejected; otherwise the match is exact and case-sensitive, so "work" is known but
    /// "Work" is not.
    /// </summary>
    public static bool IsKnown(string? s) => s is not null && Manual.Contains(s);

    /// <summary>
    /// Holds all thirteen section keys; MortgageCosts has no entry of its own because it equals
    /// Mortgage.
    /// </summary>
    public static readonly IReadOnlyList<string> Manual =
        [Work, Woz, Mortgage, Bank,
            Investments, Debts, Healthcare, Alimony, Gifts, Annuity, Profit, OtherWork, Provisional];

    public static readonly IReadOnlyList<string> FinancingCostKeys =
        ["cost-notary", "cost-valuation", "cost-advice", "cost-nhg", "cost-commission"];
}
