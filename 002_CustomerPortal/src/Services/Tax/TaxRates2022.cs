/*
 * Supplies the 2022 rate set as one static TaxYearRates object, constructed on first use of the
 * class and published through Rates. The object is filled in two stages: positional arguments in
 * the order fixed by the TaxYearRates constructor, then named properties assigned by the object
 * initializer afterwards. All values are wrapped in Rated<T> with RateCheck.Official, a source
 * string and false. The ForfaitBand rows chain without gaps, each row starting at the previous
 * row's end, and the last row is unbounded with null. Only that last row has a nonzero fourth
 * value, 5,085, which equals 1,130,000 × 0.0045: its start times the rate of the row before it.
 */
namespace CustomerPortal.Services.Tax;

/// <summary>Tax rates for calendar year 2022.</summary>
public static class TaxRates2022
{
    /// <summary>
    /// Passes 2022 and a chapter name to TaxRates.Fisin, so the year is fixed in one place for this
    /// file. F is called during the static initialization of Rates, so an exception from Fisin
    /// would be wrapped in a TypeInitializationException on first access to this class. Entries
    /// that use a literal source string skip F entirely. The second CareThreshold set passed to the
    /// constructor doubles the first set's first two values (8,093 → 16,186 and 141 → 282) and
    /// keeps the other four values unchanged.
    /// </summary>
    private static string F(string chapter) => TaxRates.Fisin(2022, chapter);

    /// <summary>Rate set for 2022, pre-populated with all known rates.</summary>
    public static readonly TaxYearRates Rates = new(
        2022,
        new Rated<ForfaitBand[]>(new[]
        {
            new ForfaitBand(0m,       12500m,  0m,      0m ),
            new ForfaitBand(12500m,   25000m,  0.0015m, 0m ),
            new ForfaitBand(25000m,   50000m,  0.0025m, 0m ),
            new ForfaitBand(50000m,   75000m,  0.0035m, 0m ),
            new ForfaitBand(75000m,   1130000m,0.0045m, 0m ),
            new ForfaitBand(1130000m, null,    0.0235m, 5085m),
        }, RateCheck.Official, F(""), false),
        new Rated<decimal>(0.86667m, RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        new Rated<decimal>(0.40m, RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        new Rated<Bracket[]>(new[]
        {
            new Bracket(69_398m, 0.3707m),
            new Bracket(null,    0.4950m),
        }, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/werk_en_inkomen/bijzondere_situaties/teruggaaf_door_middeling_berekenen/aow-leeftijd-middeling/tarieven-voor-personen-die-de-aow-leeftijd-nog-niet-hebben-bereikt", false),
        new Rated<decimal>(50650m, RateCheck.Official, F("belastingberekening"), false),
        new Rated<decimal>(3200m, RateCheck.Official, F("belastingberekening"), false),
        new Rated<decimal>(0.31m, RateCheck.Official, F("belastingberekening"), false),
        new Rated<decimal>(0.0000m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend", false),
        new Rated<decimal>(0.0553m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend", false),
        new Rated<decimal>(0.0228m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend", false),
        new Rated<CareThreshold>(
            new CareThreshold(
                8_093m,
                141m,
                42_986m,
                0.0165m,
                709m,
                0.0575m),
            RateCheck.Official, F("aftrek_specifieke_zorgkosten"), false),
        new Rated<CareThreshold>(
            new CareThreshold(
                16_186m,
                282m,
                42_986m,
                0.0165m,
                709m,
                0.0575m),
            RateCheck.Official, F("aftrek_specifieke_zorgkosten"), false),
        new Rated<decimal>(0.01m, RateCheck.Official, F("aftrek_giften"), false),
        new Rated<decimal>(60m, RateCheck.Official, F("aftrek_giften"), false))
    {
        // The 2,888 GeneralCreditMax shrinks by 0.06007 per unit above 21,317 and reaches zero
        // after about 48,077 more, near 69,394, a few units below the 69,398 cap of the first
        // Bracket. Each LabourBand's third value is built from the band before it: 10,350 ×
        // 0.04541 ≈ 470, then 470 + 12,006 × 0.28461 ≈ 3,887, then 3,887 + 14,293 × 0.02610 ≈
        // 4,260. The -0.05860 row brings 4,260 to zero over 72,697, at 109,346, where the zero row
        // starts. The first Box3Bracket, 50,650, and Box3MixReturnInvestments, 0.0553, duplicate
        // constructor values as separate copies, and Box3MixReturnSavings is negative here.
        GeneralCreditMax          = new Rated<decimal>(2888m,  RateCheck.Official, F("heffingskortingen"), false),
        GeneralCreditPhaseOutFrom = new Rated<decimal>(21317m, RateCheck.Official, F("heffingskortingen"), false),
        GeneralCreditPhaseOutRate = new Rated<decimal>(0.06007m, RateCheck.Official, F("heffingskortingen"), false),
        LabourCredit = new Rated<LabourBand[]>(new[]
        {
            new LabourBand(0m,       0.04541m,  0m    ),
            new LabourBand(10350m,   0.28461m,  470m  ),
            new LabourBand(22356m,   0.02610m,  3887m ),
            new LabourBand(36649m,  -0.05860m,  4260m ),
            new LabourBand(109346m,  0m,        0m    ),
        }, RateCheck.Official, F("heffingskortingen"), false),
        ZvwRateEmployer         = new Rated<decimal>(0.0675m,  RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        ZvwRateOwn              = new Rated<decimal>(0.0550m,  RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        ZvwMaxIncome            = new Rated<decimal>(59706m,   RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        SelfEmployedDeduction   = new Rated<decimal>(6310m,    RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        StarterDeduction        = new Rated<decimal>(2123m,    RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        MkbExemption            = new Rated<decimal>(0.14m,    RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        VpbLowRate              = new Rated<decimal>(0.15m,    RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        VpbBracket              = new Rated<decimal>(395000m,  RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        VpbHighRate             = new Rated<decimal>(0.258m,   RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        Box3Brackets             = new Rated<Box3Bracket[]>(new[]
        {
            new Box3Bracket(50_650m,   0.67m),
            new Box3Bracket(962_350m,  0.21m),
            new Box3Bracket(null,      0m),
        }, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/oude-berekening-box-3-inkomen", false),
        Box3MixReturnSavings     = new Rated<decimal>(-0.0001m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/oude-berekening-box-3-inkomen", false),
        Box3MixReturnInvestments = new Rated<decimal>(0.0553m,   RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/oude-berekening-box-3-inkomen", false),
    };
}
