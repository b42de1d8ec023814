/*
 * Lists families for the admin area, capped at the limit returned by ListSearch.Limit. An optional
 * search term matches family names or member display names. The total is counted before Take, so
 * Window can report how many rows are shown out of how many match.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Lists;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.Families;

public class IndexModel : PageModel
{
    private readonly AppDbContext db;

    public IndexModel(AppDbContext db)
    {
        this.db = db;
        Families = [];
        Window = new ListWindow(0, 0, 50);
    }

    [BindProperty(SupportsGet = true)]
    public string? Search { get; set; }

    [BindProperty(SupportsGet = true, Name = "limit")]
    public int? Limit { get; set; }

    public List<Row> Families { get; private set; }

    public ListWindow Window { get; private set; }

    public async Task OnGetAsync()
    {
        var limit = ListSearch.Limit(Limit);

        var query = db.Families.AsNoTracking();
        var searching = !string.IsNullOrWhiteSpace(Search);
        if (searching)
        {
            // Match the family name or any member's display name.
            var like = ListSearch.Pattern(Search);
            // Both columns pass through AppDbContext.Fold before LIKE. Backslash is the escape
            // character, so the pattern can match literal % or _.
            query = query.Where(f =>
                EF.Functions.Like(AppDbContext.Fold(f.Name), like, "\\")
                || f.Members.Any(m => EF.Functions.Like(AppDbContext.Fold(m.Person.DisplayName), like, "\\")));
        }

        var total = await query.CountAsync();
        // Without a search, the most recent activity comes first: the later of the newest member
        // AddedAt and UpdatedAt. The nullable cast makes Max null for a family with no members.
        // The comparison is then false, so UpdatedAt is used. Ties fall back to Name and then Id,
        // which keeps the order stable between loads.
        var ordered = searching
            ? query.OrderBy(f => f.Name).ThenBy(f => f.Id)
            : query
                .OrderByDescending(f => f.Members.Max(m => (DateTimeOffset?)m.AddedAt) > f.UpdatedAt
                    ? f.Members.Max(m => (DateTimeOffset?)m.AddedAt)
                    : (DateTimeOffset?)f.UpdatedAt)
                .ThenBy(f => f.Name).ThenBy(f => f.Id);
        var rows = await ordered
            .Take(limit)
            .Select(f => new Row(
                f.Id,
                f.Name,
                f.AccountManager == null ? null : f.AccountManager.DisplayName,
                f.Members.OrderBy(m => m.Person.DisplayName).Select(m => m.Person.DisplayName).ToList()))
            .ToListAsync();

        Families = rows;
        Window = new ListWindow(Families.Count, total, limit);
    }

    public record Row(Guid Id, string Name, string? AccountManager, List<string> Members);
}
