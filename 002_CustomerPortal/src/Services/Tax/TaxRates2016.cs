/*
 * Defines the 2016 rate set in the same shape as 2015: a TaxYearRates built from positional
 * arguments and then init properties, each value a Rated<T> with a RateCheck flag and a TaxRates
 * source constant, and reachable through TaxRates.For(2016).
 */
namespace CustomerPortal.Services.Tax;

/// <summary>Rates for TY2016.</summary>
public static class TaxRates2016
{
    /// <summary>
    /// The ForfaitBand table and both CareThreshold values are identical to 2015. The Bracket
    /// bounds change to 19922, 33715 and 66421, at 0.3655 and then two rows at 0.4040. The value
    /// cited to C2017Url drops from 0.51 to 0.505, and the six decimals after the brackets are
    /// flagged Official against Box3Werking2016Url rather than Unverified against WetIbUrl.
    /// </summary>
    public static readonly TaxYearRates Rates = new(
        2016,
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
        new Rated<decimal>(0.505m,
            RateCheck.Official, TaxRates.C2017Url),
        new Rated<Bracket[]>(
            new[]
            {
                new Bracket(19922,    0.3655m),
                new Bracket(33715,    0.4040m),
                new Bracket(66421,    0.4040m),
                new Bracket(null,     0.52m)
            }, RateCheck.Official, TaxRates.MiddelingBox1Url),
        new Rated<decimal>(24437,
            RateCheck.Official, TaxRates.Box3Werking2016Url),
        new Rated<decimal>(3000,
            RateCheck.Official, TaxRates.Box3Werking2016Url),
        new Rated<decimal>(0.30m,
            RateCheck.Official, TaxRates.Box3Werking2016Url),
        new Rated<decimal>(0m,
            RateCheck.Official, TaxRates.Box3Werking2016Url),
        new Rated<decimal>(0m,
            RateCheck.Official, TaxRates.Box3Werking2016Url),
        new Rated<decimal>(0m,
            RateCheck.Official, TaxRates.Box3Werking2016Url),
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
        // The LabourBand third values again chain from the rows before: 0.01793 × 9147 ≈ 164, then
        // 164 + 0.27698 × (19758 − 9147) ≈ 3103, then 3103 − 0.04 × (111590 − 34015) = 0, so the
        // last row starts at 0. The table is marked Unverified although it cites C2016Url, while
        // the general credit values and ZvwRateEmployer and ZvwRateOwn citing that document are
        // Official. GeneralCreditMinimum is not assigned here, unlike 2015, so it keeps whatever
        // default TaxYearRates gives it.
        GeneralCreditMax = new Rated<decimal>(2242,
            RateCheck.Official, TaxRates.C2016Url),
        GeneralCreditPhaseOutFrom = new Rated<decimal>(19922,
            RateCheck.Official, TaxRates.C2016Url),
        GeneralCreditPhaseOutRate = new Rated<decimal>(0.04822m,
            RateCheck.Official, TaxRates.C2016Url),
        LabourCredit = new Rated<LabourBand[]>(
            new[] {
                new LabourBand(0, 0.01793m, 0),
                new LabourBand(9147, 0.27698m, 164m),
                new LabourBand(19758, 0, 3103m),
                new LabourBand(34015, -0.04m, 3103m),
                new LabourBand(111590, 0, 0m)
            }, RateCheck.Unverified, TaxRates.C2016Url),
        ZvwRateEmployer = new Rated<decimal>(0.0675m,
            RateCheck.Official, TaxRates.C2016Url),
        ZvwRateOwn = new Rated<decimal>(0.055m,
            RateCheck.Official, TaxRates.C2016Url),
        ZvwMaxIncome = new Rated<decimal>(52763,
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
            RateCheck.Official, TaxRates.Box3Werking2016Url),
        Box3MixReturnSavings = new Rated<decimal>(0m,
            RateCheck.Official, TaxRates.Box3Werking2016Url),
        Box3MixReturnInvestments = new Rated<decimal>(0.04m,
            RateCheck.Official, TaxRates.Box3Werking2016Url)
    };
}
