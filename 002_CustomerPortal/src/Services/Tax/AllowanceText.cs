using System.Globalization;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Tax;

/// <summary>
/// Turns the model's reasons into words a customer can act on. The model has
/// keys; we have prose. This is where the screen's sentences live.
/// </summary>
public static class AllowanceText
{
    // Prices for people who round themselves. Not a currency formatter.
    static readonly CultureInfo Nl = CultureInfo.GetCultureInfo("nl-NL");

    /// <summary>€ 14.992</summary>
    public static string Euro(decimal amount) =>
        "€ " + decimal.Round(amount, 0, MidpointRounding.AwayFromZero).ToString("#,##0", Nl);

    /// <summary>The full name for the card heading.</summary>
    public static string Title(AllowanceKind kind, IStringLocalizer L) => kind switch
    {
        AllowanceKind.CombinationCredit => L["Combination tax credit (IACK)"],
        AllowanceKind.HealthCare        => L["Healthcare allowance (zorgtoeslag)"],
        _                               => L["Child budget (kindgebonden budget)"],
    };

    /// <summary>The friendlier name in the narrative, with the Dutch bracketed.</summary>
    public static string Hint(AllowanceKind kind, IStringLocalizer L) => kind switch
    {
        AllowanceKind.CombinationCredit => L["Possibly entitled to the combination tax credit (IACK)"],
        AllowanceKind.HealthCare        => L["Possibly entitled to the healthcare allowance (zorgtoeslag)"],
        _                               => L["Possibly entitled to the child budget (kindgebonden budget)"],
    };

    /// <summary>
    /// Every outcome not listed, including any added later, reads as "No figures for this year"; a
    /// new outcome needs its own arm here and in Look, or it is shown as a missing year.
    /// </summary>
    public static string Outcome(AllowanceOutcome outcome, IStringLocalizer L) => outcome switch
    {
        AllowanceOutcome.Likely     => L["Probably entitled"],
        AllowanceOutcome.Unlikely   => L["Probably not entitled"],
        AllowanceOutcome.Incomplete => L["Insufficient data"],
        _                           => L["No figures for this year"],
    };

    /// <summary>Bootstrap (colour, icon) for the list and badge.</summary>
    public static (string Color, string Icon) Look(AllowanceOutcome outcome) => outcome switch
    {
        AllowanceOutcome.Likely     => ("success", "✅"),
        AllowanceOutcome.Unlikely   => ("secondary", "➖"),
        AllowanceOutcome.Incomplete => ("warning", "⏳"),
        _                           => ("light", "○"),
    };

    /// <summary>
    /// The fallback arm also catches any kind not named, so a new kind would get the child-budget
    /// icon, as it would the child-budget Title and Hint.
    /// </summary>
    public static string Icon(AllowanceKind kind) => kind switch
    {
        AllowanceKind.CombinationCredit => "💼",
        AllowanceKind.HealthCare => "🩺",
        _ => "👪",
    };

    // Notes carry a code and the values it interpolates.

    static string A(AllowanceNote n, int i) =>
        i < n.Args.Length ? Arg(n.Args[i]) : "";

    // Amounts are euros; integers are invariant, because they are data, not prose.
    static string Arg(object a) => a switch
    {
        decimal d => Euro(d),
        int i     => i.ToString(CultureInfo.InvariantCulture),
        _         => a?.ToString() ?? "",
    };

