using System.Linq;
using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.Search;

/// <summary>
/// Global search. One query, four sections: companies, persons,
/// families, account managers.
///
/// Match is "contains" (wrapped <c>%q%</c>). Fields such as KvK, VAT and
/// postcode are compared against the query with its spaces stripped, so
/// "1012 ab" still finds "1012AB".
///
/// Per-model sections are narrowed by the caller's staff scope, and the
/// manager section is for owners and admins only, so other staff cannot
/// enumerate every staff account by typing into the search box.
///
/// Results are capped at <see cref="MaxPerKind"/> per section. The cap is
/// applied AFTER the ORDER BY so the same query returns the same rows.
/// </summary>
public class IndexModel : PageModel
{
    private readonly AppDbContext db;
    private readonly StaffScopes scopes;

    /// <summary>
    /// Rows per section.
    /// </summary>
    public const int MaxPerKind = 25;

    public IndexModel(AppDbContext db, StaffScopes scopes)
    {
        this.db = db;
        this.scopes = scopes;
        // The lists start empty so that the short-query path can render the page with Total at 0,
        // without null checks.
        Companies = [];
        Persons = [];
        Families = [];
        Managers = [];
    }

    [BindProperty(SupportsGet = true, Name = "q")]
    public string? Query { get; set; }

    public List<CompanyHit> Companies { get; private set; }
    public List<PersonHit> Persons { get; private set; }
    public List<FamilyHit> Families { get; private set; }
    public List<ManagerHit> Managers { get; private set; }

    /// <summary>1-char queries are rejected before the DB hit — a single
    /// letter matches nearly every free-text column.</summary>
    public bool TooShort { get; private set; }

    /// <summary>
    /// Each list is capped at MaxPerKind, so Total is at most 100. Finish relies on it being
    /// exactly 1 to decide on a redirect.
    /// </summary>
    public int Total => Companies.Count + Persons.Count + Families.Count + Managers.Count;

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        var q = (Query ?? "").Trim();
        // Whitespace-only input trims to empty and shows the blank page without the too-short
        // notice. Only a single remaining character sets TooShort. Neither case queries the
        // database.
        if (q.Length < 2)
        {
            TooShort = q.Length > 0;
            return Page();
        }

        // Escape the LIKE metacharacters manually and declare the escape
        // char, so a search for "100%" or "a_b" is a literal match instead
        // of a wildcard one.
        static string Esc(string s) => s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

        // Example: "100%" becomes "%100\%%", which matches any value containing the literal text
        // "100%".
        var pattern = $"%{Esc(q)}%";
        // Only spaces are removed, and only from the query, not from the column, so "1012 ab"
        // becomes "%1012ab%" and finds a stored "1012AB". The escaping runs after stripping, so
        // "_" and "%" stay literal here too.
        var compact = $"%{Esc(q.Replace(" ", ""))}%";

        // Every section below is filtered through this scope, except the manager section, which is
        // gated by role instead.
        var scope = await scopes.ForAsync(User, ct);

        Companies = await StaffScopes.Customers(db.Customers.AsNoTracking(), scope)
            .Where(c =>
                EF.Functions.Like(c.DisplayName, pattern, "\\") ||
                EF.Functions.Like(c.CustomerKey, pattern, "\\") ||
                (c.Reference != null && EF.Functions.Like(c.Reference, pattern, "\\")) ||
                (c.Profile != null && (
                    (c.Profile.LegalName != null && EF.Functions.Like(c.Profile.LegalName, pattern, "\\")) ||
                    (c.Profile.KvkNumber != null && EF.Functions.Like(c.Profile.KvkNumber, compact, "\\")) ||
                    (c.Profile.VatNumber != null && EF.Functions.Like(c.Profile.VatNumber, compact, "\\")) ||
                    (c.Profile.Email != null && EF.Functions.Like(c.Profile.Email, pattern, "\\")) ||
                    (c.Profile.Phone != null && EF.Functions.Like(c.Profile.Phone, pattern, "\\")) ||
                    (c.Profile.Postcode != null && EF.Functions.Like(c.Profile.Postcode, compact, "\\")) ||
                    (c.Profile.City != null && EF.Functions.Like(c.Profile.City, pattern, "\\"))
                )))
            .OrderBy(c => c.DisplayName)
            .Take(MaxPerKind)
            .Select(c => new CompanyHit(c.Id, c.DisplayName, c.Reference,
                c.Profile != null ? c.Profile.KvkNumber : null,
                c.Profile != null ? c.Profile.City : null,
                c.Status,
                c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown))
            .ToListAsync(ct);

        Persons = await scopes.Persons(scope)
            .AsNoTracking()
            .Where(p =>
                EF.Functions.Like(p.DisplayName, pattern, "\\") ||
                (p.Email != null && EF.Functions.Like(p.Email, pattern, "\\")) ||
                (p.Phone != null && EF.Functions.Like(p.Phone, pattern, "\\")) ||
                (p.Postcode != null && EF.Functions.Like(p.Postcode, compact, "\\")) ||
                (p.City != null && EF.Functions.Like(p.City, pattern, "\\")))
            .OrderBy(p => p.LastName).ThenBy(p => p.FirstName)
            .Take(MaxPerKind)
            .Select(p => new PersonHit(p.Id, p.DisplayName, p.Email, p.Phone, p.City, p.DateOfBirth))
            .ToListAsync(ct);

        // A scoped manager searches ONLY families assigned to them; staff
        // who see everything search all families.
        Families = await db.Families.AsNoTracking()
            .Where(f => scope.SeesAll || (scope.AccountManagerId != null && f.AccountManagerId == scope.AccountManagerId))
            .Where(f => EF.Functions.Like(f.Name, pattern, "\\") ||
                f.Members.Any(m => EF.Functions.Like(m.Person.DisplayName, pattern, "\\")))
            .OrderBy(f => f.Name)
            .Take(MaxPerKind)
            .Select(f => new FamilyHit(f.Id, f.Name, f.Members.Count))
            .ToListAsync(ct);

        // Other roles skip this query entirely, so Managers stays the empty list from the
        // constructor and adds nothing to Total.
        if (User.IsInRole("Owner") || User.IsInRole("Admin"))
        {
            Managers = await db.AccountManagers.AsNoTracking()
                .Where(m => EF.Functions.Like(m.DisplayName, pattern, "\\") ||
                    EF.Functions.Like(m.Email, pattern, "\\"))
                .OrderBy(m => m.DisplayName)
                .Take(MaxPerKind)
                .Select(m => new ManagerHit(m.Id, m.DisplayName, m.Email))
                .ToListAsync(ct);
        }

        return Finish();
    }

    // A single unambiguous company or person hit opens straight away.
    private IActionResult Finish()
    {
        // Redirects only when the whole result is exactly one row and that row is a company or
        // person. One family or manager hit alone, or one company plus anything else, still
        // renders the list.
        if (Total == 1 && Companies.Count == 1)
            return RedirectToPage("/Admin/Customers/Details", new { id = Companies[0].Id });
        if (Total == 1 && Persons.Count == 1)
            return RedirectToPage("/Admin/Persons/Details", new { id = Persons[0].Id });

        return Page();
    }

    public record CompanyHit(Guid Id, string Name, string? Reference, string? KvkNumber,
        string? City, CustomerStatus Status, LegalForm LegalForm);

    public record PersonHit(Guid Id, string Name, string? Email, string? Phone,
        string? City, DateOnly? DateOfBirth);

    public record FamilyHit(Guid Id, string Name, int Members);

    public record ManagerHit(Guid Id, string Name, string? Email);
}
