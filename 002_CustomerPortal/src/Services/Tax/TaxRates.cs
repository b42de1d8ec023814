/*
 * Holds the source references for tax rate values as string constants and URL builders, and keeps
 * the list of yearly rate sets. Each year class builds a TaxYearRates whose Rated<T> values point
 * back at one of these constants. All lists those year sets from 2015 to 2026, and For picks one
 * by its Year. The URLs are only data here; nothing in this class fetches them.
 */
using System.Globalization;

namespace CustomerPortal.Services.Tax;

/// <summary>Container for externally sourced tax rates with source URLs.</summary>
public static class TaxRates
{
    // ─── Source URLs ──────────────────────────────────────────────────────────
    public const string Box3Url2024 =
        "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2024";
    /// <summary>
    /// Box3Url2025 and Box3Url2026 follow Box3Url2024's pattern with only the year changed. Because
    /// they are const, every URL here is inlined at each use, so another assembly that references
    /// one keeps the old text until it is rebuilt.
    /// </summary>
    public const string Box3Url2025 =
        "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2025";
    public const string Box3Url2026 =
        "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/berekening-box-3-inkomen-2026";
    public const string ForfaitUrl =
        "https://www.belastingdienst.nl/wps/wcm/connect/nl/koopwoning/content/hoe-werkt-eigenwoningforfait";
    public const string Box1Url =
        "https://www.belastingdienst.nl/wps/wcm/connect/nl/werk-en-inkomen/content/hoeveel-inkomstenbelasting-betalen";
    public const string Box1AowUrl =
        "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/boxen_en_tarieven/box_1/box_1";
    public const string MaxDeductionUrl =
        "https://www.belastingdienst.nl/wps/wcm/connect/nl/koopwoning/content/tariefsaanpassing-eigen-woning";
    /// <summary>
    /// The value ends mid-segment on a hyphen, so on its own it is only a prefix and not a complete
    /// page address.
    /// </summary>
    public const string CareUrlBase =
        "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/relatie_familie_en_gezondheid/gezondheid/aftrek_zorgkosten/hoe_berekent_u_uw_aftrek/drempelbedrag_berekenen/drempelbedrag-";
    /// <summary>
    /// This and LabourCreditUrl end with a slash, so a further path segment can be joined without
    /// adding a separator.
    /// </summary>
    public const string GeneralCreditUrl =
        "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/heffingskortingen/algemene_heffingskorting/";
    public const string LabourCreditUrl =
        "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/heffingskortingen/arbeidskorting/";
    public const string ZvwUrl =
        "https://www.belastingdienst.nl/wps/wcm/connect/nl/zvw/content/hoeveel-bijdrage-zvw-betalen";
    public const string ZvwLawUrl = "https://wetten.overheid.nl/BWBR0018450";
    public const string SelfEmployedUrl =
        "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/inkomstenbelasting/inkomstenbelasting_voor_ondernemers/ondernemersaftrek/zelfstandigenaftrek/";
    public const string StarterUrl =
        "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/inkomstenbelasting/inkomstenbelasting_voor_ondernemers/ondernemersaftrek/startersaftrek/";
    public const string MkbUrl =
        "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/inkomstenbelasting/inkomstenbelasting_voor_ondernemers/mkb_winstvrijstelling/";
    public const string VpbUrl =
        "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/zakelijk/winst/vennootschapsbelasting/tarieven_vennootschapsbelasting";
    public const string WetVpbUrl = "https://wetten.overheid.nl/BWBR0002672";
    public const string WetIbUrl = "https://wetten.overheid.nl/BWBR0011353";
    public const string HealthAllowanceLawUrl = "https://wetten.overheid.nl/BWBR0018451";
    public const string HealthPercentagesUrl = "https://wetten.overheid.nl/BWBR0030989";
    public const string ChildBudgetLawUrl = "https://wetten.overheid.nl/BWBR0022751";
    public const string AwirUrl = "https://wetten.overheid.nl/BWBR0018472";
    public const string MinimumWageLawUrl = "https://wetten.overheid.nl/BWBR0002638";
    /// <summary>
    /// Holds exactly the same text as WetIbUrl; the two are separate constants, so changing one
    /// does not change the other.
    /// </summary>
    public const string IackLawUrl = "https://wetten.overheid.nl/BWBR0011353";
    public const string HealthCalc2024Url =
        "https://download.belastingdienst.nl/toeslagen/docs/berekening_zorgtoeslag_tg0821z41fd.pdf";
    public const string HealthCalc2025Url =
        "https://download.belastingdienst.nl/toeslagen/docs/berekening_zorgtoeslag_tg0821z51fd.pdf";
    public const string ChildCalc2024Url =
        "https://download.belastingdienst.nl/toeslagen/docs/berekening_kindgebonden_budget_tg0811z41fd.pdf";
    public const string ChildCalc2025Url =
        "https://download.belastingdienst.nl/toeslagen/docs/berekening_kindgebonden_budget_tg0811z51fd.pdf";
    public const string HealthIncomeUrl =
        "https://www.belastingdienst.nl/wps/wcm/connect/nl/zorgtoeslag/content/maximaal-inkomen-voor-zorgtoeslag";
    public const string HealthAssetsUrl =
        "https://www.belastingdienst.nl/wps/wcm/connect/nl/zorgtoeslag/content/maximaal-vermogen-zorgtoeslag";
    public const string HealthAmountUrl =
        "https://www.belastingdienst.nl/wps/wcm/connect/nl/zorgtoeslag/content/hoeveel-zorgtoeslag";
    public const string StandardPremium2026Url =
        "https://zoek.officielebekendmakingen.nl/stcrt-2025-40022.html";
    public const string MiddelingBox1Url =
        "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/werk_en_inkomen/bijzondere_situaties/teruggaaf_door_middeling_berekenen/aow-leeftijd-middeling/tarieven-voor-personen-die-de-aow-leeftijd-nog-niet-hebben-bereikt";
    public const string Box3OldMethodUrl =
        "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/oude-berekening-box-3-inkomen";
    public const string Box3ReturnsUrl =
        "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/met-welke-percentages-is-het-fictief-rendement-berekend";
    public const string Box3TaxFreeUrl =
        "https://www.belastingdienst.nl/wps/wcm/connect/nl/box-3/content/heffingsvrij-vermogen";
    public const string HillenUrl =
        "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/woning/eigenwoningforfait/geen_of_een_kleine_eigenwoningschuld/geen_of_een_kleine_eigenwoningschuld";
    public const string Bik2023Url =
        "https://www.rijksoverheid.nl/binaries/rijksoverheid/documenten/publicaties/2023/04/25/beleidsinformatiekaart-2023/Beleidsinformatiekaart+2023.pdf";
    /// <summary>
    /// These document constants are the ones the early year classes cite: TaxRates2016 cites
    /// C2016Url, C2017Url and Box3Werking2016Url, and Stcrt2018Url is cited for the care thresholds
    /// of both 2015 and 2016.
    /// </summary>
    public const string Stcrt2018Url = "https://zoek.officielebekendmakingen.nl/stcrt-2017-70975.html";
    public const string C2016Url = "https://download.belastingdienst.nl/belastingdienst/docs/toelichting_c_biljet_2016_ib3161t61fd.pdf";
    public const string C2017Url = "https://download.belastingdienst.nl/belastingdienst/docs/explanatory_notes_tax_return_form_c_2017_ib3161t71fdeng.pdf";
    public const string M2018Url = "https://download.belastingdienst.nl/belastingdienst/docs/at-aangifte-m-ib2931t81fd.pdf";
    public const string Box3Werking2016Url = "https://download.belastingdienst.nl/academie/kennisnetwerk/dl/werking_box3.pdf";
    public const string Box3Werking2017Url = "https://download.belastingdienst.nl/academie/kennisnetwerk/dl/werking_box3_2017.pdf";

