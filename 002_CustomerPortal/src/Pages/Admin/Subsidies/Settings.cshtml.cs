/*
 * Lets owners view and edit the settings for the nightly RVO subsidy fetch and for how fetched
 * schemes are matched to companies. On GET the stored settings are copied into the form, alongside
 * figures taken from the database and the job runner: scheme and active-match counts, the sectors
 * and target groups seen in fetched schemes, sample fields and the next scheduled fetch. On POST
 * the rule text is normalized and parsed, and rule lines that cannot be parsed become form errors.
 * Otherwise the settings are saved, the names of changed settings are audited, and a rematch runs
 * when a matching setting changed and schemes exist. Further handlers put default rules into the
 * form, start a manual fetch, and return the job state as JSON for polling.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.LawWatch;
using CustomerPortal.Services.Rvo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Subsidies;

/// <summary>
/// Form model bound on POST; its attributes are checked through ModelState before any value reaches
/// the stored settings.
/// </summary>
public sealed class RvoSettingsInput
{
    [Display(Name = "Fetch RVO subsidies every night")]
    public bool Enabled { get; set; }

    /// <summary>
    /// The pattern accepts only two-digit 24-hour times from 00:00 to 23:59, so "4:00" or "24:00"
    /// is rejected.
    /// </summary>
    [Display(Name = "Daily fetch at")]
    [RegularExpression("^([01]\\d|2[0-3]):[0-5]\\d$", ErrorMessage = "Use a time like 03:30.")]
    public string FetchAt { get; set; } = "04:00";

    [Display(Name = "Add new subsidy opportunities to the weekly advisor email")]
    public bool MailEnabled { get; set; } = true;

    [Display(Name = "Also match schemes that look closed")]
    public bool IncludeClosed { get; set; }

    [Display(Name = "Match schemes for every sector on their target group")]
    public bool IncludeGeneric { get; set; } = true;

    [Display(Name = "RVO sectors per SBI code")]
    [StringLength(20000)]
    public string? SectorRules { get; set; }

    [Display(Name = "Which companies per RVO target group")]
    [StringLength(8000)]
    public string? TargetRules { get; set; }

    [Display(Name = "Exclude schemes with these words")]
    [StringLength(4000)]
    public string? ExcludeKeywords { get; set; }

    [Display(Name = "Minimum score (0-100)")]
    [Range(0, 100)]
    public int MinScore { get; set; } = 40;

    [Display(Name = "At most this many schemes per company (0 = all)")]
    [Range(0, 50)]
    public int MaxPerCompany { get; set; } = 5;

    [Display(Name = "Hide schemes RVO has not changed for this many months (0 = never)")]
    [Range(0, 240)]
    public int MaxAgeMonths { get; set; } = 24;
}

[Authorize(Policy = "Owner")]
public class SettingsModel(
    AppDbContext db,
    RvoSettingsStore store,
    RvoTracker tracker,
    RvoJobs jobs,
    AuditLog audit,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty]
    public RvoSettingsInput Input { get; set; } = new();

    public RvoSettings Current { get; private set; } = new();
    public LawWatchSourceStatus Status { get; private set; } = null!;
    public LawWatchJobState Job { get; private set; } = null!;
    public DateTimeOffset? NextFetch { get; private set; }

    public int SchemeCount { get; private set; }
    public int MatchCount { get; private set; }
    public List<string> KnownSectors { get; private set; } = [];
    public List<string> KnownTargets { get; private set; } = [];
    public List<(string Name, string Example)> SampleFields { get; private set; } = [];

    /// <summary>
    /// Throws when the name identifier claim is missing or is not a GUID.
    /// </summary>
    private Guid UserId => Guid.Parse(User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")!);

    public async Task OnGetAsync(CancellationToken ct)
    {
        // Loads first, because the form is filled from Current.
        await LoadAsync(ct);
        Input = new RvoSettingsInput
        {
            Enabled = Current.Enabled,
            FetchAt = Current.FetchAt.ToString("HH:mm", CultureInfo.InvariantCulture),
            MailEnabled = Current.MailEnabled,
            IncludeClosed = Current.IncludeClosed,
            IncludeGeneric = Current.IncludeGeneric,
            MinScore = Current.MinScore,
            MaxPerCompany = Current.MaxPerCompany,
            MaxAgeMonths = Current.MaxAgeMonths,
            SectorRules = Current.SectorRules,
            TargetRules = Current.TargetRules,
            ExcludeKeywords = Current.ExcludeKeywords
        };
    }

    /// <summary>
    /// Page properties do not survive between requests, so this runs on GET and again whenever a
    /// POST handler renders the page instead of redirecting.
    /// </summary>
    private async Task LoadAsync(CancellationToken ct)
    {
        Current = await store.GetAsync(ct);
        Status = await store.GetStatusAsync(ct);
        Job = jobs.State;
        SchemeCount = await db.RvoSchemes.CountAsync(ct);
        MatchCount = await db.RvoMatches.CountAsync(m => m.Active, ct);
        // Fetches only the two list columns, without change tracking, because they are only read.
        var schemes = await db.RvoSchemes.AsNoTracking()
            .Select(s => new { s.Sectors, s.Targets })
            .ToListAsync(ct);
        // Duplicates are removed ignoring case, so "Chemie" and "chemie" give one entry, and the
        // result is sorted for display.
        KnownSectors = schemes.SelectMany(l => RvoMatching.Split(l.Sectors))
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase).ToList();
        KnownTargets = schemes.SelectMany(l => RvoMatching.Split(l.Targets))
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase).ToList();
        SampleFields = RvoOpenData.Fields(await store.Values.GetValueAsync("Rvo:SampleRaw", ct));
        // NextFetch stays null while the nightly fetch is disabled.
        if (Current.Enabled)
        {
            var now = clock.GetLocalNow();
            // Computed from the local time, the configured fetch time and the stored last fetch
            // day.
            NextFetch = LawWatchSchedule.NextFetch(now, Current.FetchAt,
                LawWatchSchedule.ParseDay(await store.Values.GetValueAsync("Rvo:LastFetchDay", ct)));
        }
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        var warnings = new List<string>();
        // The text is normalized before parsing, so the text that is validated is exactly the text
        // that gets saved.
        var sectorRules = Normalize(Input.SectorRules);
        var targetRules = Normalize(Input.TargetRules);
        // The parse results are not used here; these calls only collect warnings for lines they
        // cannot understand.
        RvoMatching.ParseSectorRules(sectorRules, warnings);
        RvoMatching.ParseTargetRules(targetRules, warnings);
        // Distinct stops the same warning from being shown twice when both parsers report it.
        foreach (var line in warnings.Distinct())
        {
            ModelState.AddModelError(string.Empty, L["This rule is not understood: {0}", line]);
        }
        if (!ModelState.IsValid)
        {
            await LoadAsync(ct);
            return Page();
        }
        // Every editable field is overwritten from the form, and BaseUrl is set from the current
        // request.
        var settings = await store.GetAsync(ct);
        settings.Enabled = Input.Enabled;
        // The regex on FetchAt has already enforced the HH:mm shape, so the exact parse accepts
        // it.
        settings.FetchAt = TimeOnly.ParseExact(Input.FetchAt, "HH:mm", CultureInfo.InvariantCulture);
        settings.MailEnabled = Input.MailEnabled;
        settings.IncludeClosed = Input.IncludeClosed;
        settings.IncludeGeneric = Input.IncludeGeneric;
        settings.MinScore = Input.MinScore;
        settings.MaxPerCompany = Input.MaxPerCompany;
        settings.MaxAgeMonths = Input.MaxAgeMonths;
        settings.SectorRules = sectorRules;
        settings.TargetRules = targetRules;
        settings.ExcludeKeywords = Normalize(Input.ExcludeKeywords);
        settings.BaseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
        // Returns the names of the settings that changed; these drive both the audit entry and the
        // rematch decision below.
        var changed = await store.SaveAsync(settings, UserId, ct);
        if (changed.Count > 0)
        {
            audit.Add("rvo.settings_changed", null, "Rvo", null, new { changed });
        }
        // Commits the pending changes on the context.
        await db.SaveChangesAsync(ct);
        // Changes to Enabled, FetchAt or MailEnabled do not trigger a rematch, and no rematch runs
        // while no schemes have been fetched.
        var rematch = changed.Any(c => c is "Include closed" or "Include generic" or "Minimum score" or "Per company"
            or "Maximum age" or "Sector rules" or "Target rules" or "Exclude keywords") && await db.RvoSchemes.AnyAsync(ct);
        if (rematch)
        {
            await tracker.RematchAsync(settings, ct);
        }
        TempData["Message"] = L["Saved."].Value;
        // Redirecting after the save means a browser refresh will not post the form again.
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDefaultsAsync(CancellationToken ct)
    {
        // Form fields take their values from ModelState before the model, so ModelState is cleared
        // to make the new rule text show; the other inputs keep their posted values.
        ModelState.Clear();
        Input.SectorRules = LawWatchSettings.Dedent(
            """
            A: Agrarische sector, Land- en tuinbouw, Landbouw*, Tuinbouw*, Veehouderij
            02: Bosbouw en hout(bewerkings)industrie
            03: Visserij
            B: Energiesector, Grondstoffen
            C: Industrie, Maakindustrie
            10: Agrifood, Voedingsmiddelenindustrie
            11: Agrifood, Voedingsmiddelenindustrie
            16: Bosbouw en hout(bewerkings)industrie
            20: Chemie
            21: Life sciences en gezondheid, Biotechnologie
            26: High tech systemen en materialen
            D: Energiesector
            E: Watersector, Circulaire economie
            F: Bouw en infrastructuur
            G: Handel, Detailhandel
            H: Vervoer en logistiek
            50: Maritiem, Watersector
            51: Luchtvaart
            I: Toerisme en recreatie, Horeca
            J: ICT, Creatieve industrie
            K: Financiële dienstverlening
            L: Vastgoed, Bouw en infrastructuur
            M: Zakelijke dienstverlening
            72: Onderzoek en innovatie, Biotechnologie
            N: Zakelijke dienstverlening
            O: Overheid
            P: Onderwijs
            Q: Zorg, Life sciences en gezondheid
            R: Creatieve industrie, Cultuur, Sport en recreatie
            S: Overige dienstverlening
            T: Overige dienstverlening
            U: Internationaal
            """);
        // Each line maps a target group to all companies, to an SBI section, or to legal forms.
        Input.TargetRules = LawWatchSettings.Dedent(
            """
            MKB (ook zzp): all
            Ondernemer: all
            Agrarisch ondernemer: sbi:A
            Maatschappelijke organisatie: legalform:Foundation, legalform:Association
            """);
        // Nothing is saved here; the defaults stay only in the form until the user saves.
        await LoadAsync(ct);
        TempData["Message"] = L["The default rules are in the form. Select Save to use them."].Value;
        return Page();
    }

    public IActionResult OnPostFetch()
    {
        // TryStart returns false when a fetch is already running, and then an error message is
        // shown instead.
        var ok = jobs.TryStart("manual", UserId, User.Identity?.Name);
        TempData[ok ? "Message" : "Error"] = ok
            ? L["Fetching has started. This page shows when it is done."].Value
            : L["A fetch is already running."].Value;
        // Redirects to the "status" fragment of the page, where the job progress is shown.
        return RedirectToPage(null, null, "status");
    }

    /// <summary>
    /// Polled by the page to follow a running fetch; it exposes only the running flag and the
    /// outcome of the last run.
    /// </summary>
    public IActionResult OnGetStatus()
    {
        var state = jobs.State;
        return new JsonResult(new { state.Running, state.LastOk, state.LastNewItems, state.LastMessage });
    }

    /// <summary>
    /// Strips carriage returns, trims each line and drops blank lines. For example " a \r\n\r\n b"
    /// becomes "a\nb", and null or blank input becomes an empty string, not null.
    /// </summary>
    private static string? Normalize(string? text)
        => string.Join('\n', (text ?? "").Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
}
