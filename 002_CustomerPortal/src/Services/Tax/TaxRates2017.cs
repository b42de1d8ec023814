/*
 * Holds one tax year's rates as a single static TaxYearRates value, built once when the class is
 * initialized. The constructor takes the year number first, then a fixed sequence of positional
 * values. An object initializer then sets named properties after the constructor has run. Every
 * value is wrapped in Rated<T> together with a RateCheck flag and a source string. Figures marked
 * Official and Unverified therefore sit side by side within one year and have to be judged one by
 * one rather than per year.
 */
namespace CustomerPortal.Services.Tax;

/// <summary>Tax year 2017. Resident care thresholds are assumed values.</summary>
public static class TaxRates2017
{
    /// <summary>
    /// Constructor arguments are matched by position, and many neighbouring ones share the type
    /// Rated&lt;decimal&gt;, so swapping two of them still compiles but feeds a figure into the
    /// wrong slot. In the forfait band list the open-ended last band has a null upper bound, and
    /// its fourth value equals the previous band's rate times that band's upper bound: 0.0075 ×
    /// 1,060,000 = 7950. Changing either that rate or that bound means recomputing 7950. The two
    /// CareThreshold values differ only in their first two figures, which double (7647 to 15294,
    /// 131 to 262), and both pass an extra true argument.
    /// </summary>
    public static readonly TaxYearRates Rates = new(
        2017,
        new Rated<ForfaitBand[]>(new ForfaitBand[]
        {
            new(0m, 12500m, 0m, 0m), new(12500m, 25000m, 0.0030m, 0m), new(25000m, 50000m, 0.0045m, 0m),
            new(50000m, 75000m, 0.0060m, 0m), new(75000m, 1060000m, 0.0075m, 0m), new(1060000m, null, 0.0235m, 7950m),
        }, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0011353"),
        new Rated<decimal>(1m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/woning/eigenwoningforfait/geen_of_een_kleine_eigenwoningschuld/geen_of_een_kleine_eigenwoningschuld"),
        new Rated<decimal>(0.50m, RateCheck.Official, "https://download.belastingdienst.nl/belastingdienst/docs/explanatory_notes_tax_return_form_c_2017_ib3161t71fdeng.pdf"),
        new Rated<Bracket[]>(new Bracket[] { new(19982m, 0.3655m), new(33791m, 0.4080m), new(67072m, 0.4080m), new(null, 0.52m) }, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/werk_en_inkomen/bijzondere_situaties/teruggaaf_door_middeling_berekenen/aow-leeftijd-middeling/tarieven-voor-personen-die-de-aow-leeftijd-nog-niet-hebben-bereikt"),
        new Rated<decimal>(25_000m, RateCheck.Official, "https://download.belastingdienst.nl/academie/kennisnetwerk/dl/werking_box3_2017.pdf"),
        new Rated<decimal>(3_000m, RateCheck.Official, "https://download.belastingdienst.nl/academie/kennisnetwerk/dl/werking_box3_2017.pdf"),
        new Rated<decimal>(0.30m, RateCheck.Official, "https://download.belastingdienst.nl/academie/kennisnetwerk/dl/werking_box3_2017.pdf"),
        new Rated<decimal>(0.0025m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend"),
        new Rated<decimal>(0.0539m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend"),
        new Rated<decimal>(0.0343m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend"),
        new Rated<CareThreshold>(new CareThreshold(7647m, 131m, 40619m, 0.0165m, 670m, 0.0575m), RateCheck.Unverified, "https://zoek.officielebekendmakingen.nl/stcrt-2017-70975.html",
            true),
        new Rated<CareThreshold>(new CareThreshold(15294m, 262m, 40619m, 0.0165m, 670m, 0.0575m), RateCheck.Unverified, "https://zoek.officielebekendmakingen.nl/stcrt-2017-70975.html",
            true),
        new Rated<decimal>(0.01m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0011353"),
        new Rated<decimal>(60m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0011353"))
        {
            // GeneralCreditPhaseOutFrom repeats the first income bracket's upper bound, 19982, and
            // Box3MixReturnInvestments repeats the 0.0539 passed positionally, so each of these
            // figures is held twice in places set separately. Read with the formula in the comment
            // below, the labour bands join without jumps, and the third value of each band is
            // where the previous band ends. For example, 0.01772 × 9309 ≈ 165, then 165 + 0.28317
            // × (20108 − 9309) ≈ 3223, and 3223 − 0.036 × (121972 − 32444) ≈ 0. That last result
            // is why the final band starts at 121972 with zeros.
            GeneralCreditMax = new Rated<decimal>(2254m, RateCheck.Official,
                "https://download.belastingdienst.nl/belastingdienst/docs/explanatory_notes_tax_return_form_c_2017_ib3161t71fdeng.pdf"),
            GeneralCreditPhaseOutFrom = new Rated<decimal>(19982m, RateCheck.Official,
                "https://download.belastingdienst.nl/belastingdienst/docs/explanatory_notes_tax_return_form_c_2017_ib3161t71fdeng.pdf"),
            GeneralCreditPhaseOutRate = new Rated<decimal>(0.04787m, RateCheck.Official,
                "https://download.belastingdienst.nl/belastingdienst/docs/explanatory_notes_tax_return_form_c_2017_ib3161t71fdeng.pdf"),
            // Labour credit: build-up below 9309; 0.28317·(income−9309) up to 20108; max 3223 to 32444;
            // −0.036·(income−32444) up to 121972. The exact 2017 figures are unverified.
            LabourCredit = new Rated<LabourBand[]>(new LabourBand[]
            {
                new(0m, 0.01772m, 0m), new(9309m, 0.28317m, 165m), new(20108m, 0m, 3223m),
                new(32444m, -0.036m, 3223m), new(121972m, 0m, 0m),
            }, RateCheck.Unverified, "https://download.belastingdienst.nl/belastingdienst/docs/explanatory_notes_tax_return_form_c_2017_ib3161t71fdeng.pdf"),
            ZvwRateEmployer = new Rated<decimal>(0.0665m, RateCheck.Official,
                "https://download.belastingdienst.nl/belastingdienst/docs/explanatory_notes_tax_return_form_c_2017_ib3161t71fdeng.pdf"),
            ZvwRateOwn = new Rated<decimal>(0.054m, RateCheck.Official,
                "https://download.belastingdienst.nl/belastingdienst/docs/explanatory_notes_tax_return_form_c_2017_ib3161t71fdeng.pdf"),
            ZvwMaxIncome = new Rated<decimal>(53701m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0018450"),
            SelfEmployedDeduction = new Rated<decimal>(7280m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0011353"),
            StarterDeduction = new Rated<decimal>(2123m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0011353"),
            MkbExemption = new Rated<decimal>(0.14m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0011353"),
            // Corporate tax rates for 2017 are unverified.
            VpbLowRate = new Rated<decimal>(0.20m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0002672"),
            VpbBracket = new Rated<decimal>(200_000m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0002672"),
            VpbHighRate = new Rated<decimal>(0.25m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0002672"),
            Box3Brackets = new Rated<Box3Bracket[]>(new Box3Bracket[]
            {
                new(75_000m, 0.67m), new(975_000m, 0.21m), new(null, 0m),
            }, RateCheck.Official, "https://download.belastingdienst.nl/academie/kennisnetwerk/dl/werking_box3_2017.pdf"),
            Box3MixReturnSavings = new Rated<decimal>(0.0163m, RateCheck.Official,
                "https://download.belastingdienst.nl/academie/kennisnetwerk/dl/werking_box3_2017.pdf"),
            Box3MixReturnInvestments = new Rated<decimal>(0.0539m, RateCheck.Official,
                "https://download.belastingdienst.nl/academie/kennisnetwerk/dl/werking_box3_2017.pdf"),
        };
}
