/*
 * Holds one year's tax, credit and allowance figures. Each figure is wrapped in Rated together
 * with a RateCheck, a source and a flag. The core rates come in through the positional
 * constructor, and the required init properties must also be set in the object initializer. The
 * remaining properties default to zero or an empty array marked Official. The computed flags at
 * the end read those values to tell callers which schemes and box 3 methods apply to the year.
 */
using System;

namespace CustomerPortal.Services.Tax;

/// <summary>
/// One calculation year's brackets, forfait table, constants and credit
/// figures, each constant carrying the source that proves it.
/// </summary>
public sealed record TaxYearRates(
    int Year,
    Rated<ForfaitBand[]> Forfait,
    Rated<decimal> HillenPercentage,
    Rated<decimal> MaxDeductionRate,
    Rated<Bracket[]> Box1,
    Rated<decimal> Box3TaxFreeAllowance,
    Rated<decimal> Box3DebtThreshold,
    Rated<decimal> Box3Rate,
    Rated<decimal> Box3ReturnBank,
    Rated<decimal> Box3ReturnOther,
    Rated<decimal> Box3ReturnDebts,
    Rated<CareThreshold> CareSingle,
    Rated<CareThreshold> CarePartner,
    Rated<decimal> GiftsThresholdPercentage,
    Rated<decimal> GiftsThresholdMinimum)
{
    /// <summary>
    /// Because this and the following required properties are required, a TaxYearRates cannot
    /// compile without giving each of them a value in its initializer.
    /// </summary>
    public required Rated<decimal> GeneralCreditMax { get; init; }

    public required Rated<decimal> GeneralCreditPhaseOutFrom { get; init; }

    public required Rated<decimal> GeneralCreditPhaseOutRate { get; init; }

    /// <summary>
    /// The labour credit is a whole band table rather than one figure.
    /// </summary>
    public required Rated<LabourBand[]> LabourCredit { get; init; }

    /// <summary>
    /// The employer rate and the own rate each sit beside ZvwMaxIncome in the same record.
    /// </summary>
    public required Rated<decimal> ZvwRateEmployer { get; init; }

    public required Rated<decimal> ZvwRateOwn { get; init; }

    public required Rated<decimal> ZvwMaxIncome { get; init; }

    public required Rated<decimal> SelfEmployedDeduction { get; init; }

    public required Rated<decimal> StarterDeduction { get; init; }

    public required Rated<decimal> MkbExemption { get; init; }

    /// <summary>
    /// The low rate, bracket amount and high rate are three separate values; nothing here checks
    /// that they are consistent with each other.
    /// </summary>
    public required Rated<decimal> VpbLowRate { get; init; }

    public required Rated<decimal> VpbBracket { get; init; }

    public required Rated<decimal> VpbHighRate { get; init; }

    /// <summary>
    /// A year that leaves this out gets 0 labelled as Official, not a missing value.
    /// </summary>
    public Rated<decimal> GeneralCreditMinimum { get; init; } =
        new(0m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/heffingskortingen/algemene_heffingskorting/", false);

    /// <summary>
    /// The empty default makes Box3UsesBrackets false, so years without brackets fall back to the
    /// category returns.
    /// </summary>
    public Rated<Box3Bracket[]> Box3Brackets { get; init; } =
        new(Array.Empty<Box3Bracket>(), RateCheck.Official, "https://wetten.overheid.nl/BWBR0011353", false);

    public Rated<decimal> Box3MixReturnSavings { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0011353", false);

    public Rated<decimal> Box3MixReturnInvestments { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0011353", false);

    /// <summary>
    /// The IACK figures all default to 0. HasIack looks only at IackRate, so setting IackMax alone
    /// does not switch the credit on.
    /// </summary>
    public Rated<decimal> IackMinIncome { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0011353", false);

    public Rated<decimal> IackRate { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0011353", false);

    public Rated<decimal> IackMax { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0011353", false);

    public Rated<decimal> IackRateAow { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0011353", false);

    public Rated<decimal> IackMaxAow { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0011353", false);

    /// <summary>
    /// Both HasHealthAllowance and HasChildBudget use this threshold. Leaving it at 0 disables both
    /// flags, even when their own amounts are set.
    /// </summary>
    public Rated<decimal> AllowanceThresholdIncome { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0018451", false);

    public Rated<decimal> HealthStandardPremium { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0018451", false);

    public Rated<decimal> HealthNormSingle { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0018451", false);

    public Rated<decimal> HealthNormPartner { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0018451", false);

    public Rated<decimal> HealthNormRate { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0018451", false);

    public Rated<decimal> AllowanceAssetsSingle { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0018451", false);

    public Rated<decimal> AllowanceAssetsPartner { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0018451", false);

    public Rated<decimal> ChildBudgetPerChild { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0022751", false);

    public Rated<decimal> ChildBudget12 { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0022751", false);

    public Rated<decimal> ChildBudget16 { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0022751", false);

    public Rated<decimal> ChildBudgetSingleParent { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0022751", false);

    public Rated<decimal> ChildBudgetPartnerExtra { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0022751", false);

    public Rated<decimal> ChildBudgetRate { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0022751", false);

    public Rated<decimal> AllowanceMinimum { get; init; } =
        new(0m, RateCheck.Official, "https://wetten.overheid.nl/BWBR0018472", false);

    /// <summary>
    /// This is true only for a strictly positive rate; a negative or zero rate counts as absent.
    /// </summary>
    public bool HasIack => IackRate.Value > 0m;

    /// <summary>
    /// Both values must be positive. For example, a premium of 1500 with a threshold of 0 still
    /// yields false.
    /// </summary>
    public bool HasHealthAllowance =>
        HealthStandardPremium.Value > 0m && AllowanceThresholdIncome.Value > 0m;

    /// <summary>
    /// As with the health allowance, a positive per-child amount is not enough unless the shared
    /// threshold is also positive.
    /// </summary>
    public bool HasChildBudget =>
        ChildBudgetPerChild.Value > 0m && AllowanceThresholdIncome.Value > 0m;

    /// <summary>
    /// Any non-empty array counts; the contents of the brackets are not inspected.
    /// </summary>
    public bool Box3UsesBrackets => Box3Brackets.Value.Length != 0;

    /// <summary>
    /// This is true whenever no brackets are set. With brackets present, it is true only if at
    /// least one of the bank, other or debt returns is nonzero. If brackets are set and all three
    /// returns are 0, the result is false.
    /// </summary>
    public bool Box3HasCategories =>
        !Box3UsesBrackets
        || Box3ReturnBank.Value != 0m
        || Box3ReturnOther.Value != 0m
        || Box3ReturnDebts.Value != 0m;
}
