/*
 * Builds the list of editable tax rules for a year, writes a year's rules to a JSON file and reads
 * such a file back. Each rule pairs a getter and a `with`-based setter on TaxYearRates with
 * lambdas that normalize, range-check, write text and read text. AmountRule, PercentRule and Care
 * build these lambdas for single amounts, fractions and care thresholds, and the table rules
 * Brackets, Forfait, Labour and Box3BracketRule supply their own. Export walks All in order and
 * writes each rule's value, check status, source and provisional flag under its key. ParseImport
 * first checks the file header, then looks up each key through Find and validates it, collecting
 * errors per rule instead of stopping.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace CustomerPortal.Services.Tax;

/// <summary>The editable tax rules of a year, and their export to and import from a file.</summary>
public static partial class TaxRules
{
    /// <summary>
    /// Export writes both into the header, and ParseImport rejects a file unless both match
    /// exactly, so a file with another version has none of its rules read.
    /// </summary>
    public const string FileFormat = "customerportal.taxrules";
    public const int FileVersion = 1;

    /// A longer text is not read at all.
    public const int MaxFileBytes = 256 * 1024;

    /// The years a file may be for.
    public const int MinYear = 2000;
    /// <summary>
    /// Both bounds are inclusive in ParseImport.
    /// </summary>
    public const int MaxYear = 2100;

    /// <summary>The latest year whose rules are built in.</summary>
    public static int LatestYear => TaxRates.All[^1].Year;

    /// <summary>
    /// Export writes the rules in this order, and Find returns the first rule with a key, so every
    /// key must appear only once. Built on first use: the table rules stand in another part of the class,
    /// whose fields are not yet set while this part's are.
    /// </summary>
    public static IReadOnlyList<TaxRule> All => AllRules.Value;
    /// <summary>
    /// Lazy in its default mode runs the builder once, even if several threads reach All first.
    /// Later marks the very objects passed in, including the shared Labour and Box3BracketRule
    /// fields, so AddedLater is set before the list can be read.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<TaxRule>> AllRules = new(() =>
    [
        Brackets,

        Later(AmountRule("credits-general-max", "credits", r => r.GeneralCreditMax,
            (r, v) => r with { GeneralCreditMax = v }, 100000m)),
        Later(AmountRule("credits-general-phaseout-from", "credits", r => r.GeneralCreditPhaseOutFrom,
            (r, v) => r with { GeneralCreditPhaseOutFrom = v }, 1000000m)),
        Later(PercentRule("credits-general-phaseout-rate", "credits", r => r.GeneralCreditPhaseOutRate,
            (r, v) => r with { GeneralCreditPhaseOutRate = v }, 1m, 0m)),
        Later(AmountRule("credits-general-min", "credits", r => r.GeneralCreditMinimum,
            (r, v) => r with { GeneralCreditMinimum = v }, 100000m)),
        Later(Labour),
        Later(AmountRule("credits-iack-min-income", "credits", r => r.IackMinIncome,
            (r, v) => r with { IackMinIncome = v }, 1000000m)),
        Later(PercentRule("credits-iack-rate", "credits", r => r.IackRate, (r, v) => r with { IackRate = v }, 1m, 0m)),
        Later(AmountRule("credits-iack-max", "credits", r => r.IackMax, (r, v) => r with { IackMax = v }, 100000m)),
        Later(PercentRule("credits-iack-rate-aow", "credits", r => r.IackRateAow,
            (r, v) => r with { IackRateAow = v }, 1m, 0m)),
        Later(AmountRule("credits-iack-max-aow", "credits", r => r.IackMaxAow,
            (r, v) => r with { IackMaxAow = v }, 100000m)),

        Forfait,
        PercentRule("home-hillen", "home", r => r.HillenPercentage, (r, v) => r with { HillenPercentage = v }, 1m, 0m),
        PercentRule("home-max-deduction-rate", "home", r => r.MaxDeductionRate,
            (r, v) => r with { MaxDeductionRate = v }, 1m, 0m),

        AmountRule("box3-tax-free", "box3", r => r.Box3TaxFreeAllowance,
            (r, v) => r with { Box3TaxFreeAllowance = v }, 10000000m),
        AmountRule("box3-debt-threshold", "box3", r => r.Box3DebtThreshold,
            (r, v) => r with { Box3DebtThreshold = v }, 1000000m),
        PercentRule("box3-rate", "box3", r => r.Box3Rate, (r, v) => r with { Box3Rate = v }, 1m, 0m),
        PercentRule("box3-return-bank", "box3", r => r.Box3ReturnBank,
            (r, v) => r with { Box3ReturnBank = v }, 0.25m, 0m),
        PercentRule("box3-return-other", "box3", r => r.Box3ReturnOther,
            (r, v) => r with { Box3ReturnOther = v }, 0.25m, 0m),
        PercentRule("box3-return-debts", "box3", r => r.Box3ReturnDebts,
            (r, v) => r with { Box3ReturnDebts = v }, 0.25m, 0m),

        Later(Box3BracketRule),
        Later(PercentRule("box3-mix-return-savings", "box3", r => r.Box3MixReturnSavings,
            (r, v) => r with { Box3MixReturnSavings = v }, 0.25m, -0.25m)),
        Later(PercentRule("box3-mix-return-investments", "box3", r => r.Box3MixReturnInvestments,
            (r, v) => r with { Box3MixReturnInvestments = v }, 0.25m, 0m)),

        Later(PercentRule("zvw-rate-employer", "zvw", r => r.ZvwRateEmployer,
            (r, v) => r with { ZvwRateEmployer = v }, 0.25m, 0m)),
        Later(PercentRule("zvw-rate-own", "zvw", r => r.ZvwRateOwn, (r, v) => r with { ZvwRateOwn = v }, 0.25m, 0m)),
        Later(AmountRule("zvw-max-income", "zvw", r => r.ZvwMaxIncome, (r, v) => r with { ZvwMaxIncome = v }, 10000000m)),

        Later(AmountRule("entrepreneur-self-employed", "entrepreneur", r => r.SelfEmployedDeduction,
            (r, v) => r with { SelfEmployedDeduction = v }, 100000m)),
        Later(AmountRule("entrepreneur-starter", "entrepreneur", r => r.StarterDeduction,
            (r, v) => r with { StarterDeduction = v }, 100000m)),
        Later(PercentRule("entrepreneur-mkb", "entrepreneur", r => r.MkbExemption,
            (r, v) => r with { MkbExemption = v }, 0.5m, 0m)),

        Later(PercentRule("vpb-low-rate", "vpb", r => r.VpbLowRate, (r, v) => r with { VpbLowRate = v }, 1m, 0m)),
        Later(AmountRule("vpb-bracket", "vpb", r => r.VpbBracket, (r, v) => r with { VpbBracket = v }, 100000000m)),
        Later(PercentRule("vpb-high-rate", "vpb", r => r.VpbHighRate, (r, v) => r with { VpbHighRate = v }, 1m, 0m)),

        Later(AmountRule("allowance-threshold-income", "allowances", r => r.AllowanceThresholdIncome,
            (r, v) => r with { AllowanceThresholdIncome = v }, 1000000m)),
        Later(AmountRule("allowance-assets-single", "allowances", r => r.AllowanceAssetsSingle,
            (r, v) => r with { AllowanceAssetsSingle = v }, 100000000m)),
        Later(AmountRule("allowance-assets-partner", "allowances", r => r.AllowanceAssetsPartner,
            (r, v) => r with { AllowanceAssetsPartner = v }, 100000000m)),
        Later(AmountRule("allowance-minimum", "allowances", r => r.AllowanceMinimum,
            (r, v) => r with { AllowanceMinimum = v }, 10000m)),
        Later(AmountRule("allowance-health-premium", "allowances", r => r.HealthStandardPremium,
            (r, v) => r with { HealthStandardPremium = v }, 100000m)),
        Later(PercentRule("allowance-health-norm-single", "allowances", r => r.HealthNormSingle,
            (r, v) => r with { HealthNormSingle = v }, 1m, 0m)),
        Later(PercentRule("allowance-health-norm-partner", "allowances", r => r.HealthNormPartner,
            (r, v) => r with { HealthNormPartner = v }, 1m, 0m)),
        Later(PercentRule("allowance-health-norm-rate", "allowances", r => r.HealthNormRate,
            (r, v) => r with { HealthNormRate = v }, 1m, 0m)),
        Later(AmountRule("allowance-child-per-child", "allowances", r => r.ChildBudgetPerChild,
            (r, v) => r with { ChildBudgetPerChild = v }, 100000m)),
        Later(AmountRule("allowance-child-12", "allowances", r => r.ChildBudget12,
            (r, v) => r with { ChildBudget12 = v }, 100000m)),
        Later(AmountRule("allowance-child-16", "allowances", r => r.ChildBudget16,
            (r, v) => r with { ChildBudget16 = v }, 100000m)),
        Later(AmountRule("allowance-child-single-parent", "allowances", r => r.ChildBudgetSingleParent,
            (r, v) => r with { ChildBudgetSingleParent = v }, 100000m)),
        Later(AmountRule("allowance-child-partner-extra", "allowances", r => r.ChildBudgetPartnerExtra,
            (r, v) => r with { ChildBudgetPartnerExtra = v }, 1000000m)),
        Later(PercentRule("allowance-child-rate", "allowances", r => r.ChildBudgetRate,
            (r, v) => r with { ChildBudgetRate = v }, 1m, 0m)),

        Care("care-single", r => r.CareSingle, (r, v) => r with { CareSingle = v }),
        Care("care-partner", r => r.CarePartner, (r, v) => r with { CarePartner = v }),

        PercentRule("gifts-percentage", "other", r => r.GiftsThresholdPercentage,
            (r, v) => r with { GiftsThresholdPercentage = v }, 0.1m, 0m),
        AmountRule("gifts-minimum", "other", r => r.GiftsThresholdMinimum,
            (r, v) => r with { GiftsThresholdMinimum = v }, 100000m),
    ]);

    /// <summary>
    /// Builds a rule for one amount from 0 through max inclusive. Its text is Dutch-formatted, so
    /// 1234.5 is written "1.234,5". Text that ReadAmount rejects yields 0 together with an error.
    /// </summary>
    public static TaxRule<decimal> AmountRule(string key, string group, Func<TaxYearRates, Rated<decimal>> get,
        Func<TaxYearRates, Rated<decimal>, TaxYearRates> set, decimal max) => new(
        key, group, TaxRuleKind.Amount, get, set, TaxRule.Normalize,
        v => v < 0 || v > max ? new TaxRuleError("The amount must be between {0} and {1}.", 0, max) : null,
        AmountText,
        s => ReadAmount(s, out var a) ? (a, null) : (0m, new TaxRuleError("The value is not valid.")));

    /// <summary>
    /// Values are fractions, so a maxFraction of 0.25 with a minFraction of -0.25 accepts -0.25
    /// through 0.25, and the error shows -25% and 25%. The text is the value times 100: 0.3697 is
    /// written "36,97" and read back as 0.3697 from "36,97%" or "36.97".
    /// </summary>
    public static TaxRule<decimal> PercentRule(string key, string group, Func<TaxYearRates, Rated<decimal>> get,
        Func<TaxYearRates, Rated<decimal>, TaxYearRates> set, decimal maxFraction, decimal minFraction = 0m) => new(
        key, group, TaxRuleKind.Percentage, get, set, TaxRule.Normalize,
        v => v < minFraction || v > maxFraction
            ? new TaxRuleError("The percentage must be between {0}% and {1}%.", minFraction * 100, maxFraction * 100)
            : null,
        PercentText,
        s => ReadPercent(s, out var a) ? (a, null) : (0m, new TaxRuleError("The value is not valid.")));

    /// <summary>
    /// Each of the six parts is normalized on its own. The check requires FixedUpTo, FixedAmount
    /// and HighBase to be at least 0, PercentageUpTo to lie from FixedUpTo through 10,000,000, and
    /// both percentages to lie from 0 through 1. HighBase is not compared with the other amounts.
    /// </summary>
    private static TaxRule<CareThreshold> Care(string key, Func<TaxYearRates, Rated<CareThreshold>> get,
        Func<TaxYearRates, Rated<CareThreshold>, TaxYearRates> set) => new(
        key, "other", TaxRuleKind.CareThreshold, get, set,
        c => new CareThreshold(TaxRule.Normalize(c.FixedUpTo), TaxRule.Normalize(c.FixedAmount),
            TaxRule.Normalize(c.PercentageUpTo), TaxRule.Normalize(c.Percentage),
            TaxRule.Normalize(c.HighBase), TaxRule.Normalize(c.HighPercentage)),
        c => c.FixedUpTo < 0 || c.FixedAmount < 0 || c.PercentageUpTo < c.FixedUpTo || c.HighBase < 0
            || c.PercentageUpTo > 10_000_000 || c.Percentage is < 0 or > 1 || c.HighPercentage is < 0 or > 1
            ? new TaxRuleError("The threshold amounts must be in order and not negative, the percentages between 0% and 100%.")
            : null,
        c => string.Join("; ", AmountText(c.FixedUpTo), AmountText(c.FixedAmount), AmountText(c.PercentageUpTo),
            PercentText(c.Percentage), AmountText(c.HighBase), PercentText(c.HighPercentage)),
        s =>
        {
            // Lines are joined with ';' first, so the six fields may span several lines: "1.000;
            // 50\n2.000; 10%; 0; 5%" gives six fields. Blank lines are dropped, but an empty field
            // between two ';' still counts.
            var p = Fields(string.Join(";", Lines(s)));
            // Any count other than six, or any field that fails to read, gives this single error.
            // The fourth and sixth fields are read as percentages.
            if (p.Length != 6 || !ReadAmount(p[0], out var fixedUpTo) || !ReadAmount(p[1], out var fixedAmount)
                || !ReadAmount(p[2], out var percentageUpTo) || !ReadPercent(p[3], out var percentage)
                || !ReadAmount(p[4], out var highBase) || !ReadPercent(p[5], out var highPercentage))
                return (null, new TaxRuleError("Enter six numbers separated by ';'."));
            return (new CareThreshold(fixedUpTo, fixedAmount, percentageUpTo, percentage, highBase, highPercentage),
                null);
        });

    /// <summary>
    /// Keys not listed always apply. The assets, minimum and threshold-income allowance rules apply
    /// when either the health allowance or the child budget exists. The general credit minimum
    /// applies only when its current value is above 0.
    /// </summary>
    public static bool Applies(TaxRule rule, TaxYearRates rates) => rule.Key switch
    {
        "box3-brackets" or "box3-mix-return-savings" or "box3-mix-return-investments" => rates.Box3UsesBrackets,
        "box3-return-bank" or "box3-return-other" or "box3-return-debts" => rates.Box3HasCategories,
        "credits-general-min" => rates.GeneralCreditMinimum.Value > 0,
        "credits-iack-min-income" or "credits-iack-max" or "credits-iack-rate" or "credits-iack-rate-aow"
            or "credits-iack-max-aow" => rates.HasIack,
        "allowance-health-premium" or "allowance-health-norm-single" or "allowance-health-norm-partner"
            or "allowance-health-norm-rate" => rates.HasHealthAllowance,
        "allowance-child-rate" or "allowance-child-single-parent" or "allowance-child-partner-extra"
            or "allowance-child-per-child" or "allowance-child-12" or "allowance-child-16" => rates.HasChildBudget,
        "allowance-assets-single" or "allowance-minimum" or "allowance-assets-partner"
            or "allowance-threshold-income" => rates.HasHealthAllowance || rates.HasChildBudget,
        _ => true,
    };

    /// <summary>
    /// Sets the flag on the passed object itself and returns that same object.
    /// </summary>
    private static TaxRule Later(TaxRule rule)
    {
        rule.AddedLater = true;
        return rule;
    }

    /// <summary>The rule according to the key.</summary>
    public static TaxRule? Find(string key) => All.FirstOrDefault(r => r.Key == key);

    /// <summary>
    /// Any value other than Official and Secondary is written as "unverified". ParseCheck reads the
    /// three names back and returns null for anything else, including null.
    /// </summary>
    public static string CheckName(RateCheck c) => c switch
    {
        RateCheck.Official => "official",
        RateCheck.Secondary => "secondary",
        _ => "unverified",
    };

    public static RateCheck? ParseCheck(string? s) => s switch
    {
        "official" => RateCheck.Official,
        "secondary" => RateCheck.Secondary,
        "unverified" => RateCheck.Unverified,
        _ => null,
    };

    /// <summary>The year as a file you can keep, send around, or import again.</summary>
    public static string Export(TaxYearRates rates, DateTimeOffset at)
    {
        // Keys are added in the order of All, and JsonObject writes them in insertion order.
        var rules = new JsonObject();
        // The value is parsed into a node so that it is nested as JSON, not written as a quoted
        // string.
        foreach (var r in All)
            rules[r.Key] = new JsonObject
            {
                ["value"] = JsonNode.Parse(r.ValueJson(rates)),
                ["check"] = CheckName(r.Check(rates)),
                ["source"] = r.Source(rates),
                ["provisional"] = r.Provisional(rates),
            };
        // The timestamp is UTC, has whole seconds and a literal Z, and uses the invariant culture,
        // so it does not depend on the server's culture.
        return new JsonObject
        {
            ["format"] = FileFormat,
            ["formatVersion"] = FileVersion,
            ["year"] = rates.Year,
            ["exportedAt"] = at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            ["rules"] = rules,
        }.ToJsonString(new() { WriteIndented = true });
    }

    /// <summary>Reads an exported file into its values and the errors found in it.</summary>
    public static ImportFile ParseImport(string text)
    {
        var errors = new List<TaxRuleError>();
        var applied = new List<ImportedValue>();
        // Header errors return at once with no values. The year is 0 until it has been read, and
        // the read year is kept once it is known, as in the missing-rules case.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxFileBytes)
            return new(0, [], [new("The file is empty or too large.")]);
        JsonObject? root;
        // Text that is not JSON, and JSON whose top level is not an object (an array, or the
        // literal null), both end with a null root and get the not-a-rules-file error.
        try { root = JsonNode.Parse(text) as JsonObject; }
        catch (System.Text.Json.JsonException) { root = null; }
        if (root is null || Str(root["format"]) != FileFormat)
            return new(0, [], [new("This is not a tax rules file of the portal.")]);
        // Int returns null for a missing or non-integer version, which fails here too. The message
        // shows the version's raw JSON, or "-" when the version is missing.
        if (Int(root["formatVersion"]) != FileVersion)
            return new(0, [], [new("This file has a format version the portal does not know ({0}).",
                root["formatVersion"]?.ToJsonString() ?? "-")]);
        // The year must be a whole number within the bounds. It is not compared with LatestYear.
        var year = Int(root["year"]);
        if (year is null || year < MinYear || year > MaxYear)
            return new(0, [], [new("The year must be between {0} and {1}.", MinYear, MaxYear)]);
        if (root["rules"] is not JsonObject rules) return new(year.Value, [], [new("The file has no rules.")]);

        // From here on, a problem adds an error tagged with the key and skips only that rule, so
        // one file can yield both values and errors.
        foreach (var (key, node) in rules)
        {
            var rule = Find(key);
            if (rule is null) { errors.Add(new("Unknown rule.") { Rule = key }); continue; }

            // A JSON null value counts as missing, because the node is then null.
            if (node is not JsonObject r || r["value"] is not { } valueNode)
            {
                errors.Add(new("The value is missing.") { Rule = key });
                continue;
            }
            // The rule checks the value's JSON text. `err with { Rule = key }` copies the error
            // with the key filled in.
            var valueJson = valueNode.ToJsonString();
            var err = rule.Validate(valueJson);
            if (err is not null) { errors.Add(err with { Rule = key }); continue; }

            // A missing check, or one that is not a string, counts as unverified. Any string other
            // than the three names is an error.
            var check = ParseCheck(Str(r["check"]) ?? "unverified");
            if (check is null) { errors.Add(new("Unknown check status.") { Rule = key }); continue; }
            // A missing or non-string source becomes empty, and ValidSource accepts an empty
            // source.
            var source = Str(r["source"]) ?? "";
            if (!ValidSource(source)) { errors.Add(new("The source must be a web address (https://...).") { Rule = key }); continue; }
            bool provisional;
            // A missing flag means false. A node that is not a JSON boolean makes GetValue<bool>
            // throw, and that becomes this rule's error.
            try { provisional = r["provisional"]?.GetValue<bool>() ?? false; }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException)
                { errors.Add(new("Provisional must be true or false.") { Rule = key }); continue; }

            // The value is applied through With to the latest built-in year's rates and read back
            // through ValueJson. Json therefore holds the value as the rule writes it, not the
            // file's text, and the file's year plays no part in this.
            var value = rule.ValueJson(rule.With(TaxRates.All[^1], valueJson, check.Value, source, provisional));
            applied.Add(new(rule, value, check.Value, source, provisional));
        }
        // Valid on the result is true only when no rule produced an error.
        return new(year.Value, applied, errors);
    }

    /// <summary>An empty source, or an http or https address of at most 500 characters.</summary>
    public static bool ValidSource(string source) =>
        string.IsNullOrEmpty(source) || (source.Length <= 500 && Uri.TryCreate(source, UriKind.Absolute, out var u)
            && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp));

    /// <summary>
    /// Returns null both for a missing node and for one that holds a number, boolean, object or
    /// array, so callers cannot tell these cases apart.
    /// </summary>
    private static string? Str(JsonNode? n)
    {
        try { return n?.GetValue<string>(); }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>
    /// Returns null for a missing node and for any value that is not a whole number that fits in an
    /// int.
    /// </summary>
    private static int? Int(JsonNode? n)
    {
        try { return n?.GetValue<int>(); }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>
    /// Each line is trimmed, which also removes '\r' from CRLF text, and blank lines are dropped. A
    /// null input reads as no lines.
    /// </summary>
    private static string[] Lines(string s) =>
        (s ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Empty fields are kept, so "; 49,5%" gives two fields, the first one empty.
    /// </summary>
    private static string[] Fields(string line) => line.Split(';', StringSplitOptions.TrimEntries);

    /// <summary>
    /// nl-NL uses '.' for thousands and ',' for decimals: 1234567.5 is written "1.234.567,5", with
    /// at most two decimals shown.
    /// </summary>
    private static string AmountText(decimal v) => TaxRule.Normalize(v).ToString("#,##0.##", CultureInfo.GetCultureInfo("nl-NL"));
    /// <summary>
    /// Removes a euro sign, then reads Dutch notation with thousands separators, so "€ 1.234,50"
    /// gives 1234.50.
    /// </summary>
    private static bool ReadAmount(string s, out decimal v) =>
        decimal.TryParse((s ?? "").Replace("€", "").Trim(), NumberStyles.Number, CultureInfo.GetCultureInfo("nl-NL"), out v);

    /// <summary>
    /// Up to five decimals of the percentage are shown, so 0.123456 is written "12,3456".
    /// </summary>
    private static string PercentText(decimal v) => TaxRule.Normalize(v * 100).ToString("0.#####", CultureInfo.GetCultureInfo("nl-NL"));
    /// <summary>
    /// Accepts ',' or '.' as the decimal mark and a leading sign, but no thousands separator: "-5%"
    /// gives -0.05 and "12,5" gives 0.125. On failure the fraction is 0.
    /// </summary>
    private static bool ReadPercent(string s, out decimal fraction)
    {
        var ok = decimal.TryParse((s ?? "").Replace("%", "").Replace(',', '.').Trim(),
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
            out var v);
        fraction = ok ? v / 100 : 0;
        return ok;
    }
}
