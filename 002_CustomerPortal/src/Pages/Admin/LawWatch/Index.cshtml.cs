using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.LawWatch;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.LawWatch;

/// <summary>
/// Changed laws meeting clients. Staff only.
/// GET lists the match per item - every changed item with its clients alongside.
/// </summary>
[Authorize(Policy = "Staff")]
public class IndexModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly LawWatchSettingsStore _store;
    private readonly ClientFactsLoader _facts;
    private readonly LawWatchDigest _digest;
    private readonly AuditLog _audit;
    private readonly IStringLocalizer<SharedResource> _L;

    public const int PageSize = 100;

    public IndexModel(AppDbContext db, LawWatchSettingsStore store,
                      ClientFactsLoader facts, LawWatchDigest digest, AuditLog audit,
                      IStringLocalizer<SharedResource> L)
    {
        _db = db; _store = store; _facts = facts; _digest = digest; _audit = audit; _L = L;
    }

    /// <summary>Source, Topic, From filter the list.</summary>
    [BindProperty(SupportsGet = true)] public LawWatchSource? Source { get; set; }
    [BindProperty(SupportsGet = true)] public string? Topic { get; set; }
    [BindProperty(SupportsGet = true)] public DateOnly? From { get; set; }

    /// <summary>Show the items no client matched too.</summary>
    [BindProperty(SupportsGet = true)] public bool All { get; set; }

    /// <summary>Preview the weekly email for this advisor.</summary>
    [BindProperty(SupportsGet = true)] public Guid? Preview { get; set; }

    /// <summary>True for an administrator, who sees every client's laws.</summary>
    public bool SeesAll { get; private set; }

    /// <summary>The advisor an account manager sees it through; null for an administrator.</summary>
    public Guid? OwnManagerId { get; private set; }

    /// <summary>That advisor has opted out of the weekly email.</summary>
    public bool OptedOut { get; private set; }

    public LawWatchSettings Settings { get; private set; } = new();
    public List<MatchedItem> Items { get; private set; } = new();

    /// <summary>The number of matched items before the page is cut out.</summary>
    public int Total { get; private set; }

    public List<(Guid Id, string DisplayName)> Advisors { get; private set; } = new();

    /// <summary>The weekly email for <see cref="Preview"/>.</summary>
    public DigestDraft? Draft { get; private set; }

    /// <summary>As an account manager you see the laws of the clients around your own name; an
    /// administrator sees everything.</summary>
    private async Task ResolveViewerAsync(CancellationToken ct)
    {
        var s = await HttpContext.RequestServices.GetRequiredService<StaffScopes>().ForAsync(User, ct);
        SeesAll = s.SeesAll;
        OwnManagerId = s.AccountManagerId;
    }

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        await ResolveViewerAsync(ct);
        Settings = await _store.GetAsync(ct);
        // Only an account manager has an opt-out to show; an administrator without a manager id
        // leaves OptedOut false.
        if (OwnManagerId is { } own) OptedOut = await _store.IsOptedOutAsync(own, ct);

        var q = _db.LawWatchItems.AsNoTracking();
        if (Source is { } source) q = q.Where(i => i.Source == source);
        if (From is { } from)
        {
            // From is read as midnight UTC of that date, so an item fetched at 23:30 the evening
            // before in a local zone east of UTC can still fall outside the filter.
            var since = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
            q = q.Where(i => i.FetchedAt >= since);
        }
        // Topics is a comma-separated list; wrapping both sides in commas matches whole entries
        // only, so "tax" does not hit "taxcredit". An unknown topic is ignored and leaves the list
        // unfiltered rather than empty.
        if (!string.IsNullOrEmpty(Topic) && LawTopics.IsKnown(Topic)) q = q.Where(i => ("," + i.Topics + ",").Contains("," + Topic + ","));

        // At most 1000 of the newest fetched items are matched; older ones drop out even with All
        // set, so Total never exceeds 1000.
        var items = await q.OrderByDescending(i => i.FetchedAt).ThenByDescending(i => i.PublishedAt).Take(1000).ToListAsync(ct);

        // Facts are the whole book for an administrator, but scoped to your own name for an
        // account manager - laws of someone else's clients are not shown to you.
        var facts = SeesAll
            ? await _facts.LoadAsync(ct: ct)
            : OwnManagerId is { } manager ? await _facts.LoadAsync(manager, ct) : new List<ClientFacts>();
        // A viewer who is neither an administrator nor an account manager gets no facts, so every
        // item matches no client and only shows with All.
        var matched = LawWatchDigest.Match(items, facts, Settings);

        // Unless All is set, only the items that reached a client are kept.
        if (!All) matched = matched.Where(x => x.Clients.Count > 0).ToList();
        Total = matched.Count;
        // Only the first PageSize (100) matched items are kept; with 250 matched, Total is 250 and
        // Items holds 100.
        Items = [.. matched.Take(PageSize)];

        if (SeesAll)
        {
            // The advisor list is loaded only for administrators, since only they may preview
            // someone else's email.
            var advisors = await _db.AccountManagers.AsNoTracking()
                .Where(a => a.IsActive).OrderBy(a => a.DisplayName)
                .Select(a => new { a.Id, a.DisplayName })
                .ToListAsync(ct);
            Advisors = [.. advisors.Select(a => (a.Id, a.DisplayName))];
        }

        if (Preview is { } p)
        {
            // An account manager may preview only their own email; an administrator may preview
            // any advisor, including inactive ones not in Advisors.
            if (!SeesAll && p != OwnManagerId) return Forbid();
            Draft = await _digest.ComposeAsync(p, ct);
            // Null from ComposeAsync means no email could be built for that id, reported as not
            // found rather than an empty preview.
            if (Draft is null) return NotFound();
        }

        return Page();
    }

    public async Task<IActionResult> OnPostOptOutAsync(bool off, CancellationToken ct)
    {
        await ResolveViewerAsync(ct);
        // Opting out needs an own advisor id; an administrator without one is refused.
        if (OwnManagerId is not { } own) return Forbid();

        await _store.SetOptOutAsync(own, off, ct);
        // The audit entry is added before SaveChangesAsync so it is written together with the
        // opt-out change in that save.
        _audit.Add("lawwatch.optout_changed", targetType: "AccountManager",
            targetId: own.ToString(), detail: new { off });
        await _db.SaveChangesAsync(ct);

        // TempData carries the message across the redirect, which keeps a refresh from posting the
        // change again.
        TempData["Message"] = off
            ? _L["You will no longer get the weekly email about law changes."].Value
            : _L["You will get the weekly email about law changes again."].Value;
        return RedirectToPage();
    }

    // ---- display ---------------------------------------------------------

    /// <summary>Why this client matched, in readable form.</summary>
    public string Reasons(ClientMatch match) => _digest.Reasons(match.Reasons);
}

