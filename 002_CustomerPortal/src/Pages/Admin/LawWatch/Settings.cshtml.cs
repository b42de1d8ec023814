/*
 * Owner-only administration page for the law-watch feature: it shows the stored settings, a status
 * per source, the item count and the next scheduled fetch and digest, and it saves edited
 * settings. GET fills the form from the store through LoadAsync. POST checks the rule text, feed
 * addresses and BWB ids and looks up missing law titles, then saves, retags existing items if the
 * topic or law rules changed, audits the change and redirects. Another POST fills the rule boxes
 * with built-in defaults without saving. The fetch POST asks the job runner to start a run, which
 * the page then polls through the status handler.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.LawWatch;

namespace CustomerPortal.Pages.Admin.LawWatch;

/// <summary>
/// The policy covers every handler here, including the JSON status poll.
/// </summary>
[Authorize(Policy = "Owner")]
public class SettingsModel(
    AppDbContext db,
    LawWatchSettingsStore store,
    LawWatchTracker tracker,
    LawWatchJobs jobs,
    AuditLog audit,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>
    /// Bound on POST; on GET it is filled from Current, with times as HH:mm text and lists one
    /// entry per line.
    /// </summary>
    [BindProperty] public LawWatchSettingsInput Input { get; set; } = new();

    /// <summary>
    /// Set by LoadAsync; until then it is a fresh default instance.
    /// </summary>
    public LawWatchSettings Current { get; private set; } = new();

    /// What the last fetch of each source did.
    public List<LawWatchSourceStatus> Statuses { get; } = [];

    /// <summary>
    /// A snapshot of the job runner's state, taken when the page loads.
    /// </summary>
    public LawWatchJobState Job { get; private set; }

    /// <summary>
    /// Stays null while fetching is disabled; NextDigest likewise stays null while the digest is
    /// off.
    /// </summary>
    public DateTimeOffset? NextFetch { get; private set; }

    public DateTimeOffset? NextDigest { get; private set; }

    public int ItemCount { get; private set; }

    /// <summary>
    /// Guid.Parse throws if the name identifier claim is missing or is not a GUID.
    /// </summary>
    private Guid UserId => Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);

    public async Task OnGetAsync(CancellationToken ct)
    {
        await LoadAsync(ct);
        // Times use invariant HH:mm, the exact format OnPostAsync parses back. Laws show only
        // their ids, since titles are resolved again on save.
        Input = new LawWatchSettingsInput
        {
            Enabled = Current.Enabled,
            FetchAt = Current.FetchAt.ToString("HH:mm", CultureInfo.InvariantCulture),
            DigestEnabled = Current.DigestEnabled,
            DigestDay = Current.DigestDay,
            DigestAt = Current.DigestAt.ToString("HH:mm", CultureInfo.InvariantCulture),
            SendWhenEmpty = Current.SendWhenEmpty,
            WettenEnabled = Current.WettenEnabled,
            BelastingdienstEnabled = Current.BelastingdienstEnabled,
            Laws = string.Join("\n", Current.Laws.Select(l => l.Id)),
            Feeds = string.Join("\n", Current.Feeds),
            KeywordRules = Current.KeywordRules,
            LawRules = Current.LawRules,
            ClientRules = Current.ClientRules
        };
    }

    /// <summary>
    /// Appends to Statuses rather than replacing it, so it runs at most once per request on every
    /// handler path.
    /// </summary>
    private async Task LoadAsync(CancellationToken ct)
    {
        Current = await store.GetAsync(ct);
        // The wetten source is listed only once a status has been stored, but each feed gets a
        // placeholder status so it shows up even before its first fetch.
        if (Current.WettenEnabled && await store.GetStatusAsync("wetten", ct) is { } wetten)
        {
            Statuses.Add(wetten);
        }
        if (Current.BelastingdienstEnabled)
        {
            foreach (var feed in Current.Feeds)
            {
                Statuses.Add(await store.GetStatusAsync(feed, ct) ?? new LawWatchSourceStatus(feed, null, null, true, 0, null));
            }
        }

        Job = jobs.State;
        ItemCount = db.LawWatchItems.Count();
        var now = clock.GetLocalNow();
        if (Current.Enabled)
        {
            // Both next times start from local time from the injected TimeProvider, combined with
            // the last recorded fetch day or digest run read from the store.
            NextFetch = LawWatchSchedule.NextFetch(now, Current.FetchAt,
                LawWatchSchedule.ParseDay(await store.GetValueAsync("LawWatch:LastFetchDay", ct)));
        }
        if (Current.DigestEnabled)
        {
            NextDigest = LawWatchSchedule.NextDigest(now, Current.DigestDay, Current.DigestAt,
                await store.GetTimeAsync("LawWatch:LastDigestRun", ct));
        }
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        // A fresh copy from the store, not Current, is edited and saved, so the display properties
        // stay untouched unless the page is re-rendered.
        var settings = await store.GetAsync(ct);
        var problems = new List<string>();
        // Rules are normalized before parsing and comparison, so a change to spacing or blank
        // lines alone does not count as a rule change.
        var keywordRules = Normalize(Input.KeywordRules);
        var lawRules = Normalize(Input.LawRules);
        var clientRules = Normalize(Input.ClientRules);
        // Only the problems list is used here; the parsed results are discarded. Distinct makes a
        // message that comes up twice appear once.
        LawTopics.ParseKeywordRules(keywordRules, problems);
        LawTopics.ParseLawRules(lawRules, problems);
        ClientRules.Parse(clientRules, problems);
        foreach (var problem in problems.Distinct())
        {
            ModelState.AddModelError(string.Empty, L["This rule is not understood: {0}", problem]);
        }

        // Duplicates differing only in case collapse to the first spelling. Any address that is
        // not absolute https, http included, is rejected.
        var feeds = Lines(Input.Feeds).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var feed in feeds.Where(f => !Uri.TryCreate(f, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps))
        {
            ModelState.AddModelError("Input.Feeds", L["A feed must be an https address: {0}", feed]);
        }

        // Keep the title we already know; ask wetten.overheid.nl only about the numbers we don't.
        var laws = new List<TrackedLaw>();
        var unverified = new List<string>();
        foreach (var line in Lines(Input.Laws))
        {
            // Only the first token before a space, tab, semicolon or comma is read, so
            // "BWBR0011353 Wet IB 2001" yields BWBR0011353.
            var id = BwbIds.Normalize(line.Split(' ', '\t', ';', ',')[0]);
            if (id is null)
            {
                ModelState.AddModelError("Input.Laws", L["Not a BWB id (like BWBR0011353): {0}", line]);
                continue;
            }
            // Checked after normalization, so two spellings of one id keep only the first.
            if (laws.Any(l => l.Id == id))
            {
                continue;
            }
            // A stored entry without a title, left over from a failed lookup, does not match here
            // and is looked up again.
            var known = settings.Laws.FirstOrDefault(l => l.Id == id && l.Title is not null)
                ?? LawWatchSettings.DefaultLaws.FirstOrDefault(l => l.Id == id);
            if (known is not null)
            {
                laws.Add(known);
                continue;
            }
            // A null title means the lookup answered but does not know the id, which is an error.
            // A fetch failure keeps the law untitled and only warns after the save.
            try
            {
                var title = await tracker.LookupTitleAsync(id, ct);
                if (title is null)
                {
                    ModelState.AddModelError("Input.Laws", L["wetten.overheid.nl does not know {0}.", id]);
                    continue;
                }
                laws.Add(new TrackedLaw(id, title));
            }
            catch (LawWatchFetchException ex)
            {
                laws.Add(new TrackedLaw(id, null));
                unverified.Add($"{id} ({ex.Message})");
            }
        }

        // Nothing is stored when any check failed. The page re-renders with the posted input and
        // freshly loaded display data.
        if (!ModelState.IsValid)
        {
            await LoadAsync(ct);
            return Page();
        }

        // Taken before the fields are overwritten. Client rules are left out, so editing only them
        // triggers no retag.
        var rulesChanged = keywordRules != settings.KeywordRules || lawRules != settings.LawRules;
        settings.Enabled = Input.Enabled;
        // Same format that OnGetAsync writes.
        settings.FetchAt = TimeOnly.ParseExact(Input.FetchAt, "HH:mm", CultureInfo.InvariantCulture);
        settings.DigestEnabled = Input.DigestEnabled;
        // A day number outside the enum falls back to Monday.
        settings.DigestDay = Enum.IsDefined(Input.DigestDay) ? Input.DigestDay : DayOfWeek.Monday;
        settings.DigestAt = TimeOnly.ParseExact(Input.DigestAt, "HH:mm", CultureInfo.InvariantCulture);
        settings.SendWhenEmpty = Input.SendWhenEmpty;
        settings.WettenEnabled = Input.WettenEnabled;
        settings.BelastingdienstEnabled = Input.BelastingdienstEnabled;
        settings.Laws = laws;
        settings.Feeds = feeds;
        settings.KeywordRules = keywordRules;
        settings.LawRules = lawRules;
        settings.ClientRules = clientRules;
        // The base address comes from the current request's scheme, host and path base.
        settings.BaseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";

        // SaveAsync returns what changed; an unchanged form produces no audit entry.
        var changed = await store.SaveAsync(settings, UserId, ct);
        if (rulesChanged)
        {
            // A new rule should already be on the items that are there.
            await tracker.RetagAllAsync(settings, ct);
        }
        if (changed.Count > 0)
        {
            audit.Add("lawwatch.settings_changed", entityType: "LawWatch", details: new { changed, laws = laws.Select(l => l.Id) });
        }
        // Runs last, after the retag and the audit entry.
        await db.SaveChangesAsync(ct);
        TempData["Message"] = L["Saved."].Value;
        if (unverified.Count > 0)
        {
            // Message and Error can both be set; TempData carries them across the redirect.
            TempData["Error"] = L["These laws could not be checked on wetten.overheid.nl now; they are kept and checked again on the next save: {0}",
                string.Join(", ", unverified)].Value;
        }
        // Redirecting after the post keeps a browser refresh from posting again.
        return RedirectToPage();
    }

    /// Writes the built-in topics, law groups, and client rules into the three rule boxes.
    public async Task<IActionResult> OnPostDefaultsAsync(CancellationToken ct)
    {
        // The form shows what ModelState recorded; clearing it makes the page show the defaults
        // instead of what the person typed before.
        ModelState.Clear();
        // Topic names on the left of the keyword rules are what the law rules and client rules
        // refer to; box3, for example, appears in all three.
        Input.KeywordRules = LawWatchSettings.Dedent("""
            box1-wage: loon, salaris, arbeidskorting, heffingskorting, algemene heffingskorting, tarief box 1, schijf, pensioen, aow, jaaropgaaf, inkomstenbelasting
            own-home: eigen woning, hypotheek*, hypotheekrente, eigenwoningforfait, eigenwoningschuld, wet hillen, aflossingsachterstand
            box3: box 3, sparen en beleggen, vermogensrendementsheffing, heffingsvrij vermogen, werkelijk rendement, forfaitair rendement, spaargeld, beleggingen
            entrepreneur: ondernemer*, zelfstandigenaftrek, mkb-winstvrijstelling, winst uit onderneming, startersaftrek, fiscale oudedagsreserve, kleinschaligheidsinvesteringsaftrek, kia, zzp, eenmanszaak, urencriterium
            vat: btw, omzetbelasting, kleineondernemersregeling, kor, btw-aangifte, btw-tarief, intracommunautair*
            payroll: loonheffing*, loonaangifte, werkgever*, werkkostenregeling, wkr, premies werknemersverzekeringen, gebruikelijk loon, fiets van de zaak, auto van de zaak, bijtelling
            corporate-tax: vennootschapsbelasting, vpb, fiscale eenheid, deelnemingsvrijstelling, earningsstripping, dividendbelasting, bv
            rental: verhuur*, huurinkomsten, verhuurderheffing, tweede woning, vakantiewoning, huurwoning
            gift-inheritance: schenk*, erfbelasting, erven, nalatenschap, successiewet, schenkbelasting, bedrijfsopvolgingsregeling, bor
            woz: woz, woz-waarde, waardering onroerende zaken, woz-beschikking
            wwft: wwft, witwassen, cliëntenonderzoek, ubo, ongebruikelijke transactie
            allowances: toeslag*, zorgtoeslag*, huurtoeslag*, kinderopvangtoeslag*, kindgebonden budget, dienst toeslagen
            healthcare-costs: zorgkosten, specifieke zorgkosten, ziektekosten, giften, persoonsgebonden aftrek
            procedure: bezwaar, beroep, aanslag, navorderingsaanslag, uitstel, belastingrente, invorderingsrente, boete, algemene wet inzake rijksbelastingen, awr, aangiftetermijn
            """);
        Input.LawRules = LawWatchSettings.Dedent("""
            BWBR0011353: box1-wage, own-home, box3, entrepreneur, rental, healthcare-costs
            BWBR0002471: payroll
            BWBR0002672: corporate-tax
            BWBR0002629: vat
            BWBR0002320: procedure
            BWBR0007119: woz, own-home
            BWBR0002226: gift-inheritance
            BWBR0024282: wwft
            """);
        Input.ClientRules = LawWatchSettings.Dedent("""
            box1-wage: private, wage
            own-home: home
            box3: box3>50000
            entrepreneur: entrepreneur
            vat: vat
            payroll: employer
            corporate-tax: company
            rental: landlord
            gift-inheritance: private + box3>100000
            woz: home, landlord
            allowances: private
            healthcare-costs: private
            """);
        // The page is rendered directly instead of redirecting, because a redirect would lose
        // these unsaved form values, so the display data must be loaded here.
        await LoadAsync(ct);
        TempData["Message"] = L["The default rules are in the form. Select Save to use them."].Value;
        return Page();
    }

    public IActionResult OnPostFetch()
    {
        // TryStart returns false when a run is already going; either way the redirect lands on the
        // status fragment of this page.
        var started = jobs.TryStart("manual", UserId, User.Identity?.Name);
        TempData[started ? "Message" : "Error"] = started
            ? L["Fetching has started. This page shows when it is done."].Value
            : L["A fetch is already running."].Value;
        return RedirectToPage(null, null, "status");
    }

    /// For the page itself, which checks on whether the fetch has finished.
    public IActionResult OnGetStatus()
    {
        var state = jobs.State;
        // Lower-case field names read by the page's polling script.
        return new JsonResult(new { running = state.Running, ok = state.LastOk, count = state.LastNewItems, message = state.LastMessage });
    }

    /// <summary>
    /// Drops blank lines and lines starting with #; Normalize drops only blank lines, so comment
    /// lines stay in the saved rule text.
    /// </summary>
    private static IEnumerable<string> Lines(string? text) =>
        (text ?? "").Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#'));

    /// <summary>The lines as saved; saving the unchanged page leaves the stored text, and everything built on it, alone.</summary>
    private static string Normalize(string? text) =>
        string.Join("\n", (text ?? "").Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
}
