using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Documents;

/// <summary>
/// The document archive for one company — the searchable, facetable list.
/// </summary>
public class CompanyDocumentListViewComponent : ViewComponent
{
    private readonly AppDbContext _db;
    private readonly DocumentRequestService _requests;
    private readonly TimeProvider _clock;
    private readonly DocumentNumbering _numbering;

    public CompanyDocumentListViewComponent(AppDbContext db, DocumentRequestService requests,
        TimeProvider clock, DocumentNumbering numbering)
    {
        _db = db; _requests = requests; _clock = clock; _numbering = numbering;
    }

    public record Model(Guid CustomerId, IReadOnlyList<Upload> Documents, int Total, int Page,
        string Query, string Kind, int? Year, string Sort, bool Descending,
        IReadOnlyList<(string Kind, int Count)> Kinds, DateTimeOffset Now,
        IReadOnlyDictionary<Guid, Guid>? Recognitions = null,
        IReadOnlyDictionary<Guid, Guid>? IdDocuments = null)
    {
        /// <summary>The paging/refetch route: the list's current settings overlaid with the given ones.
        /// Keys at their defaults (sort "date", the sort's own default direction, page 1) are dropped.</summary>
        public object Route(int? page = null, string? sort = null, bool? desc = null)
        {
            string s = sort ?? Sort;
            bool d = desc ?? Descending;
            int pg = page ?? Page;
            return new
            {
                customerId = CustomerId,
                aq = Query, akind = Kind, ayear = Year,
                asort = s == "date" ? null : s,
                adesc = d == (s == "date") ? null : (bool?)d,
                ap = pg > 1 ? pg : (int?)null,
            };
        }
    }

    public const string Fragment = "tab-documents-all";

    public async Task<IViewComponentResult> InvokeAsync(Guid customerId)
    {
        var viewer = await _requests.ViewerAsync(UserClaimsPrincipal);
        bool canSee = await _requests.VisibleCustomers(viewer).AnyAsync(c => c.Id == customerId);
        // A viewer without access to this company gets empty content rather than an error, so the
        // tab renders blank.
        if (!canSee) return Content("");

        var q = HttpContext.Request.Query;
        string? query = q["aq"].FirstOrDefault();
        string kind = DocumentList.KnownKind(q["akind"].FirstOrDefault());
        // Years outside 1901–2199 or unparsable are treated as no year filter instead of failing.
        int? year = int.TryParse(q["ayear"].FirstOrDefault(), out int y) && y is > 1900 and < 2200 ? y : null;
        string sort = DocumentList.KnownSort(q["asort"].FirstOrDefault());
        // With no valid adesc, date sorts newest first and every other sort ascends; Route mirrors
        // this rule when it drops adesc.
        bool desc = bool.TryParse(q["adesc"].FirstOrDefault(), out bool d) ? d : sort == "date";
        // Zero, negative or too-large pages are accepted here and corrected by the clamp below.
        int page = int.TryParse(q["ap"].FirstOrDefault(), out int p) ? p : 1;

        // The company's whole upload archive, filtered/sorted/paged like the list.
        var uploads = _db.Uploads.AsNoTracking().Where(u => u.CustomerId == customerId);
        // Every category present in the archive as the kind filter's pills, with a
        // count; Other/unclassified rows aren't pill-able (a filter for nothing).
        var kinds = (await uploads.GroupBy(u => u.Category)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToListAsync())
            .Where(g => DocumentCategories.IsKnown(g.Key))
            .Select(g => (g.Key, g.Count)).ToList();
        // The kind pills above are counted on the unfiltered archive, so their numbers stay the
        // same whichever search, kind or year is applied.
        var filtered = DocumentList.Filter(uploads, query, kind, year);
        int total = await filtered.CountAsync();
        // Clamping after counting keeps a stale page link within the filtered result.
        page = Math.Clamp(page, 1, DocumentList.Pages(total));
        // Deterministic secondary key (Id) so pages don't reshuffle ties between requests.
        var docNos = await _numbering.GetAsync();
        // Page 3 skips 200 rows and takes the next 100.
        var uploads100 = await DocumentList.Sort(_db, filtered, sort, desc, docNos)
            .ThenBy(u => u.Id)
            .Skip((page - 1) * 100).Take(100)
            .ToListAsync();

        // Recognition and identity lookups cover only the rows on this page, not the whole
        // archive.
        var docIds = uploads100.Select(u => u.Id).ToList();
        var now = _clock.GetUtcNow();
        // Both lookups use the request's abort token, so they stop when the client disconnects.
        var recognitions = await CompanyDocuments.RecognitionsAsync(_db, customerId, docIds, HttpContext.RequestAborted);
        var idDocuments = await CompanyDocuments.IdDocumentsAsync(_db, customerId, docIds, HttpContext.RequestAborted);
        var model = new Model(customerId, uploads100, total, page, query, kind, year, sort, desc, kinds, now, recognitions, idDocuments);
        return View(model);
    }
}
