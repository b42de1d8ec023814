/*
 * Defines the 2015 rate set as one TaxYearRates, filled first through positional constructor
 * arguments and then through init properties. Every value is wrapped in a Rated<T> with a
 * RateCheck flag and a source constant from TaxRates. TaxRates.All includes this instance, so
 * TaxRates.For(2015) returns it.
 */
namespace CustomerPortal.Services.Tax;

/// <summary>Rates for TY2015.</summary>
public static class TaxRates2015
{
    /// <summary>
    /// The ForfaitBand rows are contiguous: each upper bound is the next row's lower bound, up to
    /// an open-ended row from 1050000 whose fourth value 7875 equals the previous rate times its
    /// upper bound (0.0075 × 1050000). The Bracket bounds rise 19822, 33589, 57585, then null for
    /// the rest, and the middle two share 0.42. The second CareThreshold doubles the first two
    /// values of the first (7647 → 15294, 131 → 262) and keeps the rest.
    /// </summary>
    public static readonly TaxYearRates Rates = new(
        2015,
        new Rated<ForfaitBand[]>(
            new[]
            {
                new ForfaitBand(0,      12500,  0,       0),
                new ForfaitBand(12500,  25000,  0.0030m, 0),
                new ForfaitBand(25000,  50000,  0.0045m, 0),
                new ForfaitBand(50000,  75000,  0.0060m, 0),
                new ForfaitBand(75000, 1050000, 0.0075m, 0),
                new ForfaitBand(1050000,   null, 0.0235m, 7875)
            }, RateCheck.Unverified, TaxRates.WetIbUrl),
        new Rated<decimal>(1m,
            RateCheck.Official, TaxRates.HillenUrl),
        new Rated<decimal>(0.51m,
            RateCheck.Official, TaxRates.C2017Url),
        new Rated<Bracket[]>(
            new[]
            {
                new Bracket(19822,    0.365m),
                new Bracket(33589,    0.42m),
                new Bracket(57585,    0.42m),
                new Bracket(null,     0.52m)
            }, RateCheck.Official, TaxRates.MiddelingBox1Url),
        new Rated<decimal>(21330,
            RateCheck.Unverified, TaxRates.WetIbUrl),
        new Rated<decimal>(2900,
            RateCheck.Unverified, TaxRates.WetIbUrl),
        new Rated<decimal>(0.30m,
            RateCheck.Unverified, TaxRates.WetIbUrl),
        new Rated<decimal>(0m,
            RateCheck.Unverified, TaxRates.WetIbUrl),
        new Rated<decimal>(0m,
            RateCheck.Unverified, TaxRates.WetIbUrl),
        new Rated<decimal>(0m,
            RateCheck.Unverified, TaxRates.WetIbUrl),
        new Rated<CareThreshold>(
            new CareThreshold(7647m, 131m, 40619m, 0.0165m, 670m, 0.0575m),
            RateCheck.Unverified, TaxRates.Stcrt2018Url, true),
        new Rated<CareThreshold>(
            new CareThreshold(15294m, 262m, 40619m, 0.0165m, 670m, 0.0575m),
            RateCheck.Unverified, TaxRates.Stcrt2018Url, true),
        new Rated<decimal>(0.01m,
            RateCheck.Unverified, TaxRates.WetIbUrl),
        new Rated<decimal>(60m,
            RateCheck.Unverified, TaxRates.WetIbUrl))
    {
        // Each LabourBand's third value equals the row before carried forward at that row's rate:
        // 0.0181 × 9010 ≈ 163, then 163 + 0.19679 × (19463 − 9010) ≈ 2220, then 2220 − 0.04 ×
        // (100670 − 49770) = 184. GeneralCreditPhaseOutFrom repeats the first bracket bound,
        // 19822. Box3Brackets holds a single open-ended row at rate 0. This set assigns
        // GeneralCreditMinimum, which the 2016 set leaves unassigned.
        GeneralCreditMax = new Rated<decimal>(2203,
            RateCheck.Unverified, TaxRates.WetIbUrl),
        GeneralCreditPhaseOutFrom = new Rated<decimal>(19822,
            RateCheck.Unverified, TaxRates.WetIbUrl),
        GeneralCreditPhaseOutRate = new Rated<decimal>(0.0232m,
            RateCheck.Unverified, TaxRates.WetIbUrl),
        GeneralCreditMinimum = new Rated<decimal>(1342m,
            RateCheck.Unverified, TaxRates.WetIbUrl),
        LabourCredit = new Rated<LabourBand[]>(
            new[] {
                new LabourBand(0, 0.0181m, 0),
                new LabourBand(9010, 0.19679m, 163m),
                new LabourBand(19463, 0, 2220m),
                new LabourBand(49770, -0.04m, 2220m),
                new LabourBand(100670, 0, 184m)
            }, RateCheck.Unverified, TaxRates.WetIbUrl),
        ZvwRateEmployer = new Rated<decimal>(0.0695m,
            RateCheck.Unverified, TaxRates.ZvwLawUrl),
        ZvwRateOwn = new Rated<decimal>(0.0485m,
            RateCheck.Unverified, TaxRates.ZvwLawUrl),
        ZvwMaxIncome = new Rated<decimal>(51976,
            RateCheck.Unverified, TaxRates.ZvwLawUrl),
        SelfEmployedDeduction = new Rated<decimal>(7280,
            RateCheck.Unverified, TaxRates.WetIbUrl),
        StarterDeduction = new Rated<decimal>(2123,
            RateCheck.Unverified, TaxRates.WetIbUrl),
        MkbExemption = new Rated<decimal>(0.14m,
            RateCheck.Unverified, TaxRates.WetIbUrl),
        VpbLowRate = new Rated<decimal>(0.20m,
            RateCheck.Unverified, TaxRates.WetVpbUrl),
        VpbBracket = new Rated<decimal>(200000,
            RateCheck.Unverified, TaxRates.WetVpbUrl),
        VpbHighRate = new Rated<decimal>(0.25m,
            RateCheck.Unverified, TaxRates.WetVpbUrl),
        Box3Brackets = new Rated<Box3Bracket[]>(
            new[] { new Box3Bracket(null, 0m) },
            RateCheck.Unverified, TaxRates.WetIbUrl),
        Box3MixReturnSavings = new Rated<decimal>(0m,
            RateCheck.Unverified, TaxRates.WetIbUrl),
        Box3MixReturnInvestments = new Rated<decimal>(0.04m,
            RateCheck.Unverified, TaxRates.WetIbUrl)
    };
}
