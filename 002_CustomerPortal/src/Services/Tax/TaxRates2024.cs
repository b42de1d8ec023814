/*
 * Holds the tax-year 2024 parameters as one TaxYearRates value, shaped like the 2023 class. A
 * positional constructor takes bands, rates and thresholds, then named properties set credits,
 * health contribution, entrepreneur and corporate values. It also sets the Iack, health-allowance,
 * child-budget and minimum-allowance properties. Sources are literal strings, the Sns constant or
 * TaxRates.IackUrl(2024). Entries marked Unverified or Secondary, and the entrepreneur and
 * corporate ones flagged Provisional: true, let a value's backing be read apart from its amount.
 */
namespace CustomerPortal.Services.Tax;

/// <summary>
/// Rates and thresholds for tax year 2024.
///
/// The home-value bands and one secondary value come from the SNS Bank
/// mortgage-tax note; the other rows cite Belastingdienst and statute pages.
/// </summary>
public static class TaxRates2024
{
    /// <summary>
    /// Shared source for the home-value band table and the 0.80 rate, so both rows cite one
    /// mortgage note. Being a const, it is available before the static Rates initializer runs.
    /// </summary>
    private const string Sns = "https://snsbank.nl/particulier/support/download-tonen-op-pagina/je-hypotheek-en-de-belasting-2024.html";

