using CustomerPortal.Data;
using CustomerPortal.Services.Lists;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// The answer options of the identity page's money laundering questions — the
/// ways a client's money can come in, and the high risk countries a client can
/// be asked about.
/// </summary>
public static class WwftAnswerOptions
{
    /// <summary>
    /// "Other" is the escape hatch for an answer the list does not have: it has no
    /// phrase and no label in the prose, since what the client writes says it.
    /// </summary>
    public const string FundsOther = "other";

    /// <summary>
    /// The tick-boxes, "other" left alone at the foot of the list, where an
    /// escape hatch belongs. Carried as (Key, Label, Note): Key is what is stored,
    /// Label is given to the localiser, Note is the help text under the tick-box.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Label, string Note)> FundsKinds = new (string, string, string)[]
    {
        ("salary", "Salary or wages", "for example from your job as an employee or director"),
        ("business-profit", "Profit from the business", "for example the profit of your shop, practice or BV"),
        ("sale-of-company", "Sale of a company", "for example the sale of your shares or your sole proprietorship"),
        ("inheritance", "Inheritance", "for example money or a house from a parent"),
        ("gift", "Gift", "for example a gift from your parents"),
        ("savings", "Savings", "built up from your income over the years"),
        ("investments", "Investments", "for example shares, bonds or crypto"),
        ("property", "Sale or rent of real estate", "for example the sale of your house or rent from a property"),
        ("loan", "Loan or financing", "for example a bank loan or a loan from a family member"),
        ("pension", "Pension or benefits", "for example AOW, a pension or an allowance"),
        ("other", "Other", "describe it below"),
    };

    /// <summary>
    /// <see cref="FundsKinds"/>, alphabetised by what the client reads — the
    /// escape hatch last.
    /// </summary>
    public static IEnumerable<(string Key, string Label, string Note)> Ordered(IStringLocalizer L)
        => DisplayOrder.Alphabetical(FundsKinds.Where(k => k.Key != FundsOther), k => L[k.Label].Value)
           .Append(FundsKinds.Single(k => k.Key == FundsOther));

    /// <summary>
    /// The client's tick-boxes as one sentence for the document — "salary", "salary
    /// and a gift", "salary, a gift and savings"; the escape hatch has no phrase.
    /// A person does not say "the option 'salary'". The <see cref="WwftClientAnswers.SourceOfFunds"/>
    /// field outranks this: the client writes what it is, and the page only drafts
    /// from the ticks when they leave it empty.
    /// </summary>
    public static string? FundsSentence(IEnumerable<string> kinds, IStringLocalizer L)
    {
        // A hash set makes each lookup cheap and ignores duplicate ticks.
        var ticked = kinds.ToHashSet();
        // Phrases follow the order of FundsKinds, not the order ticked, and "other" drops out
        // because it has no phrase.
        var phrases = FundsKinds.Where(k => ticked.Contains(k.Key) && FundsPhrases.ContainsKey(k.Key))
                                .Select(k => L[FundsPhrases[k.Key]].Value).ToList();

        // With no phrase at all the result is null, not an empty sentence, so callers can fall
        // back on written text.
        return phrases.Count == 0 ? null : L["My money comes from {0}.", AndList(phrases, L)];
    }

    /// <summary>
    /// One item reads in the running text; more are joined with the localised
    /// comma-and, so the several languages share one rule and their own words.
    /// </summary>
    public static string AndList(IReadOnlyList<string> items, IStringLocalizer L) => items.Count switch
    {
        0 => "",
        1 => items[0],
        _ => L["{0} and {1}", string.Join(", ", items.Take(items.Count - 1)), items[^1]].Value,
    };

    /// <summary>What each tick-box says the money comes from — the clause the client reads out.</summary>
    public static readonly IReadOnlyDictionary<string, string> FundsPhrases = new Dictionary<string, string>
    {
        ["salary"] = "salary",
        ["business-profit"] = "profit from my business",
        ["sale-of-company"] = "the sale of a company",
        ["inheritance"] = "an inheritance",
        ["gift"] = "a gift",
        ["savings"] = "savings",
        ["investments"] = "investments",
        ["property"] = "the sale or rent of real estate",
        ["loan"] = "a loan",
        ["pension"] = "a pension or benefits",
    };

    /// <summary>Two-letter code to country name, for the countries a client can be asked about.</summary>
    public static readonly IReadOnlyDictionary<string, string> CountryNames = new Dictionary<string, string>
    {
        ["AF"] = "Afghanistan", ["AO"] = "Angola", ["BO"] = "Bolivia", ["CD"] = "Democratic Republic of the Congo",
        ["CI"] = "Côte d'Ivoire", ["CM"] = "Cameroon", ["DZ"] = "Algeria", ["HT"] = "Haiti", ["IR"] = "Iran",
        ["KE"] = "Kenya", ["KP"] = "North Korea", ["LA"] = "Laos", ["LB"] = "Lebanon", ["MC"] = "Monaco",
        ["MM"] = "Myanmar", ["NA"] = "Namibia", ["NP"] = "Nepal", ["RU"] = "Russia", ["SS"] = "South Sudan",
        ["SY"] = "Syria", ["TT"] = "Trinidad and Tobago", ["VE"] = "Venezuela", ["VG"] = "British Virgin Islands",
        ["VN"] = "Vietnam", ["VU"] = "Vanuatu", ["YE"] = "Yemen",
    };

    /// <summary>
    /// One country's name, whichever language the report is in — the name the
    /// localiser translated, falling back to the code for one it does not know.
    /// </summary>
    public static string CountryName(string code, IStringLocalizer L)
        => CountryNames.TryGetValue(code, out var n) ? L[n].Value : code;

    /// <summary>
    /// A stored csv read back: blank and missing to empty, commas read as the
    /// separators they are, duplicates dropped. The one place both the editable
    /// value and the report read the file's lists from.
    /// </summary>
    public static List<string> Split(string? csv) => string.IsNullOrWhiteSpace(csv)
        ? new List<string>()
        : csv.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
             .Distinct().ToList();

    /// <summary>A stored csv turned into readable prose: known keys to their labels, the written text after them.</summary>
    public static string? Describe(string? kinds, string? text, IStringLocalizer L)
    {
        // FirstOrDefault on the tuple list gives a tuple with a null Key for an unknown stored
        // key, which the Where then drops, so stale keys vanish from the prose.
        var labels = Split(kinds)
                    .Select(c => FundsKinds.FirstOrDefault(k => k.Key == c)).Where(k => k.Key != null && k.Key != FundsOther)
                    .Select(k => L[k.Label].Value).ToList();

        // Text that is only the sentence drafted from the ticks would say them twice.
        if (!string.IsNullOrWhiteSpace(text) && text.Trim() == FundsSentence(Split(kinds), L))
            text = null;

        // The labels come first and the written text after; for example "Salary, Gift" and "From
        // my father" become "Salary, Gift. From my father".
        var parts = new List<string>();
        // Labels are joined with plain commas, not with AndList, since they are labels rather than
        // running text.
        if (labels.Count > 0) parts.Add(string.Join(", ", labels));
        // Text equal to the drafted sentence has been cleared above, so only words the client
        // wrote themselves reach the result.
        if (!string.IsNullOrWhiteSpace(text)) parts.Add(text.Trim());
        // Null when there are neither known ticks nor text of their own.
        return parts.Count == 0 ? null : string.Join(". ", parts);
    }
}
