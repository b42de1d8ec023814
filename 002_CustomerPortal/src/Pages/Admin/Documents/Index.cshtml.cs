using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Documents;

using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.Documents;

// The Documents workspace — the one place an admin works with every document
// the portal holds for the clients they see: the recent uploads, the
// filterable document list, and the documents asked of clients.
[CompanyScope("CustomerId", "ListCustomerId", "AddCustomerId")]
public class IndexModel(AppDbContext db, DocumentRequestService requests,
    TimeProvider clock, DocumentNumbering numbering) : PageModel
{
    // One page of either list, so a batch of documents is not one long column.
    // Each tab pages on its own query-string value, so moving between tabs
    // never loses the other one's place.
    public const int PageSize = 100;

    // The fragment ids of the page's tabs.
    public static class Tabs
    {
        public const string Add = "tab-add";
        public const string Recent = "tab-recent";
        public const string Requests = "tab-requests";
        public const string All = "tab-all";
    }

    // The client the next upload is for — any id the admin does not manage
    // means "choose one".
    [BindProperty(SupportsGet = true, Name = "add")]
    public Guid? AddCustomerId { get; set; }

    // The page of the recent list, kept apart from the document table's page.
    [BindProperty(SupportsGet = true, Name = "rp")]
    public int RecentPage { get; set; } = 1;

    // The request filter to show — `?show=overdue` and the like bookmark a view
    // of what the admin has asked for.
	    [BindProperty(SupportsGet = true)] public string? Show { get; set; }

    // The client a request list narrows to, without changing who appears in the
    // picker.
	    [BindProperty(SupportsGet = true)] public Guid? CustomerId { get; set; }

	// The document table's filters — search text, client, kind and year.
	    [BindProperty(SupportsGet = true, Name = "q")] public string? Query { get; set; }
    [BindProperty(SupportsGet = true, Name = "lc")] public Guid? ListCustomerId { get; set; }
    [BindProperty(SupportsGet = true, Name = "kind")] public string? Kind { get; set; }
    [BindProperty(SupportsGet = true, Name = "year")] public int? Year { get; set; }

    // The column to order by and which way ("desc") — KnownSort resolves
    // whatever arrives.
    [BindProperty(SupportsGet = true, Name = "sort")] public string? Sort { get; set; }
    [BindProperty(SupportsGet = true, Name = "desc")] public bool Descending { get; set; }

    [BindProperty(SupportsGet = true, Name = "p")] public int ListPage { get; set; } = 1;

	// The clients the admin manages, with their display names.
    public List<(Guid Id, string DisplayName)> Customers { get; private set; } = [];
    public Dictionary<Guid, string> CustomerNames { get; private set; } = new();
    public Customer? AddCustomer { get; private set; }
    public bool MayDeleteFiles => User.IsInRole("Owner") || User.IsInRole("Admin");

    // The newest uploads of every client the admin sees, a page at a time,
    // with the name of whoever uploaded each.
    public List<Upload> Recent { get; private set; } = [];
    public int RecentTotal { get; private set; }
    public Dictionary<Guid, string> Uploaders { get; private set; } = new();

    // The documents asked of the admin's clients — the Requests tab. It narrows
    // on CustomerId, while the request client picker keeps every client that
    // has requests, so narrowing never changes who can be picked.
	    public DocumentRequestList Requests { get; private set; } = null!;
        public List<(Guid Id, string DisplayName)> RequestCustomers { get; private set; } = [];
    public int OverdueCount { get; private set; }

    // The uploads themselves, filtered, sorted and paged.
    public List<Upload> List { get; private set; } = [];
    public int ListTotal { get; private set; }

    // The time the page opened.
    public DateTimeOffset Now { get; private set; }

    public static int Pages(int total) => DocumentList.Pages(total);

    // The year an upload's path names, if any.
    public static int? YearOf(string path) => DocumentList.YearOf(path);

    public async Task OnGetAsync()
    {
        Now = clock.GetUtcNow();
        var viewer = await requests.ViewerAsync(User);

        // The customers the admin may add a document for (or whose documents they
        // work with), alphabetical.
        var customers = requests.VisibleCustomers(viewer);
        var listed = await customers.AsNoTracking()
            .Select(c => new { c.Id, c.DisplayName })
            .ToListAsync();
        // Sorted in memory so the order follows the current culture, ignoring case, which the
        // database collation might not.
        Customers = [.. listed.OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => (c.Id, c.DisplayName))];
        CustomerNames = Customers.ToDictionary(c => c.Id, c => c.DisplayName);

        // Only an id in CustomerNames loads a customer, so an id the admin does not manage leaves
        // AddCustomer null and the picker asks for a choice.
        if (AddCustomerId is { } addId && CustomerNames.ContainsKey(addId))
            AddCustomer = await db.Customers.AsNoTracking().SingleAsync(c => c.Id == addId);

        // The recent documents — everything across all the admin's clients,
        // newest first.
        var uploads = db.Uploads.AsNoTracking().Where(u => customers.Any(c => c.Id == u.CustomerId));
        RecentTotal = await uploads.CountAsync();
        // Pages(0) must return at least 1 here, or Clamp would throw with a max below its min;
        // out-of-range page numbers from the query string fall back to the nearest real page.
        RecentPage = Math.Clamp(RecentPage, 1, Pages(RecentTotal));
        // Id breaks ties between equal CompletedAt values, so a row never shows on two pages or on
        // none when paging with Skip and Take.
        Recent = await uploads.OrderByDescending(u => u.CompletedAt).ThenBy(u => u.Id)
            .Skip((RecentPage - 1) * PageSize).Take(PageSize).ToListAsync();
        // The uploader names for the rows on show — the display name, else the
        // e-mail address.
        var userIds = Recent.Select(u => u.UserId).Distinct().ToList();
        // Users with no display name and no e-mail map to an empty string; uploaders whose user
        // row is gone get no entry at all.
        Uploaders = (await db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id,
                u => !string.IsNullOrWhiteSpace(u.DisplayName) ? u.DisplayName! : u.Email ?? ""))!;

        await LoadRequestsAsync(viewer);
        await LoadListAsync(uploads);
    }

    // The requests under their own tab, narrowed by Show — open ones unless
    // another known view is asked for.
    private async Task LoadRequestsAsync(DocumentRequestViewer viewer)
    {
        var today = requests.Today();
        var all = requests.Visible(viewer);
        // Counted before CustomerId and Show narrow the query, so the overdue total covers every
        // visible client whatever view is on show.
        OverdueCount = await all.CountAsync(r => r.Status == DocumentRequestStatus.Open
            && r.DueDate != null && r.DueDate < today);
        // Taken before the CustomerId filter, so picking one client never removes the others from
        // the picker.
        RequestCustomers = [.. (await all
            .Select(r => new { r.CustomerId, r.Customer!.DisplayName }).Distinct()
            .ToListAsync())
            .OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => (c.CustomerId, c.DisplayName))];
        // Which customer's requests appear: the tab keeps its own selection.
        if (CustomerId is { } customerId) all = all.Where(r => r.CustomerId == customerId);

        var shows = new[] { "overdue", "received", "accepted", "cancelled", "all" };
        // Anything not in the list, including null or a differently cased value, becomes "open",
        // so Show always holds a value the switch knows.
        Show = shows.Contains(Show) ? Show! : "open";
        all = Show switch
        {
            "overdue" => all.Where(r => r.Status == DocumentRequestStatus.Open
                && r.DueDate != null && r.DueDate < today),
            "received" => all.Where(r => r.Status == DocumentRequestStatus.Received),
            "accepted" => all.Where(r => r.Status == DocumentRequestStatus.Accepted
                || r.Status == DocumentRequestStatus.NotApplicable),
            "cancelled" => all.Where(r => r.Status == DocumentRequestStatus.Cancelled),
            "all" => all,
            _ => all.Where(r => r.Status == DocumentRequestStatus.Open),
        };
        // The request rows are capped at 300 here rather than paged.
        Requests = new DocumentRequestList(
            await DocumentRequestRows.LoadAsync(db, all, 300, default, false),
            today,
            Url.Page("/Admin/Documents/Index", null, new { show = Show, customerId = CustomerId },
                null, null, Tabs.Requests),
            BackOfficeAdmin: true);
    }

    // The document table — filters, search, and a stable column order, paged at
    // the database so a customer with thousands of documents does not download
    // all of them to show 100.
    private async Task LoadListAsync(IQueryable<Upload> uploads)
    {
        // Kind and Sort are replaced with resolved values before use, so the links built by
        // ListUrl carry only known values.
        Kind = DocumentList.KnownKind(Kind);
        Sort = DocumentList.KnownSort(Sort, true);
        var query = DocumentList.Filter(uploads, Query, Kind, Year);
        if (ListCustomerId is { } lc) query = query.Where(u => u.CustomerId == lc);

        ListTotal = await query.CountAsync();
        // Clamped after counting the filtered rows, so narrowing a filter while on a late page
        // lands on the last page that exists rather than an empty one.
        ListPage = Math.Clamp(ListPage, 1, Pages(ListTotal));
        // Fetched because the sort can order by these counters as well as by stored columns.
        var numbers = await numbering.GetAsync();  // the counters sort by, too
        // The trailing ThenBy on Id keeps the order total whatever column Sort picks, so paging
        // stays stable across equal values.
        List = await DocumentList.Sort(db, query, Sort, Descending, numbers)
            .ThenBy(u => u.Id)
            .Skip((ListPage - 1) * PageSize).Take(PageSize).ToListAsync();
    }

    // The document table's own links reload the page with its filters, sort and
    // page in the query string, anchored to the table's tab.
    public string ListUrl(int? page = null, string? sort = null, bool? desc = null)
        => Url.Page("/Admin/Documents/Index", null, new
        {
            q = Query,
            lc = ListCustomerId,
            kind = Kind,
            year = Year,
            sort = sort ?? Sort,
            desc = desc ?? Descending ? true : (bool?)null,
            p = page ?? ListPage,
        }, null, null, "tab-all")!;

    // The recent list pages on its own value — its links carry only that page.
    public string RecentUrl(int page)
        => Url.Page("/Admin/Documents/Index", null, new { rp = page }, null, null, Tabs.Recent)!;

}