    /// <summary>
    /// An unknown code falls through to the raw code itself, so a note added to the model without
    /// an arm here shows its key on screen rather than failing. Missing arguments print as an empty
    /// string, never throw.
    /// </summary>
    public static string Note(AllowanceNote n, IStringLocalizer L) => n.Code switch
    {
        "child-birth-date" => L["Date of birth of child {0}", A(n, 0)],
        "labour-income" => L["Income from work of {0} (annual statement or profit)", A(n, 0)],
        "partner-labour-income" => L["Income from work of {0} (fiscal partner)", A(n, 0)],
        "birth-date" => L["Date of birth of {0}", A(n, 0)],
        "income" => L["Income of {0} (annual statement or tax return)", A(n, 0)],
        "partner-income" => L["Income of {0} (fiscal partner)", A(n, 0)],
        "assets" => L["Assets on 1 January {0} (bank balances, savings, investments)", A(n, 0)],
        "assets-incomplete" => L["Some balances on 1 January {0} are still unknown", A(n, 0)],
        "health-insurance" => L["Whether {0} has a Dutch health insurance (zorgverzekering)", A(n, 0)],
        "residence" => L["Residence status of {0} (residence permit)", A(n, 0)],
        "business-result" => L["Result of {0} for {1} is missing", A(n, 0), A(n, 1)],
        "no-child-under-12" => L["No child born after 31 December {0} (under 12 on 1 January)", A(n, 0)],
        "children-not-at-home" => L["The children under 12 do not live at the address (confirmed)"],
        "labour-income-too-low" => L["Income from work not above {0}", A(n, 0)],
        "partner-earns-less" => L["{0} (fiscal partner) has the lower income from work: the credit goes to the partner", A(n, 0)],
        "partner-older" => L["Equal income from work: the credit goes to the older partner, {0}", A(n, 0)],
        "under-18" => L["{0} is under 18", A(n, 0)],
        "not-insured" => L["{0} has no Dutch health insurance (confirmed)", A(n, 0)],
        "no-lawful-residence" => L["{0} does not live here lawfully (confirmed)", A(n, 0)],
        "assets-too-high" => L["Assets on 1 January above {0}", A(n, 0)],
        "income-too-high" => L["Income above about {0}", A(n, 0)],
        "income-too-high-child" => L["Income too high: the budget is phased out entirely"],
        "no-child-under-18" => L["No child under 18"],
        "no-child-benefit" => L["No child benefit (kinderbijslag) for the children (confirmed)"],
        "children-at-home-assumed" => L["Assumed: the children live at the address for at least 6 months of the year"],
        "children-at-home-confirmed" => L["Confirmed: the children live at the address"],
        "aow-during-year" => L["Reaches the AOW age this year: the amount may be lower"],
        "income-of-year" => L["Based on the income of {0}: this year's annual statements are not in yet", A(n, 0)],
        "no-partner-assumed" => L["Assumed: no allowance partner (none recorded)"],
        "residence-eu" => L["Assumed: {0} lives here lawfully as a citizen of the EU, EEA or Switzerland", A(n, 0)],
        "residence-assumed" => L["Assumed: {0} lives here lawfully (nationality not recorded)", A(n, 0)],
        "residence-confirmed" => L["Confirmed: {0} lives here lawfully", A(n, 0)],
        "insured-assumed" => L["Assumed: {0} has a Dutch health insurance", A(n, 0)],
        "insured-confirmed" => L["Confirmed: {0} has a Dutch health insurance", A(n, 0)],
        "child-benefit-assumed" => L["Assumed: the household gets child benefit (kinderbijslag) for the children"],
        "child-benefit-confirmed" => L["Confirmed: the household gets child benefit"],
        _ => n.Code,
    };

    /// <summary>
    /// What a note turns out to stand on: the <i>kind</i> of fact, and its value.
    /// <para>
    /// Several notes can rest on "the children live at the address", but only
    /// one place can tell the customer what is actually stored.
    /// </para>
    /// </summary>
    /// <remarks>
    /// Which notes: the ones with a <b>choice in them</b> - assumed, confirmed,
    /// missing. A derived sentence such as "the couple's income is too high" is
    /// not confirmable: what is wrong is one of the incomes, and the correction
    /// is on that one's note.
    /// </remarks>
    public static (string Kind, string? Value)? FactOf(AllowanceNote n) => n.Code switch
    {
        "insured-assumed" or "insured-confirmed" or "health-insurance" or "not-insured"
            when n.Args.Length > 1 && n.Args[1] is string v && v.Length > 0
            => ("insured", v),

        "residence-assumed" or "residence-eu" or "residence-confirmed" or "no-lawful-residence" or "residence"
            when n.Args.Length > 1 && n.Args[1] is string v && v.Length > 0
            => ("residence", v),

        "no-child-benefit" or "child-benefit-assumed" or "child-benefit-confirmed"
            => ("child-benefit", "household"),

        "children-at-home-assumed" or "children-at-home-confirmed" or "children-not-at-home"
            => ("children-at-home", "household"),

        _ => null,
    };

    /// <summary>
    /// Whether the customer has said so. A confirmed note is shown and never
    /// asked about again - it is on file and it is known.
    /// </summary>
    public static bool IsConfirmed(AllowanceNote n) => n.Code switch
    {
        "insured-confirmed" or "not-insured"
        or "residence-confirmed" or "no-lawful-residence"
        or "child-benefit-confirmed" or "no-child-benefit"
        or "children-at-home-confirmed" or "children-not-at-home" => true,
        _ => false,
    };

    /// <summary>
    /// Anything that is neither a decision nor a final calculation is named a recovery, including
    /// an empty or misspelt type.
    /// </summary>
    public static string LetterName(string type, IStringLocalizer L) => type switch
    {
        "allowance-decision" => L["Decision on the advance"],
        "allowance-final" => L["Final calculation"],
        _ => L["Recovery"],
    };

    /// <summary>
    /// Codes are matched exactly and case-sensitively; an unmatched code falls back to the generic
    /// word "allowance".
    /// </summary>
    public static string AllowanceName(string code, IStringLocalizer L) => code switch
    {
        "zorgtoeslag" => L["healthcare allowance"],
        "kindgebonden-budget" => L["child budget"],
        "huurtoeslag" => L["rent allowance"],
        "kinderopvangtoeslag" => L["childcare allowance"],
        _ => L["allowance"],
    };
}