    /// <summary>
    /// Position order matches the 2023 constructor, so each slot must keep its meaning across
    /// years. The bands stay contiguous, and the open-ended row's 4585 equals 1310000 × 0.0035. The
    /// band table is Unverified and the 0.80 value Secondary, though they share one source. The
    /// bracket table again repeats its first rate, 0.3697, as the separate rate argument. The
    /// second threshold entry doubles the first one's leading pair (9420 × 2 = 18840, 163 × 2 =
    /// 326) while the last four stay equal; here both entries are Official.
    /// </summary>
    public static readonly TaxYearRates Rates = new(
        2024,

        new([
            new(0m, 12500m, 0m, 0m),
            new(12500m, 25000m, 0.0010m, 0m),
            new(25000m, 50000m, 0.0020m, 0m),
            new(50000m, 75000m, 0.0025m, 0m),
            new(75000m, 1310000m, 0.0035m, 0m),
            new(1310000m, null, 0.0235m, 4585m)
        ], RateCheck.Unverified, Sns),
        new(0.80m, RateCheck.Secondary, Sns),
        new(0.3697m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/boxen_en_tarieven/box_1/box_1"),
        new([
            new(75518, 0.3697m),
            new(null, 0.4950m)
        ], RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/boxen_en_tarieven/box_1/box_1"),
        new(57000, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2024"),
        new(3700, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2024"),
        new(0.36m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2024"),
        new(0.0144m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2024"),
        new(0.0604m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2024"),
        new(0.0261m, RateCheck.Official, "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2024"),
        new(new(9420, 163, 50034, 0.0165m, 825, 0.0575m), RateCheck.Official,
            "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/relatie_familie_en_gezondheid/gezondheid/aftrek_zorgkosten/hoe_berekent_u_uw_aftrek/drempelbedrag_berekenen/drempelbedrag-2024"),
        new(new(18840, 326, 50034, 0.0165m, 825, 0.0575m), RateCheck.Official,
            "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/relatie_familie_en_gezondheid/gezondheid/aftrek_zorgkosten/hoe_berekent_u_uw_aftrek/drempelbedrag_berekenen/drempelbedrag-2024"),
        new(0.01m, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0011353"),
        new(60, RateCheck.Unverified, "https://wetten.overheid.nl/BWBR0011353")
    )
    {
        // LabourCredit keeps the same chaining: 11490 × 0.08425 ≈ 968, then 968 + 13330 × 0.31433
        // ≈ 5158, then 5158 + 15137 × 0.02471 ≈ 5532, then 5532 − 84977 × 0.0651 ≈ 0 at 124934.
        // Changing one boundary or rate therefore means recomputing every later base amount. The
        // general and labour credit values are Unverified, while the Iack, allowance and
        // child-budget values below are Official. All Iack rows take their source from
        // TaxRates.IackUrl(2024).
        GeneralCreditMax = new(3362, RateCheck.Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/heffingskortingen/algemene_heffingskorting/"),
        GeneralCreditPhaseOutFrom = new(24812, RateCheck.Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/heffingskortingen/algemene_heffingskorting/"),
        GeneralCreditPhaseOutRate = new(0.0663m, RateCheck.Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/heffingskortingen/algemene_heffingskorting/"),
        LabourCredit = new([
            new(0, 0.08425m, 0),
            new(11490, 0.31433m, 968),
            new(24820, 0.02471m, 5158),
            new(39957, -0.0651m, 5532),
            new(124934, 0m, 0)
        ], RateCheck.Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/heffingskortingen/arbeidskorting/"),
        ZvwRateEmployer = new(0.0657m, RateCheck.Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/nl/zvw/content/hoeveel-bijdrage-zvw-betalen"),
        ZvwRateOwn = new(0.0532m, RateCheck.Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/nl/zvw/content/hoeveel-bijdrage-zvw-betalen"),
        ZvwMaxIncome = new(71628, RateCheck.Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/nl/zvw/content/hoeveel-bijdrage-zvw-betalen"),
        SelfEmployedDeduction = new(3750, RateCheck.Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/inkomstenbelasting/inkomstenbelasting_voor_ondernemers/ondernemersaftrek/zelfstandigenaftrek/", Provisional: true),
        StarterDeduction = new(2123, RateCheck.Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/inkomstenbelasting/inkomstenbelasting_voor_ondernemers/ondernemersaftrek/startersaftrek/", Provisional: true),
        MkbExemption = new(0.1331m, RateCheck.Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/inkomstenbelasting/inkomstenbelasting_voor_ondernemers/mkb_winstvrijstelling/", Provisional: true),
        VpbLowRate = new(0.19m, RateCheck.Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/vennootschapsbelasting/tarieven_vennootschapsbelasting", Provisional: true),
        VpbBracket = new(200000, RateCheck.Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/vennootschapsbelasting/tarieven_vennootschapsbelasting", Provisional: true),
        VpbHighRate = new(0.258m, RateCheck.Unverified, "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/vennootschapsbelasting/tarieven_vennootschapsbelasting", Provisional: true),
        IackMinIncome = new(6073, RateCheck.Official, TaxRates.IackUrl(2024)),
        IackRate = new(0.1145m, RateCheck.Official, TaxRates.IackUrl(2024)),
        IackMax = new(2950, RateCheck.Official, TaxRates.IackUrl(2024)),
        IackRateAow = new(0.059m, RateCheck.Official, TaxRates.IackUrl(2024)),
        IackMaxAow = new(1521, RateCheck.Official, TaxRates.IackUrl(2024)),
        AllowanceThresholdIncome = new(26819, RateCheck.Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_zorgtoeslag_tg0821z41fd.pdf"),
        HealthStandardPremium = new(1987, RateCheck.Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_zorgtoeslag_tg0821z41fd.pdf"),
        HealthNormSingle = new(0.01879m, RateCheck.Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_zorgtoeslag_tg0821z41fd.pdf"),
        HealthNormPartner = new(0.04256m, RateCheck.Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_zorgtoeslag_tg0821z41fd.pdf"),
        HealthNormRate = new(0.1367m, RateCheck.Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_zorgtoeslag_tg0821z41fd.pdf"),
        AllowanceAssetsSingle = new(140213, RateCheck.Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_zorgtoeslag_tg0821z41fd.pdf"),
        AllowanceAssetsPartner = new(177301, RateCheck.Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_zorgtoeslag_tg0821z41fd.pdf"),
        ChildBudgetPerChild = new(2436, RateCheck.Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_kindgebonden_budget_tg0811z41fd.pdf"),
        ChildBudget12 = new(694, RateCheck.Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_kindgebonden_budget_tg0811z41fd.pdf"),
        ChildBudget16 = new(924, RateCheck.Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_kindgebonden_budget_tg0811z41fd.pdf"),
        ChildBudgetSingleParent = new(3480, RateCheck.Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_kindgebonden_budget_tg0811z41fd.pdf"),
        ChildBudgetPartnerExtra = new(9030, RateCheck.Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_kindgebonden_budget_tg0811z41fd.pdf"),
        ChildBudgetRate = new(0.0675m, RateCheck.Official, "https://download.belastingdienst.nl/toeslagen/docs/berekening_kindgebonden_budget_tg0811z41fd.pdf"),
        AllowanceMinimum = new(24, RateCheck.Official, "https://wetten.overheid.nl/BWBR0018472")
    };
}
