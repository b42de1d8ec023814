/*
 * Holds the following tax year's rate set in the same shape as TaxRates2025. It is one static
 * TaxYearRates built at type initialization, with positional constructor arguments first and named
 * properties after, each value wrapped in a Rated with a RateCheck grade and a source string.
 * Several positional arguments share the type Rated<decimal>, so their order alone decides which
 * rate each one becomes. Compared with the prior year, more of the named entries carry the
 * trailing true argument. As before, one figure, 29,736, is entered twice, as
 * GeneralCreditPhaseOutFrom and as AllowanceThresholdIncome.
 */
using static CustomerPortal.Services.Tax.RateCheck;

namespace CustomerPortal.Services.Tax;

/// <summary>Werkbelasting 2026.</summary>
public static class TaxRates2026
{
    /// <summary>
    /// Source text used only once, for the single RateCheck.Secondary entry, which is the second
    /// positional argument, 0.71867.
    /// </summary>
    private const string Wk = "https://assets.contenthub.wolterskluwer.com/api/public/content/3106863-wijzigingen-belastinggids-2026-62fc6c8731";

    /// <summary>
    /// The last forfait band's fourth value again equals the prior band's rate at the ceiling:
    /// 1,350,000 × 0.0035 = 4,725. The care thresholds follow the doubling pattern (19,360 = 2 ×
    /// 9,680, 332 = 2 × 166), and 848 ≈ 51,411 × 0.0165. Of the last three Box 3 rates, 0.0128 and
    /// 0.0270 carry the trailing true but 0.0600 does not. The labour bands keep the running-total
    /// pattern: 11,965 × 0.08324 ≈ 996, then 5,300, then 5,685, then 5,685 − 87,328 × 0.06510 ≈ 0
    /// at 132,920. IackMaxAow alone takes its source from TaxRates.Fisin.
    /// </summary>
    public static readonly TaxYearRates Rates = new(
        2026,
        new Rated<ForfaitBand[]>(
            [
                new(0m, 12_500m, 0m, 0m),
                new(12_500m, 25_000m, 0.0010m, 0m),
                new(25_000m, 50_000m, 0.0020m, 0m),
                new(50_000m, 75_000m, 0.0025m, 0m),
                new(75_000m, 1_350_000m, 0.0035m, 0m),
                new(1_350_000m, null, 0.0235m, 4_725m),
            ], Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/koopwoning/content/hoe-werkt-eigenwoningforfait"),
        new Rated<decimal>(0.71867m, RateCheck.Secondary, Wk),
        new Rated<decimal>(0.03756m, Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/koopwoning/content/tariefsaanpassing-eigen-woning"),
        // Box 1 2026: 35.75% (to €38,883), 37.56% (to €78,426), 49.5%.
        new Rated<Bracket[]>(
        [
            new(38_883m, 0.3575m),
            new(78_426m, 0.3756m),
            new(null, 0.495m),
        ], Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/werk-en-inkomen/content/hoeveel-inkomstenbelasting-betalen"),
        // Box 3 2026.
        new Rated<decimal>(59_357m, Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2026"),
        new Rated<decimal>(3_800m, Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2026"),
        new Rated<decimal>(0.36m, Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2026"),
        new Rated<decimal>(0.0128m, Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2026", true),
        new Rated<decimal>(0.0600m, Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2026"),
        new Rated<decimal>(0.0270m, Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2026", true),
        // Health-care deduction threshold: Belastingdienst "Drempelbedrag" pages — first €9,680 / partners €19,360.
        new Rated<CareThreshold>(
            new(9_680m, 166m, 51_411m, 0.0165m, 848m, 0.0575m),
            Official, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/relatie_familie_en_gezondheid/gezondheid/aftrek_zorgkosten/hoe_berekent_u_uw_aftrek/drempelbedrag_berekenen/drempelbedrag-2026"),
        new Rated<CareThreshold>(
            new(19_360m, 332m, 51_411m, 0.0165m, 848m, 0.0575m),
            Official, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/relatie_familie_en_gezondheid/gezondheid/aftrek_zorgkosten/hoe_berekent_u_uw_aftrek/drempelbedrag_berekenen/drempelbedrag-2026"),
        // wet IB art. 3.126 — interest rate 1% / full-deduction income cap €60. Provenance unverified.
        new Rated<decimal>(0.01m, Unverified, "https://wetten.overheid.nl/BWBR0011353"),
        new Rated<decimal>(60m, Unverified, "https://wetten.overheid.nl/BWBR0011353"))
    {
        // Algemene heffingskorting: €3,115 max, phase-out at €29,736, 6.398%.
        GeneralCreditMax = new Rated<decimal>(3_115m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/heffingskortingen/algemene_heffingskorting/", true),
        GeneralCreditPhaseOutFrom = new Rated<decimal>(29_736m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/heffingskortingen/algemene_heffingskorting/", true),
        GeneralCreditPhaseOutRate = new Rated<decimal>(0.06398m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/heffingskortingen/algemene_heffingskorting/", true),
        // Arbeidskorting 2026. Provenance Unverified.
        LabourCredit = new Rated<LabourBand[]>(
        [
            new(0m, 0.08324m, 0m),
            new(11_965m, 0.31009m, 996m),
            new(25_845m, 0.01950m, 5_300m),
            new(45_592m, -0.06510m, 5_685m),
            new(132_920m, 0m, 0m),
        ], Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/heffingskortingen/arbeidskorting/", true),
        // ZVW 2026: employer 6.10%, own 4.85%, cap €79,409.
        ZvwRateEmployer = new Rated<decimal>(0.0610m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/nl/zvw/content/hoeveel-bijdrage-zvw-betalen", true),
        ZvwRateOwn = new Rated<decimal>(0.0485m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/nl/zvw/content/hoeveel-bijdrage-zvw-betalen", true),
        ZvwMaxIncome = new Rated<decimal>(79_409m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/nl/zvw/content/hoeveel-bijdrage-zvw-betalen", true),
        // Entrepreneur values per belastingdienst.nl Ondernemersaftrek/MKB pages (Unverified).
        SelfEmployedDeduction = new Rated<decimal>(1_200m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/inkomstenbelasting/inkomstenbelasting_voor_ondernemers/ondernemersaftrek/zelfstandigenaftrek/", true),
        StarterDeduction = new Rated<decimal>(2_123m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/inkomstenbelasting/inkomstenbelasting_voor_ondernemers/ondernemersaftrek/startersaftrek/", true),
        MkbExemption = new Rated<decimal>(0.1270m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/inkomstenbelasting/inkomstenbelasting_voor_ondernemers/mkb_winstvrijstelling/", true),
        // VPB 2026 rates per belastingdienst.nl (Unverified).
        VpbLowRate = new Rated<decimal>(0.19m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/vennootschapsbelasting/tarieven_vennootschapsbelasting", true),
        VpbBracket = new Rated<decimal>(200_000m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/vennootschapsbelasting/tarieven_vennootschapsbelasting", true),
        VpbHighRate = new Rated<decimal>(0.258m, Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/vennootschapsbelasting/tarieven_vennootschapsbelasting", true),
        IackMinIncome = new Rated<decimal>(6_239m, Official, TaxRates.IackUrl(2026)),
        IackRate = new Rated<decimal>(0.1145m, Official, TaxRates.IackUrl(2026)),
        IackMax = new Rated<decimal>(3_032m, Official, TaxRates.IackUrl(2026)),
        IackRateAow = new Rated<decimal>(0.0572m, Official, TaxRates.IackUrl(2026)),
        IackMaxAow = new Rated<decimal>(1_514m, Official, TaxRates.Fisin(2026, "heffingskortingen")),
        // Zorgtoeslag: allowance cutoff €29,736; standard premium €2,119; norm 0.01912/0.04289.
        AllowanceThresholdIncome = new Rated<decimal>(29_736m, Unverified, "https://wetten.overheid.nl/BWBR0002638", true),
        HealthStandardPremium = new Rated<decimal>(2_119m, Unverified, "https://zoek.officielebekendmakingen.nl/stcrt-2025-40022.html", true),
        HealthNormSingle = new Rated<decimal>(0.01912m, Official, "https://wetten.overheid.nl/BWBR0030989"),
        HealthNormPartner = new Rated<decimal>(0.04289m, Official, "https://wetten.overheid.nl/BWBR0030989"),
        HealthNormRate = new Rated<decimal>(0.1373m, Official, "https://wetten.overheid.nl/BWBR0030989"),
        // Toeslagmaximumvermogen 2026: single €146,011 (+€38,622 partner) — belastingdienst.nl.
        AllowanceAssetsSingle = new Rated<decimal>(146_011m, Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/zorgtoeslag/content/maximaal-vermogen-zorgtoeslag"),
        AllowanceAssetsPartner = new Rated<decimal>(184_633m, Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/zorgtoeslag/content/maximaal-vermogen-zorgtoeslag"),
        ChildBudgetPerChild = new Rated<decimal>(2_580m, Official, "https://wetten.overheid.nl/BWBR0022751"),
        ChildBudget12 = new Rated<decimal>(724m, Official, "https://wetten.overheid.nl/BWBR0022751"),
        ChildBudget16 = new Rated<decimal>(964m, Official, "https://wetten.overheid.nl/BWBR0022751"),
        ChildBudgetSingleParent = new Rated<decimal>(3_416m, Official, "https://wetten.overheid.nl/BWBR0022751"),
        ChildBudgetPartnerExtra = new Rated<decimal>(9_405m, Official, "https://wetten.overheid.nl/BWBR0022751"),
        ChildBudgetRate = new Rated<decimal>(0.076m, Official, "https://wetten.overheid.nl/BWBR0022751"),
        AllowanceMinimum = new Rated<decimal>(24m, Official, "https://wetten.overheid.nl/BWBR0018472"),
    };
}
