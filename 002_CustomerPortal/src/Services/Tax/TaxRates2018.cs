/*
 * Defines one tax year's rates as a single static TaxYearRates value, built once when the class is
 * initialized. It follows the same layout: the year, a positional sequence of Rated values, then
 * named properties set by an object initializer. The RateCheck flag varies from value to value
 * within the year, so some figures are Official while their neighbours are Unverified. The income
 * bracket list and the Box3Brackets list each end with a null bound, which marks the open-ended
 * top of that list.
 */
namespace CustomerPortal.Services.Tax;

/// <summary>Tax year 2018.</summary>
public static class TaxRates2018
{
    /// <summary>
    /// Positional order must match the TaxYearRates constructor, and neighbouring
    /// Rated&lt;decimal&gt; arguments can be swapped without a compile error. The open-ended last
    /// forfait band again carries the previous band's rate times its bound: 0.0070 × 1,060,000 =
    /// 7420. Both CareThreshold values hold the same figures as the previous year's class, and the
    /// second again doubles the first two figures. The initializer repeats figures set elsewhere:
    /// 20142 matches the first bracket bound, and 0.0538 matches the positional value. The labour
    /// bands join up: 0.01764 × 9468 ≈ 167, 167 + 0.28064 × 10982 ≈ 3249, and 3249 − 0.036 × 90250
    /// = 0.
    /// </summary>
    public static readonly TaxYearRates Rates = new(
        2018,
        new Rated<ForfaitBand[]>(new ForfaitBand[]
        {
            new(0m, 12500m, 0m, 0m), new(12500m, 25000m, 0.0025m, 0m), new(25000m, 50000m, 0.0040m, 0m),
            new(50000m, 75000m, 0.0055m, 0m), new(75000m, 1060000m, 0.0070m, 0m), new(1060000m, null, 0.0235m, 7420m),
        }, RateCheck.Official, "https://zoek.officielebekendmakingen.nl/stcrt-2017-70975.html"),
        new Rated<decimal>(1m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/woning/eigenwoningforfait/geen_of_een_kleine_eigenwoningschuld/geen_of_een_kleine_eigenwoningschuld"),
        new Rated<decimal>(0.495m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0011353"),
        new Rated<Bracket[]>(new Bracket[] { new(20142m, 0.3655m), new(33994m, 0.4085m), new(68507m, 0.4085m), new(null, 0.5195m) },
            RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/werk_en_inkomen/bijzondere_situaties/teruggaaf_door_middeling_berekenen/aow-leeftijd-middeling/tarieven-voor-personen-die-de-aow-leeftijd-nog-niet-hebben-bereikt"),
        new Rated<decimal>(30_000m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/heffingsvrij-vermogen"),
        new Rated<decimal>(3_000m, RateCheck.Official,
            "https://download.belastingdienst.nl/belastingdienst/docs/at-aangifte-m-ib2931t81fd.pdf"),
        new Rated<decimal>(0.30m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/oude-berekening-box-3-inkomen"),
        new Rated<decimal>(0.0012m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend"),
        new Rated<decimal>(0.0538m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend"),
        new Rated<decimal>(0.0320m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend"),
        new Rated<CareThreshold>(new CareThreshold(7647m, 131m, 40619m, 0.0165m, 670m, 0.0575m), RateCheck.Official, "https://zoek.officielebekendmakingen.nl/stcrt-2017-70975.html"),
        new Rated<CareThreshold>(new CareThreshold(15294m, 262m, 40619m, 0.0165m, 670m, 0.0575m), RateCheck.Official, "https://zoek.officielebekendmakingen.nl/stcrt-2017-70975.html"),
        new Rated<decimal>(0.01m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0011353"),
        new Rated<decimal>(60m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0011353"))
        {
            // The 2018 credit figures are unverified.
            GeneralCreditMax = new Rated<decimal>(2265m, RateCheck.Unverified, "https://zoek.officielebekendmakingen.nl/stcrt-2017-70975.html"),
            GeneralCreditPhaseOutFrom = new Rated<decimal>(20142m, RateCheck.Unverified, "https://zoek.officielebekendmakingen.nl/stcrt-2017-70975.html"),
            GeneralCreditPhaseOutRate = new Rated<decimal>(0.04683m, RateCheck.Unverified, "https://zoek.officielebekendmakingen.nl/stcrt-2017-70975.html"),
            LabourCredit = new Rated<LabourBand[]>(new LabourBand[]
            {
                new(0m, 0.01764m, 0m), new(9468m, 0.28064m, 167m), new(20450m, 0m, 3249m),
                new(33112m, -0.036m, 3249m), new(123362m, 0m, 0m),
            }, RateCheck.Unverified, "https://zoek.officielebekendmakingen.nl/stcrt-2017-70975.html"),
            ZvwRateEmployer = new Rated<decimal>(0.069m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0018450"),
            ZvwRateOwn = new Rated<decimal>(0.0565m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0018450"),
            ZvwMaxIncome = new Rated<decimal>(54614m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0018450"),
            SelfEmployedDeduction = new Rated<decimal>(7280m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0011353"),
            StarterDeduction = new Rated<decimal>(2123m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0011353"),
            MkbExemption = new Rated<decimal>(0.14m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0011353"),
            VpbLowRate = new Rated<decimal>(0.20m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0002672"),
            VpbBracket = new Rated<decimal>(200_000m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0002672"),
            VpbHighRate = new Rated<decimal>(0.25m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0002672"),
            Box3Brackets = new Rated<Box3Bracket[]>(new Box3Bracket[]
            {
                new(70_800m, 0.67m), new(978_000m, 0.21m), new(null, 0m),
            }, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/oude-berekening-box-3-inkomen"),
            Box3MixReturnSavings = new Rated<decimal>(0.0036m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/oude-berekening-box-3-inkomen"),
            Box3MixReturnInvestments = new Rated<decimal>(0.0538m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/oude-berekening-box-3-inkomen"),
        };
}
