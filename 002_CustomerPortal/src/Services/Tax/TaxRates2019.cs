/*
 * Defines one tax year's rates as a static TaxYearRates value, built once when the class is
 * initialized, with the same positional-then-initializer layout as the neighbouring year classes.
 * Most source strings come from the private helper F rather than literal text, so the year for
 * those entries is fixed in one place. A few values still carry literal sources. Only the three
 * Vpb figures are flagged Unverified; every other value is flagged Official.
 */
namespace CustomerPortal.Services.Tax;

/// <summary>Tax year 2019.</summary>
public static class TaxRates2019
{
    /// <summary>
    /// Passes this class's fixed year and the given chapter name to TaxRates.Fisin and returns the
    /// resulting string, which becomes the source of a Rated value. Changing the year here changes
    /// the source of every entry built with F.
    /// </summary>
    private static string F(string chapter) => TaxRates.Fisin(2019, chapter);

    /// <summary>
    /// The second positional value is written as 96667m / 100000m, which decimal division makes
    /// exactly 0.96667, not a repeating fraction. The fourth value of the top forfait band is the
    /// previous band's rate times its bound: 0.0065 × 1,080,000 = 7020. The second care threshold
    /// doubles the first two figures of the first, 7739 → 15478 and 133 → 266. The labour bands
    /// chain as 0.01754 × 9694 ≈ 170, then 170 + 0.28712 × 11246 ≈ 3399, then 3399 − 0.06 × 56650 =
    /// 0 at 90710. GeneralCreditPhaseOutFrom repeats the first bracket bound, 20384, and 0.0559
    /// appears both positionally and as Box3MixReturnInvestments.
    /// </summary>
    public static readonly TaxYearRates Rates = new(
        2019,
        new Rated<ForfaitBand[]>(new ForfaitBand[]
        {
            new(0m, 12500m, 0m, 0m), new(12500m, 25000m, 0.0025m, 0m), new(25000m, 50000m, 0.0035m, 0m),
            new(50000m, 75000m, 0.0050m, 0m), new(75000m, 1080000m, 0.0065m, 0m), new(1080000m, null, 0.0235m, 7020m),
        }, RateCheck.Official, F("")),
        new Rated<decimal>(96667m / 100000m, RateCheck.Official, F("")), // 0.96667 (=58/60)
        new Rated<decimal>(0.49m, RateCheck.Official, F("")),
        new Rated<Bracket[]>(new Bracket[] { new(20_384m, 0.3665m), new(34_300m, 0.3810m), new(68_507m, 0.3810m), new(null, 0.5175m) }, RateCheck.Official,
            "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/werk_en_inkomen/bijzondere_situaties/teruggaaf_door_middeling_berekenen/aow-leeftijd-middeling/tarieven-voor-personen-die-de-aow-leeftijd-nog-niet-hebben-bereikt"),
        new Rated<decimal>(30_360m, RateCheck.Official, F("belastingberekening")),
        new Rated<decimal>(3_100m, RateCheck.Official, F("belastingberekening")),
        new Rated<decimal>(0.30m, RateCheck.Official, F("belastingberekening")),
        new Rated<decimal>(0.0008m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend"),
        new Rated<decimal>(0.0559m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend"),
        new Rated<decimal>(0.0300m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend"),
        new Rated<CareThreshold>(new CareThreshold(7739m, 133m, 41107m, 0.0165m, 678m, 0.0575m), RateCheck.Official, F("aftrek_specifieke_zorgkosten")),
        new Rated<CareThreshold>(new CareThreshold(15478m, 266m, 41107m, 0.0165m, 678m, 0.0575m), RateCheck.Official, F("aftrek_specifieke_zorgkosten")),
        new Rated<decimal>(0.01m, RateCheck.Official, F("aftrek_giften")),
        new Rated<decimal>(60m, RateCheck.Official, F("aftrek_giften")))
        {
            // Labour credit: build-up below 9694; 0.28712·(income−9694) up to 20940;
            // max 3399 to 34060; −0.06·(income−34060) up to 90710.
            GeneralCreditMax = new Rated<decimal>(2477m, RateCheck.Official, F("heffingskortingen")),
            GeneralCreditPhaseOutFrom = new Rated<decimal>(20384m, RateCheck.Official, F("heffingskortingen")),
            GeneralCreditPhaseOutRate = new Rated<decimal>(0.05147m, RateCheck.Official, F("heffingskortingen")),
            LabourCredit = new Rated<LabourBand[]>(new LabourBand[]
            {
                new(0m, 0.01754m, 0m), new(9694m, 0.28712m, 170m), new(20940m, 0m, 3399m),
                new(34060m, -0.06m, 3399m), new(90710m, 0m, 0m),
            }, RateCheck.Official, F("heffingskortingen")),
            ZvwRateEmployer = new Rated<decimal>(0.0695m, RateCheck.Official, F("inkomensafhankelijke_bijdrage_zorgverzekeringswet")),
            ZvwRateOwn = new Rated<decimal>(0.057m, RateCheck.Official, F("inkomensafhankelijke_bijdrage_zorgverzekeringswet")),
            ZvwMaxIncome = new Rated<decimal>(55927m, RateCheck.Official, F("inkomensafhankelijke_bijdrage_zorgverzekeringswet")),
            SelfEmployedDeduction = new Rated<decimal>(7280m, RateCheck.Official, F("ondernemersaftrek_en_investeringsaftrek")),
            StarterDeduction = new Rated<decimal>(2123m, RateCheck.Official, F("ondernemersaftrek_en_investeringsaftrek")),
            MkbExemption = new Rated<decimal>(0.14m, RateCheck.Official, F("ondernemersaftrek_en_investeringsaftrek")),
            VpbLowRate = new Rated<decimal>(0.19m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0002672"),
            VpbBracket = new Rated<decimal>(200_000m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0002672"),
            VpbHighRate = new Rated<decimal>(0.25m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0002672"),
            Box3Brackets = new Rated<Box3Bracket[]>(new Box3Bracket[]
            {
                new(71_650m, 0.67m), new(989_736m, 0.21m), new(null, 0m),
            }, RateCheck.Official, F("belastingberekening")),
            Box3MixReturnSavings = new Rated<decimal>(0.0013m, RateCheck.Official, F("belastingberekening")),
            Box3MixReturnInvestments = new Rated<decimal>(0.0559m, RateCheck.Official, F("belastingberekening")),
        };
}
