/*
 * Holds the fixed 2020 rate table as one static TaxYearRates value, built once on first use of the
 * class and read through Rates. Most values are passed to the TaxYearRates constructor by
 * position, so their meaning depends on that constructor's parameter order; the rest are set by
 * name in the object initializer, which runs after it. Every value is wrapped in Rated<T> with
 * RateCheck.Official, a source string and false. The six ForfaitBand rows join end to end, each
 * starting where the previous one stops, and the last has a null upper end. Only the last row has
 * a nonzero fourth value, 6,540, which equals 1,090,000 × 0.0060: its start times the rate of the
 * row before it.
 */
namespace CustomerPortal.Services.Tax;

/// <summary>Tax rates for calendar year 2020.</summary>
public static class TaxRates2020
{
    /// <summary>
    /// Fixes the year to 2020 so each entry below only has to name a chapter when it calls
    /// TaxRates.Fisin. F runs inside the static initializer of Rates, so any exception from Fisin
    /// surfaces as a TypeInitializationException the first time this class is touched. Entries that
    /// do not go through F carry a literal source string instead. The two CareThreshold sets passed
    /// to the constructor differ only in their first two values, and the second set's values are
    /// double the first's (7,863 → 15,726 and 136 → 272).
    /// </summary>
    private static string F(string chapter) => TaxRates.Fisin(2020, chapter);

    /// <summary>Rate set for 2020, pre-populated with all known rates.</summary>
    public static readonly TaxYearRates Rates = new(
        2020,
        new Rated<ForfaitBand[]>(new[]
        {
            new ForfaitBand(0m,      12500m,  0m,      0m     ),
            new ForfaitBand(12500m,  25000m,  0.0020m, 0m     ),
            new ForfaitBand(25000m,  50000m,  0.0035m, 0m     ),
            new ForfaitBand(50000m,  75000m,  0.0045m, 0m     ),
            new ForfaitBand(75000m,  1090000m, 0.0060m, 0m    ),
            new ForfaitBand(1090000m, null,   0.0235m, 6540m  ),
        }, RateCheck.Official, F(""), false),
        new Rated<decimal>(0.93333m, RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        new Rated<decimal>(0.46m, RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        new Rated<Bracket[]>(new[]
        {
            new Bracket(68_507m, 0.3735m),
            new Bracket(null,    0.4950m),
        }, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/werk_en_inkomen/bijzondere_situaties/teruggaaf_door_middeling_berekenen/aow-leeftijd-middeling/tarieven-voor-personen-die-de-aow-leeftijd-nog-niet-hebben-bereikt", false),
        new Rated<decimal>(30846m, RateCheck.Official, F("belastingberekening"), false),
        new Rated<decimal>(3100m, RateCheck.Official, F("belastingberekening"), false),
        new Rated<decimal>(0.30m, RateCheck.Official, F("belastingberekening"), false),
        new Rated<decimal>(0.0004m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend", false),
        new Rated<decimal>(0.0528m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend", false),
        new Rated<decimal>(0.0274m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend", false),
        new Rated<CareThreshold>(
            new CareThreshold(
                7_863m,
                136m,
                41_765m,
                0.0165m,
                689m,
                0.0575m),
            RateCheck.Official, F("aftrek_specifieke_zorgkosten"), false),
        new Rated<CareThreshold>(
            new CareThreshold(
                15_726m,
                272m,
                41_765m,
                0.0165m,
                689m,
                0.0575m),
            RateCheck.Official, F("aftrek_specifieke_zorgkosten"), false),
        new Rated<decimal>(0.01m, RateCheck.Official, F("aftrek_giften"), false),
        new Rated<decimal>(60m, RateCheck.Official, F("aftrek_giften"), false))
    {
        // GeneralCreditMax of 2,711 tapers at 0.05672 per unit above 20,711, so it is used up
        // after about 47,796 more, near 68,507, which is the cap of the first Bracket. Each
        // LabourBand's third value is the previous band's third value plus that band's width times
        // its rate, rounded: 9,921 × 0.02812 ≈ 279, then 279 + 11,509 × 0.28812 ≈ 3,595, then
        // 3,595 + 13,524 × 0.01656 ≈ 3,819. The -0.06 row then takes 3,819 down to zero over
        // 63,650, ending at 98,604, where the zero row starts. Box3MixReturnInvestments repeats
        // the constructor's 0.0528 as a separate copy, so editing one does not change the other.
        GeneralCreditMax          = new Rated<decimal>(2711m,  RateCheck.Official, F("heffingskortingen"), false),
        GeneralCreditPhaseOutFrom = new Rated<decimal>(20711m, RateCheck.Official, F("heffingskortingen"), false),
        GeneralCreditPhaseOutRate = new Rated<decimal>(0.05672m, RateCheck.Official, F("heffingskortingen"), false),
        LabourCredit = new Rated<LabourBand[]>(new[]
        {
            new LabourBand(0m,      0.02812m,  0m    ),
            new LabourBand(9921m,   0.28812m,  279m  ),
            new LabourBand(21430m,  0.01656m,  3595m ),
            new LabourBand(34954m, -0.06m,     3819m ),
            new LabourBand(98604m,  0m,        0m    ),
        }, RateCheck.Official, F("heffingskortingen"), false),
        ZvwRateEmployer         = new Rated<decimal>(0.067m,    RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        ZvwRateOwn              = new Rated<decimal>(0.0545m,   RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        ZvwMaxIncome            = new Rated<decimal>(57232m,    RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        SelfEmployedDeduction   = new Rated<decimal>(7030m,     RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        StarterDeduction        = new Rated<decimal>(2123m,     RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        MkbExemption            = new Rated<decimal>(0.14m,     RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        VpbLowRate              = new Rated<decimal>(0.165m,    RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        VpbBracket              = new Rated<decimal>(200000m,   RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        VpbHighRate             = new Rated<decimal>(0.25m,     RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf", false),
        Box3Brackets             = new Rated<Box3Bracket[]>(new[]
        {
            new Box3Bracket(72_797m,   0.67m),
            new Box3Bracket(1_005_572m, 0.21m),
            new Box3Bracket(null,       0m),
        }, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/oude-berekening-box-3-inkomen", false),
        Box3MixReturnSavings     = new Rated<decimal>(0.0007m,   RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/oude-berekening-box-3-inkomen", false),
        Box3MixReturnInvestments = new Rated<decimal>(0.0528m,   RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/oude-berekening-box-3-inkomen", false),
    };
}