public sealed class LawWatchSettingsInput
{
    [Display(Name = "Track law changes")] public bool Enabled { get; set; }
    [Display(Name = "Send the weekly email to advisors")] public bool DigestEnabled { get; set; }
    [Display(Name = "Also send when nothing matches")] public bool SendWhenEmpty { get; set; }

    [Display(Name = "Laws (BWB ids)"), StringLength(4000)] public string Laws { get; set; }
    [Display(Name = "News feeds"), StringLength(4000)] public string Feeds { get; set; }

    [Display(Name = "Keywords per topic"), StringLength(20000)] public string KeywordRules { get; set; }
    [Display(Name = "Topics per law"), StringLength(4000)] public string LawRules { get; set; }
    [Display(Name = "Which clients per topic"), StringLength(8000)] public string ClientRules { get; set; }

    /// <summary>
    /// Accepts 24-hour HH:mm from 00:00 to 23:59 with a leading zero; "3:30" and "24:00" fail.
    /// </summary>
    [Display(Name = "Daily fetch at"), RegularExpression(@"^([01]\d|2[0-3]):[0-5]\d$", ErrorMessage = "Use a time like 03:30.")]
    public string FetchAt { get; set; } = "03:30";

    [Display(Name = "Day")] public DayOfWeek DigestDay { get; set; } = DayOfWeek.Monday;
    [Display(Name = "Time"), RegularExpression(@"^([01]\d|2[0-3]):[0-5]\d$", ErrorMessage = "Use a time like 03:30.")]
    public string DigestAt { get; set; } = "07:00";

    public bool WettenEnabled { get; set; } = true;
    public bool BelastingdienstEnabled { get; set; } = true;
}
