/*
 * Defines the 2021 rates as a single static TaxYearRates instance, created when the class is first
 * accessed and exposed as Rates. Positional constructor arguments carry most values, in the order
 * the TaxYearRates constructor expects, and named properties in the trailing object initializer
 * fill in the rest after construction. Each value sits in a Rated<T> together with
 * RateCheck.Official, its source string and false. The ForfaitBand rows are contiguous, with each
 * start equal to the previous row's end, and the final row is left open with null. That final row
 * alone has a nonzero fourth value, 5,550, matching 1,110,000 × 0.0050: its start times the
 * preceding row's rate.
 */
namespace CustomerPortal.Services.Tax;

/// <summary>Tax rates for calendar year 2021.</summary>
public static class TaxRates2021
{
    /// <summary>
    /// Binds 2021 into TaxRates.Fisin, so each entry below supplies only a chapter name. F is
    /// evaluated while the static Rates field is initialized, so a failure inside Fisin appears as
    /// a TypeInitializationException on first access to this class. Entries with literal source
    /// strings bypass F. Of the two CareThreshold sets given to the constructor, the second doubles
    /// only the first two values of the first set (7,989 → 15,978 and 139 → 278), and the remaining
    /// four values are identical.
    /// </summary>
    private static string F(string chapter) => TaxRates.Fisin(2021, chapter);

    /// <summary>Rate set for 2021, pre-populated with all known rates.</summary>
    public static readonly TaxYearRates Rates = new(
        2021,
        new Rated<ForfaitBand[]>(new[]
        {
            new ForfaitBand(0m,       12500m,  0m,      0m   ),
            new ForfaitBand(12500m,   25000m,  0.0020m, 0m   ),
            new ForfaitBand(25000m,   50000m,  0.0030m, 0m   ),
            new ForfaitBand(50000m,   75000m,  0.0040m, 0m   ),
            new ForfaitBand(75000m,   1110000m,0.0050m, 0m   ),
            new ForfaitBand(1110000m, null,    0.0235m, 5550m),
        }, RateCheck.Official, F(""), false),
        new Rated<decimal>(0.90m, RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        new Rated<decimal>(0.43m, RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        new Rated<Bracket[]>(new[]
        {
            new Bracket(68_507m, 0.3710m),
            new Bracket(null,    0.4950m),
        }, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/werk_en_inkomen/bijzondere_situaties/teruggaaf_door_middeling_berekenen/aow-leeftijd-middeling/tarieven-voor-personen-die-de-aow-leeftijd-nog-niet-hebben-bereikt", false),
        new Rated<decimal>(50000m, RateCheck.Official, F("belastingberekening"), false),
        new Rated<decimal>(3200m, RateCheck.Official, F("belastingberekening"), false),
        new Rated<decimal>(0.31m, RateCheck.Official, F("belastingberekening"), false),
        new Rated<decimal>(0.0001m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend", false),
        new Rated<decimal>(0.0569m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend", false),
        new Rated<decimal>(0.0246m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend", false),
        new Rated<CareThreshold>(
            new CareThreshold(
                7_989m,
                139m,
                42_434m,
                0.0165m,
                700m,
                0.0575m),
            RateCheck.Official, F("aftrek_specifieke_zorgkosten"), false),
        new Rated<CareThreshold>(
            new CareThreshold(
                15_978m,
                278m,
                42_434m,
                0.0165m,
                700m,
                0.0575m),
            RateCheck.Official, F("aftrek_specifieke_zorgkosten"), false),
        new Rated<decimal>(0.01m, RateCheck.Official, F("aftrek_giften"), false),
        new Rated<decimal>(60m, RateCheck.Official, F("aftrek_giften"), false))
    {
        // At 0.05977 per unit above 21,043, the 2,837 GeneralCreditMax is exhausted after about
        // 47,465 more, at roughly 68,508, next to the 68,507 cap of the first Bracket. LabourBand
        // third values chain from one band to the next: 10,108 × 0.04581 ≈ 463, then 463 + 11,727
        // × 0.28771 ≈ 3,837, then 3,837 + 13,817 × 0.02663 ≈ 4,205. The -0.06 row removes 4,205
        // over 70,084, reaching zero at 105,736, where the zero row begins. The first Box3Bracket,
        // 50,000, and Box3MixReturnInvestments, 0.0569, each repeat a constructor value as an
        // independent copy.
        GeneralCreditMax          = new Rated<decimal>(2837m,  RateCheck.Official, F("heffingskortingen"), false),
        GeneralCreditPhaseOutFrom = new Rated<decimal>(21043m, RateCheck.Official, F("heffingskortingen"), false),
        GeneralCreditPhaseOutRate = new Rated<decimal>(0.05977m, RateCheck.Official, F("heffingskortingen"), false),
        LabourCredit = new Rated<LabourBand[]>(new[]
        {
            new LabourBand(0m,      0.04581m, 0m    ),
            new LabourBand(10108m,  0.28771m, 463m  ),
            new LabourBand(21835m,  0.02663m, 3837m ),
            new LabourBand(35652m,  -0.06m,   4205m ),
            new LabourBand(105736m, 0m,       0m    ),
        }, RateCheck.Official, F("heffingskortingen"), false),
        ZvwRateEmployer       = new Rated<decimal>(0.07m,    RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        ZvwRateOwn            = new Rated<decimal>(0.0575m,  RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        ZvwMaxIncome          = new Rated<decimal>(58311m,   RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        SelfEmployedDeduction  = new Rated<decimal>(6670m,    RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        StarterDeduction       = new Rated<decimal>(2123m,    RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        MkbExemption           = new Rated<decimal>(0.14m,    RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        VpbLowRate             = new Rated<decimal>(0.15m,    RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        VpbBracket             = new Rated<decimal>(245000m,  RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        VpbHighRate            = new Rated<decimal>(0.25m,    RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        Box3Brackets            = new Rated<Box3Bracket[]>(new[]
        {
            new Box3Bracket(50_000m,    0.67m),
            new Box3Bracket(950_000m,   0.21m),
            new Box3Bracket(null,       0m),
        }, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/oude-berekening-box-3-inkomen", false),
        Box3MixReturnSavings    = new Rated<decimal>(0.0003m,   RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/oude-berekening-box-3-inkomen", false),
        Box3MixReturnInvestments= new Rated<decimal>(0.0569m,   RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/oude-berekening-box-3-inkomen", false),
    };
}
