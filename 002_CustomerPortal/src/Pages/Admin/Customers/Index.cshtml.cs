/*
 * Builds the staff customer list. It is either a flat, paged search result or a paged set of
 * top-level groups with their structure hung beneath them. OnGetAsync limits customers to the
 * caller's staff scope, then applies the search or group filter. Without a search, it pages the
 * groups, loads every structure member below them and the ownership relations among the loaded
 * rows, and passes these to Fold. Fold links each row to its loaded parent and adds copies under
 * ownership holders. It does this by changing the rows' shared Children and Places lists, so each
 * row list should be folded only once.
 */
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Licensing;
using CustomerPortal.Services.Lists;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.Customers;

public class IndexModel(AppDbContext db, LicenseService licenses, StaffScopes scopes) : PageModel
{
    /// <summary>
    /// Search and Group are read from the query string on GET. A blank Search counts as no search,
    /// and Group narrows the list to one structure.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string? Search { get; set; }
    [BindProperty(SupportsGet = true)] public Guid? Group { get; set; }

    /// <summary>
    /// Read from the "limit" query key and passed through ListSearch.Limit before use, so a missing
    /// or odd value still gives a usable page size.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "limit")]
    public int? Limit { get; set; }

    /// <summary>
    /// Arguments are shown rows, total rows and limit, so before OnGetAsync runs the page reports
    /// nothing shown out of nothing, with a limit of 50.
    /// </summary>
    public ListWindow Window { get; private set; } = new(0,0, 50);
    /// <summary>
    /// Options for the group picker, built from visible top-level customers that head a structure.
    /// </summary>
    public List<SelectListItem> Holdings { get; private set; } = [];
    public List<Row> Customers { get; private set; } = [];

    /// <summary>
    /// True when Customers holds a tree of group roots, false when it is the flat list of search
    /// matches.
    /// </summary>
    public bool Folded { get; private set; }
    
    /// <summary>
    /// Assigned first thing in OnGetAsync, so it is only null before a GET has run.
    /// </summary>
    public LicenseState License { get; private set; } = null!;

    public record Row(Guid Id, string CustomerKey, string DisplayName, string? Reference, CustomerStatus Status,
        string? AccountManager, int Users, Guid? ParentId, string? ParentName, LegalForm LegalForm, 
        decimal? ParentShare = null)
    {
        public List<Row> Children { get; } = [];

        /// <summary>
        /// Counts the whole subtree, copies included. For example, a row with two children, one of
        /// which has three children, gives 2 + 3 = 5.
        /// </summary>
        public int Descendants => Children.Count + Children.Sum(c => c.Descendants);
        public decimal? Share { get; set; }
        /// <summary>
        /// Marks a row placed as an extra copy rather than the company's main position.
        /// </summary>
        public bool Mirror { get; set; }
        public List<Place> Places { get; set; } = [];

        /// <summary>
        /// Child copies keep their own Share but are always mirrors. Places is the same list
        /// object, not a new one, so every copy shows the same placements.
        /// </summary>
        public Row Copy(decimal? share, bool mirror, int depth = 1)
        {
            var copy = new Row(Id, CustomerKey, DisplayName,
                Reference, Status, AccountManager, Users, ParentId, ParentName, LegalForm, ParentShare)
            {
                Share = share,
                Mirror = mirror,
                Places = Places
            };

            // Stops copying at 25 levels, so a cycle among the loaded Children lists cannot
            // recurse without end. Deeper children are left out of the copy.
            if (depth < 25)
                copy.Children.AddRange(Children.Select(c => c.Copy(c.Share, mirror: true, depth + 1)));

            return copy;
        }
    }
    
    public record Place(Guid Id, string Name);

    public record Relation(Guid HolderId, Guid CompanyId, decimal? Share);

