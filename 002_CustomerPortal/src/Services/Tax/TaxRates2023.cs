/*
 * Holds the tax-year 2023 parameters as one TaxYearRates value, built when the class is first
 * used. Each figure is wrapped with a RateCheck level and a source string, so callers can read
 * both the amount and how firmly it is backed. Most sources come from F; the rest are literal
 * strings. Bands, rates and thresholds go through the constructor in a fixed positional order. The
 * credit, health-contribution, entrepreneur and corporate values are then set by name in the
 * object initializer.
 */
namespace CustomerPortal.Services.Tax;

/// <summary>
/// Rates and thresholds for tax year 2023.
/// </summary>
public static class TaxRates2023
{
    /// <summary>
    /// Fixes the year to 2023, so every chapter-keyed source in this file is built by
    /// TaxRates.Fisin for the same year. The band table passes an empty chapter.
    /// </summary>
    private static string F(string chapter) => TaxRates.Fisin(2023, chapter);

    /// <summary>
    /// Arguments are positional, so adjacent decimal rates could be swapped without a compile
    /// error. The band rows are contiguous: each start equals the previous end. The open-ended last
    /// row carries 4200, which is 1200000 × 0.0035. The two-row bracket table repeats the separate
    /// 0.3693 rate as its first band. In the second threshold entry the first two numbers double
    /// the first entry's (8603 × 2 = 17206, 149 × 2 = 298), while the last four match.
    /// </summary>
    public static readonly TaxYearRates Rates = new(
        2023,

        new([
            new(0, 12500, 0, 0),
            new(12500, 25000, 0.0010m, 0),
            new(25000, 50000, 0.0020m, 0),
            new(50000, 75000, 0.0025m, 0),
            new(75000, 1200000, 0.0035m, 0),
            new(1200000, null, 0.0235m, 4200)
        ], RateCheck.Official, F("")),

        new(0.83333m, RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf"),
        new(0.3693m, RateCheck.Official, "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf"),
        new([
            new(73031, 0.3693m),
            new(null, 0.4950m)
        ], RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/werk_en_inkomen/bijzondere_situaties/teruggaaf_door_middeling_berekenen/aow-leeftijd-middeling/tarieven-voor-personen-die-de-aow-leeftijd-nog-niet-hebben-bereikt"),
        new(57000, RateCheck.Official, F("belastingberekening")),
        new(3400, RateCheck.Official, F("belastingberekening")),
        new(0.32m, RateCheck.Official, F("belastingberekening")),
        new(0.0092m, RateCheck.Official, F("belastingberekening")),
        new(0.0617m, RateCheck.Official, F("belastingberekening")),
        new(0.0246m, RateCheck.Official, F("belastingberekening")),
        new(new(8603, 149, 45695, 0.0165m, 753, 0.0575m), RateCheck.Official,
            F("aftrek_specifieke_zorgkosten")),
        new(new(17206, 298, 45695, 0.0165m, 753, 0.0575m), RateCheck.Unverified,
            F("aftrek_specifieke_zorgkosten")),
        new(0.01m, RateCheck.Official, F("aftrek_giften")),                       // Drempel 1%
        new(60, RateCheck.Official, F("aftrek_giften"))                           // Drempel floor 60 EUR
    )
    {
        // Each LabourCredit row's third value equals the previous row's third value plus that rate
        // times the band width. For example, 10740 × 0.08231 ≈ 884, then 884 + 12461 × 0.29861 ≈
        // 4605, and 5052 − 77604 × 0.0651 ≈ 0 at 115295, which is why the last row holds a zero
        // rate and amount.
        GeneralCreditMax = new(3070, RateCheck.Official, F("heffingskortingen")),
        GeneralCreditPhaseOutFrom = new(22660, RateCheck.Official, F("heffingskortingen")),
        GeneralCreditPhaseOutRate = new(0.06095m, RateCheck.Official, F("heffingskortingen")),
        LabourCredit = new([
            new(0, 0.08231m, 0),
            new(10740, 0.29861m, 884),
            new(23201, 0.03085m, 4605),
            new(37691, -0.0651m, 5052),
            new(115295, 0m, 0)
        ], RateCheck.Official, F("heffingskortingen")),
        ZvwRateEmployer = new(0.0668m, RateCheck.Official, F("inkomensafhankelijke_bijdrage_zorgverzekeringswet")),
        ZvwRateOwn = new(0.0543m, RateCheck.Official, F("inkomensafhankelijke_bijdrage_zorgverzekeringswet")),
        ZvwMaxIncome = new(66956, RateCheck.Official, F("inkomensafhankelijke_bijdrage_zorgverzekeringswet")),
        SelfEmployedDeduction = new(5030, RateCheck.Official, F("ondernemersaftrek_en_investeringsaftrek")),
        StarterDeduction = new(2123, RateCheck.Official, F("ondernemersaftrek_en_investeringsaftrek")),
        MkbExemption = new(0.14m, RateCheck.Official, F("ondernemersaftrek_en_investeringsaftrek")),
        VpbLowRate = new(0.19m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/vennootschapsbelasting/tarieven_vennootschapsbelasting"),
        VpbBracket = new(200000, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/vennootschapsbelasting/tarieven_vennootschapsbelasting"),
        VpbHighRate = new(0.258m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/vennootschapsbelasting/tarieven_vennootschapsbelasting")
    };
}
