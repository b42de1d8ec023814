/*
 * Serves the staff page for the yearly tax rules: a GET loads one year with its resolved values,
 * audit history, missing years, law-tracker settings and source references, and the post handlers
 * change that data through TaxRulesService. A successful post stores a message in TempData and
 * redirects back to a year, while a failed value edit or import reloads the data and redraws the
 * page with the attempt and its errors. An import takes two requests: the preview parses the
 * uploaded text and compares it with the stored year, then keeps the raw text on the page so that
 * a later import post can send it back. The helpers at the end turn rule keys, check levels and
 * errors into localized text for the view.
 */
using System.Text;
using CustomerPortal.Data;
using CustomerPortal.Services.LawWatch;
using CustomerPortal.Services.Tax;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.TaxRules;

/// <summary>
/// The yearly tax and contribution rules.
///
/// Staff can read the values of a year and where each value comes from. Only
/// an Owner changes a value, imports a year of rules or brings a new year into
/// being.
/// </summary>
[Authorize(Policy = "Staff")]
public class IndexModel(
    TaxRulesService service,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L,
    AppDbContext db,
    TaxYearReferences references,
    LawWatchSettingsStore lawSettings,
    LawWatchJobs lawJobs) : PageModel
{
    /// <summary>
    /// Bound from the query string on GET as well, so a link can open a given year; when it is
    /// null, LoadAsync chooses one.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int? Year { get; set; }

    public IReadOnlyList<int> Years { get; private set; } = [];
    public ResolvedTaxRules? Rules { get; private set; }
    public List<AuditEvent> History { get; private set; } = [];
    /// <summary>
    /// The class-level policy lets every staff member in, so each post handler and the export check
    /// this first and return Forbid for anyone without the Owner role.
    /// </summary>
    public bool CanEdit => User.IsInRole("Owner");

    /// <summary>The value that could not be saved: kept visible with the reason.</summary>
    public string? EditKey { get; private set; }
    /// <summary>
    /// Holds the raw text that was posted, so the form shows what was typed and not the stored
    /// value.
    /// </summary>
    public string? EditText { get; private set; }
    public TaxRuleError? EditError { get; private set; }

    // --- Imports --------------------------------------------------------

    public Services.Tax.TaxRules.ImportFile? Import { get; private set; }
    /// <summary>
    /// Stays empty unless a preview found a year in the import.
    /// </summary>
    public IReadOnlyList<TaxRulesService.DiffLine> Diff { get; private set; } = [];
    public IReadOnlyList<TaxRuleError> ImportErrors { get; private set; } = [];
    /// <summary>
    /// The whole uploaded text is kept so that the preview page can post it to OnPostImportAsync
    /// without a second upload.
    /// </summary>
    public string? ImportJson { get; private set; }
    public string? ImportFileName { get; private set; }

    /// <summary>The years whose rules are missing.</summary>
    public IReadOnlyList<MissingTaxYear> Missing { get; private set; } = [];

    /// <summary>The rules in force in the year being shown, to put against an import.</summary>
    public ResolvedTaxRules? ImportCurrent { get; private set; }

    /// <summary>Where each value of the year comes from.</summary>
    public TaxYearReferenceSet? References { get; private set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        await LoadAsync(ct);
    }

    /// <summary>
    /// The order matters: Years must be known before a default Year is chosen, and Year must be set
    /// before the rules, history and references are fetched for it.
    /// </summary>
    private async Task LoadAsync(CancellationToken ct)
    {
        Years = await service.YearsAsync(ct);
        var thisYear = clock.GetUtcNow().Year;
        // The current year is preferred if it has rules, otherwise the last entry of Years,
        // otherwise the current year anyway; for example, with Years [2023, 2024] in 2025 the page
        // opens at 2024.
        Year ??= Years.Contains(thisYear) ? thisYear : Years.Count > 0 ? Years[^1] : thisYear;

        Rules = await service.ResolveAsync(Year.Value, ct);
        History = await service.HistoryAsync(Year.Value, ct);
        // The years whose rules are missing are listed.
        Missing = await TaxYearCoverage.MissingYearsAsync(db, thisYear, ct);

        var law = await lawSettings.GetAsync(ct);
        // Both the general switch and the WettenEnabled switch must be on for the tracker to show
        // as on.
        TrackerOn = law.Enabled && law.WettenEnabled;
        Laws = law.Laws;
        References = await references.GetAsync(Year.Value, ct);
    }

    /// <summary>Part of the tracker: starts fetching the law texts.</summary>
    public async Task<IActionResult> OnPostFetchLawsAsync(
        int year, CancellationToken ct)
    {
        if (!CanEdit) return Forbid();

        var law = await lawSettings.GetAsync(ct);
        // The settings are read again here rather than taken from TrackerOn, because this handler
        // does not call LoadAsync.
        if (!law.Enabled || !law.WettenEnabled)
            return Back(year, L["The law-change tracker is off, so nothing is fetched."]);

        // A false result is reported as a fetch that is already running, and no second fetch is
        // started.
        var scan = lawJobs.TryStart("tax-rules", null, Actor);

        return Back(year, scan
            ? L["Fetching has started. Reload this page in a minute to see the law texts."]
            : L["A fetch is already running."]);
    }

    public IReadOnlyList<TrackedLaw> Laws { get; private set; } = [];

    /// <summary>Whether the tracker for the change to the law is switched on.</summary>
    public bool TrackerOn { get; private set; }
    /// <summary>
    /// The signed-in user's name is passed to the service with each change; it is null when the
    /// identity has no name.
    /// </summary>
    private string? Actor => User.Identity?.Name;

    /// <summary>
    /// TempData carries the message across the redirect, and the route value reopens the page at
    /// the given year (redirect after post).
    /// </summary>
    private IActionResult Back(int year, string message)
    {
        TempData["Message"] = message;
        return RedirectToPage(new { year });
    }

    // --- Values ---------------------------------------------------------

    public async Task<IActionResult> OnPostSetAsync(
        int year, string key, string? value, RateCheck? check,
        string? source, bool provisional, string reason, CancellationToken ct)
    {
        if (!CanEdit) return Forbid();

        // A check level that was not posted is saved as Unverified.
        var error = await service.SetAsync(
            year, key, value, check ?? RateCheck.Unverified, source, provisional, reason, Actor, ct);
        if (error is not null)
        {
            // The page is redrawn with the attempt in the form, so the error
            // is shown in place.
            Year = year;
            // Year is set beforehand so that the reload shows the year that was edited and not the
            // default year; the edit fields are filled afterwards for the form to show.
            await LoadAsync(ct);
            EditKey = key;
            EditText = value;
            EditError = error;
            return Page();
        }

        return Back(year, L["Saved. The fiscal overview of {0} uses the new value.", year]);
    }

    public async Task<IActionResult> OnPostResetAsync(
        int year, string key, CancellationToken ct)
    {
        if (!CanEdit) return Forbid();

        await service.ResetAsync(year, key, Actor, ct);
        return Back(year, L["The built-in value is used again."]);
    }

    public async Task<IActionResult> OnPostConfirmAsync(
        int year, string key, CancellationToken ct)
    {
        if (!CanEdit) return Forbid();

        // An empty or missing key is passed as null rather than as an empty string, and the count
        // that the service returns is reported to the user.
        var n = await service.ConfirmAsync(year, string.IsNullOrEmpty(key) ? null : key, Actor, ct);
        return Back(year, L["{0} value(s) confirmed.", n]);
    }

    // --- Years ----------------------------------------------------------

    public async Task<IActionResult> OnPostAddYearAsync(
        int newYear, int from, CancellationToken ct)
    {
        if (!CanEdit) return Forbid();

        var error = await service.AddYearAsync(newYear, from, Actor, ct);
        if (error is not null)
        {
            // The error is localized with its own arguments, and the page goes back to the year
            // that was to be copied instead of to the new year.
            TempData["Message"] = L[error.Message, error.Args].Value;
            return RedirectToPage(new { year = from });
        }

        return Back(newYear, L["{0} added as a copy of {1}. Check each value and confirm it.", newYear, from]);
    }

    public async Task<IActionResult> OnPostDeleteYearAsync(int year, CancellationToken ct)
    {
        if (!CanEdit) return Forbid();

        await service.DeleteYearAsync(year, ct);
        TempData["Message"] = L["The tax rules for {0} were removed.", year].Value;
        // A null year makes LoadAsync choose a year again, because the removed year can no longer
        // be shown.
        return RedirectToPage(new { year = (int?)null });
    }

    // --- Export and import ----------------------------------------------

    public async Task<IActionResult> OnGetExportAsync(int year, CancellationToken ct)
    {
        if (!CanEdit) return Forbid();

        var json = await service.ExportAsync(year, ct);
        // A null export means there is nothing to give for that year, so the answer is 404.
        return json is not null
            ? File(Encoding.UTF8.GetBytes(json), "application/json", $"belastingregels-{year}.json")
            : NotFound();
    }

    public async Task<IActionResult> OnPostPreviewAsync(IFormFile? file, CancellationToken ct)
    {
        if (!CanEdit) return Forbid();

        var text = "";
        // Only files from 1 to 262144 bytes are read; a missing, empty or larger file is passed on
        // as an empty string and goes through the same parse and preview as any other text.
        if (file is not null && file.Length is > 0 and <= 262144)
        {
            using var reader = new StreamReader(file.OpenReadStream(), Encoding.UTF8);
            text = await reader.ReadToEndAsync(ct);
        }

        await PreviewAsync(text, file?.FileName, ct);
        return Page();
    }

    private async Task PreviewAsync(string text, string? fileName, CancellationToken ct)
    {
        // A Year of 0 means that the parse found no year, so the page keeps the year it already
        // has or the default year.
        Import = Services.Tax.TaxRules.ParseImport(text);
        if (Import.Year != 0) Year = Import.Year;
        await LoadAsync(ct);

        // The parse errors are shown when no year was found; once a year is known, the errors
        // returned by DiffAsync replace them.
        ImportErrors = Import.Errors;
        if (Import.Year != 0)
        {
            (Diff, ImportErrors) = await service.DiffAsync(Import, ct);
            // Rules was loaded for the import's year by the LoadAsync call above, so it gives the
            // current values to set against the incoming ones.
            ImportCurrent = Rules;
        }

        ImportJson = text;
        // Only the name part of the client's file name is kept, so any directory part that was
        // sent is dropped.
        ImportFileName = fileName is null ? null : Path.GetFileName(fileName);
    }

    // --- Texts of the view ----------------------------------------------

    /// <summary>The value as the office types it, one line per bracket or band.</summary>
    public IEnumerable<string> ValueText(TaxRule rule, string json) => rule.EditText(json).Split('\n');

    /// <summary>
    /// Any check level other than Official and Secondary is shown as not verified.
    /// </summary>
    public string CheckName(RateCheck check) => check switch
    {
        RateCheck.Official => L["verified at the source"],
        RateCheck.Secondary => L["verified in a secondary source"],
        _ => L["not verified"],
    };

    /// <summary>An import or value error, with the rule it is about.</summary>
    public string Reason(TaxRuleError error) =>
        (error.Rule is not null ? RuleName(error.Rule) + ": " : "") + L[error.Message, error.Args];

    /// <summary>How a value of the rule is typed.</summary>
    public string ValueKindText(string key) => Services.Tax.TaxRules.Find(key)?.Kind switch
    {
        TaxRuleKind.Amount => L["An amount in euros, e.g. 57.684."],
        TaxRuleKind.Percentage => L["A percentage, e.g. 35,82."],
        TaxRuleKind.Brackets => L["One bracket per line: upper limit; percentage. The last line has no limit, e.g. \"; 49,50\"."],
        TaxRuleKind.LabourCreditTable => L["One band per line: from income; percentage (negative for the phase-out); credit at that income. The last band is where the credit has gone, e.g. \"129.078; 0; 0\"."],
        TaxRuleKind.ForfaitTable => L["One band per line: from; to; percentage; fixed amount (top band only). The last band has no upper limit."],
        TaxRuleKind.Box3BracketTable => L["One bracket per line: upper limit of the base; share at the savings return (%). The last line has no limit, e.g. \"; 0\". Empty from 2023 (actual categories)."],
        _ => L["Six numbers: fixed up to; fixed amount; percentage up to; percentage; amount at that limit; percentage above it."],
    };

    /// <summary>
    /// A key that is not listed here is shown as it stands, so a new rule still appears in the
    /// view, but without a translated name.
    /// </summary>
    public string RuleName(string key) => key switch
    {
        "box1-brackets" => L["Box 1 brackets (below the AOW age)"],
        "home-forfait" => L["Eigenwoningforfait table"],
        "home-hillen" => L["Hillen percentage"],
        "home-max-deduction-rate" => L["Maximum deduction rate"],
        "box3-tax-free" => L["Tax-free allowance (per person)"],
        "box3-debt-threshold" => L["Debt threshold (per person)"],
        "box3-rate" => L["Box 3 rate"],
        "box3-return-bank" => L["Deemed return on bank balances"],
        "box3-return-other" => L["Deemed return on other assets"],
        "box3-return-debts" => L["Deemed return on debts"],
        "box3-brackets" => L["Box 3 brackets of the base (up to 2022)"],
        "box3-mix-return-savings" => L["Brackets: return on the savings part"],
        "box3-mix-return-investments" => L["Brackets: return on the investment part"],
        "credits-general-min" => L["General tax credit: minimum after phase-out"],
        "care-single" => L["Threshold for healthcare costs (single)"],
        "care-partner" => L["Threshold for healthcare costs (with fiscal partner)"],
        "gifts-percentage" => L["Gifts threshold: percentage of the threshold income"],
        "gifts-minimum" => L["Gifts threshold: minimum"],
        "credits-general-max" => L["General tax credit: maximum (below the AOW age)"],
        "credits-general-phaseout-from" => L["General tax credit: phase-out from income"],
        "credits-general-phaseout-rate" => L["General tax credit: phase-out percentage"],
        "credits-labour" => L["Labour tax credit table (below the AOW age)"],
        "zvw-rate-employer" => L["Zvw: employer's levy percentage"],
        "zvw-rate-own" => L["Zvw: percentage on income without employer levy"],
        "zvw-max-income" => L["Zvw: maximum contribution income"],
        "entrepreneur-self-employed" => L["Self-employed deduction (zelfstandigenaftrek)"],
        "entrepreneur-starter" => L["Starter's deduction (startersaftrek)"],
        "entrepreneur-mkb" => L["MKB profit exemption percentage"],
        "vpb-low-rate" => L["Corporate income tax: lower rate"],
        "vpb-bracket" => L["Corporate income tax: first bracket up to"],
        "vpb-high-rate" => L["Corporate income tax: rate above the first bracket"],
        "credits-iack-min-income" => L["IACK: income from work above which it starts"],
        "credits-iack-rate" => L["IACK: percentage of the income above that"],
        "credits-iack-max" => L["IACK: maximum"],
        "credits-iack-rate-aow" => L["IACK: percentage from the AOW age"],
        "credits-iack-max-aow" => L["IACK: maximum from the AOW age"],
        "allowance-threshold-income" => L["Allowances: threshold income (drempelinkomen)"],
        "allowance-assets-single" => L["Allowances: asset limit (single)"],
        "allowance-assets-partner" => L["Allowances: asset limit (with partner)"],
        "allowance-minimum" => L["Allowances: minimum amount per year"],
        "allowance-health-premium" => L["Healthcare allowance: standard premium"],
        "allowance-health-norm-single" => L["Healthcare allowance: norm premium on the threshold income (single)"],
        "allowance-health-norm-partner" => L["Healthcare allowance: norm premium on the threshold income (with partner)"],
        "allowance-health-norm-rate" => L["Healthcare allowance: percentage of the income above the threshold income"],
        "allowance-child-per-child" => L["Child budget: amount per child"],
        "allowance-child-12" => L["Child budget: extra for a child of 12 to 15"],
        "allowance-child-16" => L["Child budget: extra for a child of 16 or 17"],
        "allowance-child-single-parent" => L["Child budget: extra for a single parent"],
        "allowance-child-partner-extra" => L["Child budget: extra income threshold with a partner"],
        "allowance-child-rate" => L["Child budget: phase-out percentage"],
        _ => key,
    };

    /// <summary>
    /// The posted text is parsed again because the preview's parsed result is not kept between
    /// requests.
    /// </summary>
    public async Task<IActionResult> OnPostImportAsync(
        string? json, string? fileName, string? reason, CancellationToken ct)
    {
        if (!CanEdit) return Forbid();

        var file = Services.Tax.TaxRules.ParseImport(json);
        // ApplyImportAsync runs only for a valid parse, and a non-null result from it counts as a
        // failure just as an invalid file does.
        var failed = !file.Valid || await service.ApplyImportAsync(file, reason, Actor, fileName, ct)
            is not null;

        if (failed)
        {
            // On failure the preview is built again from the same text, so the user sees the diff
            // and the errors instead of losing the import.
            await PreviewAsync(json ?? "", fileName, ct);
            return Page();
        }

        // The success message and the redirect use the year that was read from the imported file.
        return Back(file.Year, L["The tax rules for {0} were imported.", file.Year]);
    }
}
