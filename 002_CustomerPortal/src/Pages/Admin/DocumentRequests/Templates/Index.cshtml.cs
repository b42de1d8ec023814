/*
 * Lists every document request template, active ones first and then by name. CanEdit is derived
 * from the user's roles for the view to use.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.DocumentRequests.Templates;

public class IndexModel(AppDbContext db) : PageModel
{
    public List<DocumentRequestTemplate> Templates { get; private set; } = [];

    /// <summary>True when the editing toolbar should appear (Owner/Admin).</summary>
    public bool CanEdit { get; private set; }

    public async Task OnGetAsync()
    {
        CanEdit = User.IsInRole("Owner") || User.IsInRole("Admin");
        var all = await db.DocumentRequestTemplates.AsNoTracking().ToListAsync();
        // Sorted in memory so the culture-aware, case-insensitive comparer can be used. Descending
        // on IsActive puts true before false.
        Templates = all.OrderByDescending(t => t.IsActive)
            .ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
}