    /// <summary>
    /// Builds a year-specific address by appending the year, so IackUrl(2024) ends in "-2024".
    /// Formatting with the invariant culture keeps that text independent of the thread culture, and
    /// no year is range-checked.
    /// </summary>
    public static string IackUrl(int year) =>
        $"https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/belastingdienst/prive/inkomstenbelasting/heffingskortingen_boxen_tarieven/heffingskortingen/inkomensafhankelijke_combikorting/inkomensafhankelijke-combinatiekorting-{year.ToString(CultureInfo.InvariantCulture)}";
    /// <summary>
    /// Puts the year directly after "fisin", then a slash and the chapter, so Fisin(2016, "x") ends
    /// in "fisin2016/x". The chapter is inserted as given, without encoding, and a null chapter
    /// adds nothing.
    /// </summary>
    public static string Fisin(int year, string chapter) =>
        $"https://www.belastingdienst.nl/wps/wcm/connect/fisin/fisin{year.ToString(CultureInfo.InvariantCulture)}/{chapter}";

    /// <summary>
    /// Scans All in order and returns the first set whose Year equals year, so if a year appeared
    /// twice the earlier entry would win. A year outside the list, such as For(2014) or For(2027),
    /// yields default(TaxYearRates), which is null if that is a reference type, so callers must
    /// handle a missing year.
    /// </summary>
    public static TaxYearRates For(int year) =>
        All.FirstOrDefault(r => r.Year == year);

    /// <summary>
    /// Lists one rate set per year, 2015 through 2026 in ascending order; a new year class has no
    /// effect on For until its Rates is added here. The year classes read only const URLs from this
    /// class, and those are inlined, so building their Rates does not depend on this initializer
    /// having run first.
    /// </summary>
    public static readonly IReadOnlyList<TaxYearRates> All = new[]
    {
        TaxRates2015.Rates,
        TaxRates2016.Rates,
        TaxRates2017.Rates,
        TaxRates2018.Rates,
        TaxRates2019.Rates,
        TaxRates2020.Rates,
        TaxRates2021.Rates,
        TaxRates2022.Rates,
        TaxRates2023.Rates,
        TaxRates2024.Rates,
        TaxRates2025.Rates,
        TaxRates2026.Rates
    };
}
