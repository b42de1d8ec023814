namespace CustomerPortal.Services.Tax;

/// <summary>
/// The ZVW estimate of a return. It shows, it does not change the return.
/// </summary>
public sealed record ZvwEstimate(decimal WageWithEmployerLevy, decimal OwnBase,
    decimal Counted, decimal Rate, decimal Max, decimal Due,
    // Rows without a recognizable ZVW component: their whole wage is counted.
    int WorkRowsWithoutZvw);

/// <summary>
/// One missing or uncertain input, by code and arguments.
/// </summary>
public sealed record TaxEstimateInput(string Code, params object[] Args);

/// <summary>
/// The estimate of income tax and ZVW of a tax year. It shows, it does not change the
/// return. The result is box 1 + box 3 tax less credits.
/// </summary>
/// <remarks>
/// Missing data is code, not zero: a row that lacks it may not count as nothing.
/// What is not known is in <see cref="Inputs"/>, each with a cause and an action.
/// The credits cannot turn the amount due negative.
/// </remarks>
public sealed class TaxEstimate
{
    /// <summary>The client's part of the return.</summary>
    public required TaxEstimatePart Client { get; init; }

    /// <summary>The partner's own part, when there is one.</summary>
    public TaxEstimatePart Partner { get; init; }

    /// <summary>
    /// The ZVW contribution, kept apart from the income tax parts.
    /// </summary>
    public required ZvwEstimate Zvw { get; init; }

    /// <summary>
    /// Income tax of both parts; zero is added for the partner when there is none.
    /// </summary>
    public decimal TogetherIncomeTax => Client.IncomeTax + (Partner?.IncomeTax ?? 0m);
    /// <summary>
    /// Balance of both parts. It leaves out the ZVW contribution, unlike Balance.
    /// </summary>
    public decimal TogetherBalance => Client.Balance + (Partner?.Balance ?? 0m);

    /// <summary>The income tax and the contribution are collected together.</summary>
    public decimal Balance => Client.Balance + Zvw.Due;
    /// <summary>
    /// Missing or uncertain inputs, each by code and arguments.
    /// </summary>
    public IReadOnlyList<TaxEstimateInput> Inputs { get; init; } = [];
    /// <summary>
    /// Keys of conditions that make the estimate less reliable, such as the AOW age.
    /// </summary>
    public IReadOnlyList<string> Unreliable { get; init; } = [];
    /// <summary>Rules applied whose parameters are not verified.</summary>
    public IReadOnlyList<string> UnverifiedRules { get; init; } = [];

    // The client's figures, as the estimate view reads them from the estimate itself.
    public decimal Work => Client.Work;
    public decimal OtherIncome => Client.OtherIncome;
    public decimal Home => Client.Home;
    public decimal Deductions => Client.Deductions;
    public decimal Box1Income => Client.Box1Income;
    public decimal Box1Tax => Client.Box1Tax;
    public decimal LabourIncome => Client.LabourIncome;
    public decimal CollectiveIncome => Client.CollectiveIncome;
    public decimal GeneralCredit => Client.GeneralCredit;
    public decimal LabourCredit => Client.LabourCredit;
    public decimal Credits => Client.Credits;
    public decimal CreditsAvailable => Client.CreditsAvailable;
    public decimal Box3Tax => Client.Box3Tax;
    public decimal IncomeTax => Client.IncomeTax;
    public decimal WageTax => Client.WageTax;
    public decimal? ProvisionalPaid => Client.ProvisionalPaid;
}