    public async Task OnGetAsync()
    {
        License = await licenses.GetAsync();
        var scope = await scopes.ForAsync(User, HttpContext.RequestAborted);
        // The scoped set is kept apart from the search-filtered set because the holding and root
        // checks below must see every visible company, not only the matches.
        var visible = StaffScopes.Customers(db.Customers.AsNoTracking(), scope);
        var filtered = visible;

        var hasSearch = !string.IsNullOrWhiteSpace(Search);
        if (hasSearch)
        {
            // fold the same way the index does, so a match isn't hidden behind an accent or letter case
            var like = ListSearch.Pattern(Search);
            filtered = filtered.Where(c => EF.Functions.Like(AppDbContext.Fold(c.DisplayName), like, "\\")
                                           || EF.Functions.Like(AppDbContext.Fold(c.CustomerKey), like, "\\")
                                           || c.Reference != null && EF.Functions.Like(AppDbContext.Fold(c.Reference), like, "\\")
                                           || c.Profile != null && (c.Profile.KvkNumber != null &&
                                               EF.Functions.Like(c.Profile.KvkNumber, like, "\\")
                                               || c.Profile.City != null && EF.Functions.Like(
                                                   AppDbContext.Fold(c.Profile.City), like, "\\")
                                               || c.Profile.Email != null && EF.Functions.Like(AppDbContext.Fold(c.Profile.Email), like, "\\")));
        }

        // Left as a query, so the Any checks below run in the database as subqueries.
        var ownership = CompanyGroups.OwnershipRelations(db);

        // A top-level company is offered when it has a subsidiary by parent link or holds a share
        // in a visible company.
        var candidates = visible
            .Where(c => c.ParentCustomerId == null && (db.Customers.Any(s => s.ParentCustomerId == c.Id)
                                                      || ownership.Any(r => r.HolderCustomerId == c.Id 
                                                                            && visible.Any(v => v.Id == r.CustomerId))))
            .OrderBy(c => c.DisplayName)
            .Select(c => new SelectListItem(c.DisplayName, c.Id.ToString()));
        
        Holdings = DisplayOrder.Alphabetical(await candidates.ToListAsync());

        if (Group is { } g)
        {
            // The chosen group is added to its own structure members, so the group head passes the
            // filter too.
            List<Guid> members = [.. await CompanyGroups.StructureMembersAsync(db, [g]), g];
            filtered = filtered.Where(c => members.Contains(c.Id));
        }

        var limit = ListSearch.Limit(Limit);

        if (hasSearch)
        {
            // a search is someone picking one company they already know; the surrounding structure isn't wanted
            var total = await filtered.CountAsync();

            var matches = await Rows(filtered)
                .Take(limit)
                .ToListAsync();

            Customers = matches;
            // The total comes from the unpaged filtered query, so the page can report how many
            // matches the limit cut off.
            Window = new ListWindow(matches.Count, total, limit);
            Folded = false;

            return;
        }

        // With a group chosen, that company is the only root. Otherwise a root has no parent and
        // is not held by any visible company.
        var roots = Group is { } root
            ? filtered.Where(c => c.Id == root)
            : filtered.Where(c => c.ParentCustomerId == null
                                 && !ownership.Any(r => r.CustomerId == c.Id
                                                        && visible.Any(v => v.Id == r.HolderCustomerId)));

        var totalGroups = await roots.CountAsync();
        // Only the roots are paged. Everything below them is loaded in full, so a page may hold
        // many more rows than the limit.
        var firstPage = await Rows(roots).Take(limit).ToListAsync();

        var topIds = firstPage.Select(r => r.Id).ToList();
        var memberIds = await CompanyGroups.StructureMembersAsync(db, topIds);

        // Members below the page are loaded through filtered, so they stay inside the staff scope.
        var belowIds = memberIds.Where(id => !topIds.Contains(id)).ToList();
        var below = await Rows(filtered.Where(c => belowIds.Contains(c.Id))).ToListAsync();

        List<Row> all = [.. firstPage, .. below];
        Window = new ListWindow(firstPage.Count, totalGroups, limit);

        var ids = all.Select(r => r.Id).ToList();
        // Only relations with both ends loaded are fetched. Ordering by CreatedAt lets Fold keep
        // the earliest relation when one holder has several.
        var relations = await ownership
            .Where(r => ids.Contains(r.CustomerId) && ids.Contains(r.HolderCustomerId))
            .OrderBy(r => r.CreatedAt)
            .Select(r => new Relation(r.HolderCustomerId, r.CustomerId, r.SharePercent))
            .ToListAsync();

        Folded = true;
        Customers = Fold(all, relations);

        // Sorting by Id after DisplayName gives a stable order for equal names, which keeps Take
        // consistent between pages. Users counts only memberships of active users.
        static IQueryable<Row> Rows(IQueryable<Customer> q) => q
            .OrderBy(c => c.DisplayName).ThenBy(c => c.Id)
            .Select(c => new Row(c.Id, c.CustomerKey, c.DisplayName, c.Reference, c.Status, 
                c.AccountManager!.DisplayName,
                c.Memberships.Count(m => m.User.IsActive),
                c.ParentCustomerId,
                c.ParentCustomer != null ? c.ParentCustomer.DisplayName : null,
                c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown,
                c.ParentSharePercent));
    }

