/*
 * Holds one tax year's complete rate set as a single static TaxYearRates instance, built when the
 * class is first used. The constructor arguments come first and are positional, so each Rated
 * wrapper's type and its place in the list decide which rate it fills. The object initializer
 * after them sets named properties. Every value is wrapped with a RateCheck grade and a source
 * string. TaxRule subclasses read these back through Check and Source and replace them through
 * With, which returns a TaxYearRates. Nothing in this class computes tax; it only supplies the
 * figures.
 */
using static CustomerPortal.Services.Tax.RateCheck;

namespace CustomerPortal.Services.Tax;

/// <summary>Werkbelasting 2025.</summary>
public static class TaxRates2025
{
    /// <summary>
    /// Source text for the only entry in this file graded RateCheck.Secondary, the second
    /// positional argument; every other entry passes its source string inline, so this constant has
    /// exactly one use here.
    /// </summary>
    private const string Sns = "https://snsbank.nl/particulier/support/download-tonen-op-pagina/je-hypotheek-en-de-belasting-2025.html";

    /// <summary>
    /// The positional arguments must stay in constructor order, because swapping two
    /// Rated&lt;decimal&gt; entries still compiles but moves the values. The forfait bands are
    /// contiguous: each upper bound equals the next lower bound, and the last band is open-ended
    /// with null. Its fourth value is 4,655, which equals 1,330,000 × 0.0035, the previous band's
    /// rate at that ceiling, so changing that bound or rate means recomputing it. The partner care
    /// threshold doubles the single one's first two figures (19,068 = 2 × 9,534, 328 = 2 × 164),
    /// and its fifth value is 835 ≈ 50,635 × 0.0165.
    /// </summary>
    public static readonly TaxYearRates Rates = new(
        2025,
        new Rated<ForfaitBand[]>(
            [
                new(0m, 12_500m, 0m, 0m),
                new(12_500m, 25_000m, 0.0010m, 0m),
                new(25_000m, 50_000m, 0.0020m, 0m),
                new(50_000m, 75_000m, 0.0025m, 0m),
                new(75_000m, 1_330_000m, 0.0035m, 0m),
                new(1_330_000m, null, 0.0235m, 4_655m),
            ], Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/koopwoning/content/hoe-werkt-eigenwoningforfait"),
        new Rated<decimal>(0.76667m, RateCheck.Secondary, Sns),
        new Rated<decimal>(0.03748m, Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/koopwoning/content/tariefsaanpassing-eigen-woning"),
        // Box 1 brackets: 2025 — 35.82% / 37.48% / 49.5%
        new Rated<Bracket[]>(
        [
            new(38_441m, 0.3582m),
            new(76_817m, 0.3748m),
            new(null, 0.495m),
        ], Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/werk-en-inkomen/content/hoeveel-inkomstenbelasting-betalen"),
        // Box 3 rates: 2025.
        new Rated<decimal>(57_684m, Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2025"),
        new Rated<decimal>(3_800m, Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2025"),
        new Rated<decimal>(0.36m, Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2025"),
        new Rated<decimal>(0.0137m, Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2025", true),
        new Rated<decimal>(0.0588m, Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2025", true),
        new Rated<decimal>(0.0270m, Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2025", true),
        // Health-care deduction threshold: 2025.
        new Rated<CareThreshold>(
            new(9_534m, 164m, 50_635m, 0.0165m, 835m, 0.0575m),
            Official, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/relatie_familie_en_gezondheid/gezondheid/aftrek_zorgkosten/hoe_berekent_u_uw_aftrek/drempelbedrag_berekenen/drempelbedrag-2025"),
        new Rated<CareThreshold>(
            new(19_068m, 328m, 50_635m, 0.0165m, 835m, 0.0575m),
            Official, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/relatie_familie_en_gezondheid/gezondheid/aftrek_zorgkosten/hoe_berekent_u_uw_aftrek/drempelbedrag_berekenen/drempelbedrag-2025"),
        new Rated<decimal>(0.01m, Unverified, "https://wetten.overheid.nl/BWBR0011353"),
        new Rated<decimal>(60m, Unverified, "https://wetten.overheid.nl/BWBR0011353"))
    {
        // These are named initializers, so their order carries no meaning. Each labour band's
        // third value is the running total at its start: 12,169 × 0.08053 ≈ 980, then 980 + 14,119
        // × 0.30030 ≈ 5,220, then 5,220 + 16,783 × 0.02258 ≈ 5,599, then 5,599 − 86,007 × 0.06510
        // ≈ 0 at 129,078, where the rate is zero. Editing one band's bound or rate therefore
        // shifts every later total. The figure 28,406 is entered separately as both
        // GeneralCreditPhaseOutFrom and AllowanceThresholdIncome. AllowanceAssetsPartner exceeds
        // the single figure by 37,533. IackUrl gets the year as a literal, not from the
        // constructor's year.
        GeneralCreditMax = new Rated<decimal>(3_068m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/heffingskortingen/algemene_heffingskorting/"),
        GeneralCreditPhaseOutFrom = new Rated<decimal>(28_406m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/heffingskortingen/algemene_heffingskorting/"),
        GeneralCreditPhaseOutRate = new Rated<decimal>(0.06337m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/heffingskortingen/algemene_heffingskorting/"),
        LabourCredit = new Rated<LabourBand[]>(
        [
            new(0m, 0.08053m, 0m),
            new(12_169m, 0.30030m, 980m),
            new(26_288m, 0.02258m, 5_220m),
            new(43_071m, -0.06510m, 5_599m),
            new(129_078m, 0m, 0m),
        ], Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/heffingskortingen/arbeidskorting/"),
        // ZVW 2025: employer 6.51%, own 5.26%.
        ZvwRateEmployer = new Rated<decimal>(0.0651m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/nl/zvw/content/hoeveel-bijdrage-zvw-betalen"),
        ZvwRateOwn = new Rated<decimal>(0.0526m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/nl/zvw/content/hoeveel-bijdrage-zvw-betalen"),
        ZvwMaxIncome = new Rated<decimal>(75_864m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/nl/zvw/content/hoeveel-bijdrage-zvw-betalen"),
        // Entrepreneur: zelfstandigenaftrek €2,470 / startersaftrek €2,123 / MKB-winstvrijstelling 12.70%. Unverified.
        SelfEmployedDeduction = new Rated<decimal>(2_470m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/inkomstenbelasting/inkomstenbelasting_voor_ondernemers/ondernemersaftrek/zelfstandigenaftrek/", true),
        StarterDeduction = new Rated<decimal>(2_123m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/inkomstenbelasting/inkomstenbelasting_voor_ondernemers/ondernemersaftrek/startersaftrek/", true),
        MkbExemption = new Rated<decimal>(0.1270m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/inkomstenbelasting/inkomstenbelasting_voor_ondernemers/mkb_winstvrijstelling/", true),
        // VPB: low rate 19% up to €200k, high rate 25.8% above. Unverified.
        VpbLowRate = new Rated<decimal>(0.19m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/vennootschapsbelasting/tarieven_vennootschapsbelasting", true),
        VpbBracket = new Rated<decimal>(200_000m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/vennootschapsbelasting/tarieven_vennootschapsbelasting", true),
        VpbHighRate = new Rated<decimal>(0.258m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/vennootschapsbelasting/tarieven_vennootschapsbelasting", true),
        IackMinIncome = new Rated<decimal>(6_145m, Official, TaxRates.IackUrl(2025)),
        IackRate = new Rated<decimal>(0.1145m, Official, TaxRates.IackUrl(2025)),
        IackMax = new Rated<decimal>(2_986m, Official, TaxRates.IackUrl(2025)),
        IackRateAow = new Rated<decimal>(0.0573m, Official, TaxRates.IackUrl(2025)),
        IackMaxAow = new Rated<decimal>(1_495m, Official, TaxRates.IackUrl(2025)),
        AllowanceThresholdIncome = new Rated<decimal>(28_406m, Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_zorgtoeslag_tg0821z51fd.pdf"),
        HealthStandardPremium = new Rated<decimal>(2_112m, Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_zorgtoeslag_tg0821z51fd.pdf"),
        HealthNormSingle = new Rated<decimal>(0.01896m, Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_zorgtoeslag_tg0821z51fd.pdf"),
        HealthNormPartner = new Rated<decimal>(0.04273m, Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_zorgtoeslag_tg0821z51fd.pdf"),
        HealthNormRate = new Rated<decimal>(0.137m, Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_zorgtoeslag_tg0821z51fd.pdf"),
        AllowanceAssetsSingle = new Rated<decimal>(141_896m, Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_zorgtoeslag_tg0821z51fd.pdf"),
        AllowanceAssetsPartner = new Rated<decimal>(179_429m, Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_zorgtoeslag_tg0821z51fd.pdf"),
        ChildBudgetPerChild = new Rated<decimal>(2_511m, Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_kindgebonden_budget_tg0811z51fd.pdf"),
        ChildBudget12 = new Rated<decimal>(703m, Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_kindgebonden_budget_tg0811z51fd.pdf"),
        ChildBudget16 = new Rated<decimal>(936m, Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_kindgebonden_budget_tg0811z51fd.pdf"),
        ChildBudgetSingleParent = new Rated<decimal>(3_389m, Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_kindgebonden_budget_tg0811z51fd.pdf"),
        ChildBudgetPartnerExtra = new Rated<decimal>(9_139m, Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_kindgebonden_budget_tg0811z51fd.pdf"),
        ChildBudgetRate = new Rated<decimal>(0.071m, Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_kindgebonden_budget_tg0811z51fd.pdf"),
        AllowanceMinimum = new Rated<decimal>(24m, Official, "https://wetten.overheid.nl/BWBR0018472"),
    };
}
