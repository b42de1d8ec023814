/*
 * Lets an admin assign spreadsheet columns to import fields for one sheet of a stored session,
 * then saves that mapping and moves on to Preview. Every handler except Cancel starts with
 * LoadAsync, which fixes Sheet and Header, builds Headers and fills the account manager list, and
 * the later steps read those properties. GET prefills the form from the session's own mapping,
 * else one remembered for the same column names, else the importer's guess; POST checks the
 * choices before saving. Cancel deletes the session outright.
 */
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services.Imports;
using CustomerPortal.Services.Lists;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Customers.Import;

[Authorize(Policy = "Admin")]
public class MapModel(AppDbContext db, ImportStore store, CompanyImporter importer, IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>
    /// Throws if the NameIdentifier claim is missing or is not a Guid.
    /// </summary>
    private Guid CurrentUserId => Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);

    [BindProperty(SupportsGet = true)]
    public Guid Id { get; set; }

    [BindProperty(SupportsGet = true)]
    public int? Sheet { get; set; }

    /// <summary>Come back with a different first-row setting.</summary>
    [BindProperty(SupportsGet = true)]
    public bool? Header { get; set; }

    /// <summary>
    /// Maps a field key to a column index as text; a value that does not parse as a number means
    /// the field has no column.
    /// </summary>
    [BindProperty]
    public Dictionary<string, string> Columns { get; set; } = new();

    [BindProperty]
    public Guid? DefaultAccountManagerId { get; set; }

    [BindProperty]
    public ImportMatchBy MatchBy { get; set; }

    [BindProperty]
    public ImportExistingMode Existing { get; set; }

    public string FileName { get; private set; } = "";
    public List<ImportSheet> Sheets { get; private set; } = [];
    public List<string> Headers { get; private set; } = [];
    public List<SelectListItem> AccountManagers { get; private set; } = [];
    /// <summary>
    /// True when the prefill came from RecallMappingAsync rather than this session.
    /// </summary>
    public bool Remembered { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        var session = await LoadAsync();
        if (session == null)
            return Expired();

        var saved = ImportStore.ReadMapping(session);

        // A mapping saved for another sheet or first-row setting does not fit these columns;
        // then one remembered for the same column names is offered instead.
        if (saved == null || saved.Sheet != Sheet || saved.HasHeader != Header)
        {
            // Header has a value here because LoadAsync set it; a recall is attempted only when
            // the first row holds names.
            saved = Header.Value ? await store.RecallMappingAsync(Headers, HttpContext.RequestAborted) : null;
            Remembered = saved != null;
        }

        var columns = saved?.Columns ?? (Header.Value ? importer.Guess(Headers) : new Dictionary<string, int>());
        // An index past the current headers becomes null ("no column"), so a saved 7 against 5
        // headers is dropped; the null-forgiving operator lets those nulls into the string
        // dictionary.
        Columns = ImportFields.All.ToDictionary(f => f.Key, f => columns.TryGetValue(f.Key, out var i) && i < Headers.Count
            ? i.ToString(System.Globalization.CultureInfo.InvariantCulture) : null)!;

        // A saved manager is kept only if still in the active list; otherwise a lone manager is
        // preselected, else the current user's own manager record, which may be null.
        DefaultAccountManagerId = saved?.DefaultAccountManagerId is { } m && AccountManagers.Any(a => a.Value == m.ToString())
            ? m
            : AccountManagers.Count == 1 ? Guid.Parse(AccountManagers[0].Value!) : await MyManagerIdAsync();
        MatchBy = saved?.MatchBy ?? ImportMatchBy.KvkThenReference;
        Existing = saved?.Existing ?? ImportExistingMode.UpdateEmpty;

        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var session = await LoadAsync();
        if (session == null)
            return Expired();

        // Sheet and Header are non-null after LoadAsync; IsDefined replaces posted numbers that
        // name no enum member, such as 99, with the defaults.
        var mapping = new ImportMapping
        {
            Sheet = Sheet!.Value,
            HasHeader = Header!.Value,
            DefaultAccountManagerId = DefaultAccountManagerId,
            MatchBy = Enum.IsDefined(MatchBy) ? MatchBy : ImportMatchBy.KvkThenReference,
            Existing = Enum.IsDefined(Existing) ? Existing : ImportExistingMode.UpdateEmpty
        };

        // A field left on "no column" is dropped from the mapping.
        foreach (var (key, index) in Columns)
        {
            // Unknown field keys and non-numeric values are skipped.
            if (!ImportFields.ByKey.ContainsKey(key) || !int.TryParse(index, out var i))
                continue;
            // A field posted from another spreadsheet's layout can point past this one's columns.
            if (i >= 0 && i < Headers.Count)
                mapping.Columns[key] = i;
        }

        // The same column can not be two fields.
        foreach (var dup in mapping.Columns.GroupBy(c => c.Value).Where(g => g.Count() > 1).ToList())
            ModelState.AddModelError(string.Empty, L["Column \"{0}\" is chosen for more than one field: {1}.",
                Headers[dup.Key], string.Join(", ", dup.Select(g => L[ImportFields.ByKey[g.Key].Label].Value))]);

        // Any one of name, legal name, KvK or reference is enough, though the message mentions
        // only the name.
        if (!mapping.Columns.ContainsKey("name") && !mapping.Columns.ContainsKey("legalName")
            && !mapping.Columns.ContainsKey("kvk") && !mapping.Columns.ContainsKey("reference"))
            ModelState.AddModelError(string.Empty, L["Choose at least the column with the company name."]);

        if (!ModelState.IsValid)
            return Page();

        // Without a header row an empty header list is passed along with the mapping.
        await store.SaveMappingAsync(session, mapping, mapping.HasHeader ? Headers : [], CurrentUserId, HttpContext.RequestAborted);
        return RedirectToPage("Preview", new { id = Id });
    }

    public async Task<IActionResult> OnPostCancelAsync()
    {
        // Cancel skips LoadAsync, so a session whose stored file can no longer be read is still
        // deleted.
        var session = await store.GetAsync(Id, CurrentUserId, HttpContext.RequestAborted);
        if (session != null)
            await store.DeleteAsync(session, HttpContext.RequestAborted);
        return RedirectToPage("/Admin/Customers/Index");
    }

    private IActionResult Expired()
    {
        TempData["Error"] = L["This import has expired or was already done. Upload the file again."].Value;
        return RedirectToPage("Index");
    }

    private async Task<ImportSession?> LoadAsync()
    {
        var session = await store.GetAsync(Id, CurrentUserId, HttpContext.RequestAborted);
        // A session whose file can no longer be read is treated like a missing one.
        var file = session == null ? null : store.ReadFile(session);
        if (session == null || file == null)
            return null;

        var saved = ImportStore.ReadMapping(session);
        FileName = session.FileName;
        Sheets = file.Sheets;
        // A posted sheet in [0, count) is kept; otherwise the saved sheet or 0 is used, e.g.
        // Sheet=3 with two sheets falls back.
        Sheet = Sheet is >= 0 and var s && s < Sheets.Count ? s : saved?.Sheet ?? 0;
        // A header setting from the query wins over the saved one, which is how the first-row
        // toggle takes effect.
        Header ??= saved?.HasHeader ?? true;

        Headers = importer.Headers(Sheets[Sheet.Value], Header.Value);

        var managers = await db.AccountManagers.AsNoTracking().Where(m => m.IsActive).OrderBy(m => m.DisplayName)
            .Select(m => new SelectListItem($"{m.DisplayName} ({m.Email})", m.Id.ToString()))
            .ToListAsync();
        // The query's name ordering is passed through DisplayOrder.Alphabetical before display.
        AccountManagers = DisplayOrder.Alphabetical(managers);
        return session;
    }

    private Task<Guid?> MyManagerIdAsync()
    {
        var me = CurrentUserId;
        // SingleOrDefaultAsync yields null when the user has no active manager record and throws
        // if there is more than one.
        return db.AccountManagers.AsNoTracking().Where(m => m.UserId == me && m.IsActive).Select(m => (Guid?)m.Id)
            .SingleOrDefaultAsync();
    }
}