    /// <summary>
    /// Hangs every loaded company beneath its holdings instead of listing it alone at the top.
    ///
    /// Only records that are in the loaded rows are used. Anything else is left where it was rather than
    /// guessed at. Cross references (a box also nested elsewhere) appear as extra copies, and the same box
    /// under the same parent only ever appears once.
    /// </summary>
    public static List<Row> Fold(List<Row> rows) => Fold(rows, []);

    /// <summary>
    /// For example, take A at the top, B with parent A, and C held 40% by A and 60% by B. A becomes
    /// the root and B its child. C's Places lists A and B, and C gets a 40% non-mirror copy under A
    /// and a 60% mirror under B.
    /// </summary>
    public static List<Row> Fold(List<Row> rows, IReadOnlyList<Relation> relations)
    {
        var byId = rows.ToDictionary(r => r.Id);
        // Self-holdings and relations to rows that are not loaded are dropped. DistinctBy keeps
        // the first relation per holder.
        var held = relations
            .Where(r => r.HolderId != r.CompanyId && byId.ContainsKey(r.HolderId) && byId.ContainsKey(r.CompanyId))
            .GroupBy(r => r.CompanyId)
            .ToDictionary(g => g.Key, g => g.DistinctBy(r => r.HolderId).ToList());

        var roots = new List<Row>();

        foreach (var row in rows)
        {
            // The parent link counts only when the parent row is loaded and is not the row itself.
            var holder = row.ParentId is { } ownParent && ownParent != row.Id && byId.TryGetValue(ownParent, out var found)
                ? found
                : null;
            var others = held.GetValueOrDefault(row.Id) ?? [];

            if (holder != null)
            {
                row.Places.Add(new Place(holder.Id, holder.DisplayName));
            }
            else if (row.ParentId is { } parentId && parentId != row.Id && row.ParentName != null && others.Count > 0)
            {
                // When the parent is not loaded but the row is shown through holdings, the
                // parent's name still appears among its places.
                row.Places.Add(new Place(parentId, row.ParentName));
            }

            foreach (var holding in others)
            {
                row.Places.Add(new Place(holding.HolderId, byId[holding.HolderId].DisplayName));
            }
                
            if (holder != null)
            {
                // A row under its parent keeps itself, not a copy, and takes its parent share as
                // Share.
                row.Share = row.ParentShare;
                holder.Children.Add(row);

                continue;
            }
            
            if (others.Count == 0) // no relation, keep as hierarchy
            {
                roots.Add(row);
            }
        }

        // Ensures each row is processed once, even when it is reached through several holders or
        // as a child.
        var attached = new HashSet<Guid>();

        foreach (var row in rows)
        {
            Attach(row);
        }

        // a company is copied only after everything beneath it is in place, so its copies carry the full structure
        void Attach(Row row)
        {
            if (!attached.Add(row.Id))
            {
                return;
            }

            // The snapshot is needed because attaching a child can add copies to this same row's
            // Children list.
            foreach (var child in row.Children.ToList())
            {
                Attach(child);
            }

            // Companies this row holds are attached first, so their copies already carry their own
            // holdings.
            foreach (var (company, holders) in held)
            {
                if (holders.Any(h => h.HolderId == row.Id))
                {
                    Attach(byId[company]);
                }
            }

            if (!held.TryGetValue(row.Id, out var others))
            {
                return;
            }

            // The first copy is the main position only for a company without a loaded parent.
            // Every later copy is a mirror.
            var reachedAsChild = row.ParentId is { } p && p != row.Id && byId.ContainsKey(p);

            foreach (var relation in others)
            {
                byId[relation.HolderId].Children.Add(row.Copy(relation.Share, reachedAsChild));
                reachedAsChild = true;
            }
        }

        foreach (var row in rows)
        {
            // Only the loaded rows' lists are sorted, by name ignoring case and then by Id.
            row.Children.Sort(CompareNames);
        }

        return roots;
    }

    private static int CompareNames(Row a, Row b)
    {
        var names = string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase);

        return names != 0 ? names : a.Id.CompareTo(b.Id);
    }
}
