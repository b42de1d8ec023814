/*
 * Backs an admin list of companies in the reporting structure, plus handlers that change a
 * company's kind and its certificate holders. The GET path limits customers to the user's staff
 * scope and can filter by a search term. It picks one page of ids ordered by folded name, then
 * validates that page as one graph. Each row joins the company's details, its people from the
 * graph and its issues. The POST handlers pass the work to CompanyGroups and redirect to the
 * customer details page at the company-structure anchor, or return NotFound when the service
 * reports no such target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Lists;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Structures;

[CompanyScope("companyId", "stakId")]
public class IndexModel(AppDbContext db, StructureValidation validation, CompanyGroups groups, IStringLocalizer<SharedResource> L, StaffScopes scopes) : PageModel
{
    [BindProperty(SupportsGet = true)] public string? Q { get; set; }
    /// <summary>
    /// Bound from the query key "fix" rather than the property name.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "fix")] public bool OnlyToFix { get; set; }
    [BindProperty(SupportsGet = true)] public int? Limit { get; set; }

    public List<Row> Rows { get; private set; } = [];
    public int Total { get; private set; }
    /// <summary>
    /// Page size used by both branches below, derived from the requested Limit by ListSearch.
    /// </summary>
    public int Shown => ListSearch.Limit(Limit);

    public async Task OnGetAsync()
    {
        var ct = HttpContext.RequestAborted;

        IQueryable<Customer> query = db.Customers.AsNoTracking();
        // Scope is applied before any filter, so the total and the search only ever cover
        // customers this user may see.
        query = StaffScopes.Customers(query, await scopes.ForAsync(User, ct));

        // Only what sits in the reporting structure: a private person belongs nowhere in it.
        var source = query.Where(c => c.Status != CustomerStatus.Archived
                                      && (c.Profile == null || c.Profile.LegalForm != LegalForm.PrivateIndividual));

        if (!string.IsNullOrWhiteSpace(Q))
        {
            var like = ListSearch.Pattern(Q!);
            // Keeps only ASCII digits, so "12-34 56" searches for "123456"; the KvK match below
            // needs at least four of them.
            var digits = new string(Q!.Where(char.IsAsciiDigit).ToArray());
            // A role whose EndDate is today still counts as current, because the test is EndDate
            // >= today.
            var today = DateOnly.FromDateTime(DateTime.UtcNow);

            source = source.Where(c =>
                EF.Functions.Like(AppDbContext.Fold(c.DisplayName), like, "\\")
                || (c.Profile != null && c.Profile.City != null && EF.Functions.Like(AppDbContext.Fold(c.Profile.City), like, "\\"))
                || (digits.Length >= 4 && c.Profile != null && c.Profile.KvkNumber != null && c.Profile.KvkNumber.Contains(digits))
                // find the company by whoever runs it
                || db.PersonCompanyRoles.Any(r => r.CustomerId == c.Id && (r.EndDate == null || r.EndDate >= today)
                                                  && EF.Functions.Like(AppDbContext.Fold(r.Person.DisplayName), like, "\\")));
        }

        List<Guid> ids;
        if (OnlyToFix)
        {
            // Judge over every company, or a page of them looks clean when the page itself is.
            var all = await source.Select(c => c.Id).ToListAsync(ct);
            // Every matching id is validated here, not just one page, so Total reflects every
            // company that needs fixing.
            var found = await validation.ManyAsync(all, ct: ct);

            // A company is kept if it has at least one issue above Advice; one with only advice,
            // or no entry at all, drops out.
            var toFix = found.Where(kv => kv.Value.Any(i => i.Severity != IssueSeverity.Advice)).Select(kv => kv.Key)
                .ToHashSet();
            source = source.Where(c => toFix.Contains(c.Id));

            // Materialises all matching ids, then counts and slices them in memory, so Total and
            // the page come from the same list.
            var matching = await source.OrderBy(c => AppDbContext.Fold(c.DisplayName)).Select(c => c.Id).ToListAsync(ct);
            Total = matching.Count;
            ids = matching.Take(Shown).ToList();
        }
        else
        {
            // Total counts every match, while ids holds only the first Shown of them by folded
            // name.
            Total = await source.CountAsync(ct);
            ids = await source.OrderBy(c => AppDbContext.Fold(c.DisplayName)).Take(Shown).Select(c => c.Id).ToListAsync(ct);
        }

        // Judged over the given companies as a whole, so a holder that sits beneath one of them counts.
        var graph = await validation.GraphAsync(ids, ct: ct);
        // Issues are keyed by company id; a company with no entry gets an empty list when its row
        // is built.
        var issues = StructureValidation.IssuesFrom(graph, ids, await validation.WithContactAsync(ids, ct));

        // Subsidiaries counts direct children only, those whose ParentCustomerId is this company.
        var companies = await db.Customers.AsNoTracking().Where(c => ids.Contains(c.Id)).Select(c => new
        {
            c.Id,
            c.DisplayName,
            c.ParentCustomerId,
            ParentName = c.ParentCustomer != null ? c.ParentCustomer.DisplayName : null,
            Form = c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown,
            City = c.Profile != null ? c.Profile.City : null,
            Kvk = c.Profile != null ? c.Profile.KvkNumber : null,
            Subsidiaries = db.Customers.Count(s => s.ParentCustomerId == c.Id)
        }).ToDictionaryAsync(c => c.Id, ct);

        var folder = StringComparer.CurrentCultureIgnoreCase;
        // Rows follow the order of ids, not the dictionary's order.
        foreach (var id in ids)
        {
            var c = companies[id];
            var key = StructureKeys.Company(id);
            // People are the graph's person-role edges pointing at this company whose source node
            // resolves. Owners, directors and shareholders come first, then the others, each group
            // sorted by name ignoring case.
            var people = graph.Edges.Where(e => e.To == key && e.Source == EdgeSource.PersonRole && graph.Find(e.From) != null)
                .Select(e => (graph.Find(e.From)!.Id!.Value, graph.Find(e.From)!.Name, e.Role, e.Percent))
                .OrderBy(p => p.Item3 is CompanyRole.Owner or CompanyRole.Director or CompanyRole.Shareholder ? 0 : 1)
                // What the register holds collates awkwardly, so the list is ordered by name.
                .ThenBy(p => p.Item2, folder)
                .ToList();
            Rows.Add(new Row(id, c.DisplayName, c.Form, c.City, c.Kvk, c.ParentCustomerId,
                c.ParentName, c.Subsidiaries, people, issues.GetValueOrDefault(id) ?? []));
        }
    }

    public async Task<IActionResult> OnPostKindAsync(Guid companyId, StructureKind kind)
    {
        // A false result from the service is answered with NotFound rather than a redirect.
        if (!await groups.SetKindAsync(companyId, kind, HttpContext.RequestAborted))
        {
            return NotFound();
        }

        return Redirect(Url.Page("/Admin/Customers/Details", null, new { id = companyId }, null, null, "company-structure")!);
    }

    /// <summary>Who a holding company's share is in. The share decides what counts towards the group; an empty one is saved as before.</summary>
    public async Task<IActionResult> OnPostCertificateHolderAsync(Guid stakId, Guid holderId, string? share)
    {
        // An unparsable share stores an error for the next request and still redirects, so nothing
        // is saved.
        if (!CompanyGroups.TryParseShare(share, out var parsed))
        {
            TempData["Error"] = L["The share must be a number from 0 to 100, with at most two decimals."].Value;
        }
        else
        {
            var result = await groups.SetCertificateHolderAsync(stakId, holderId, parsed, HttpContext.RequestAborted);
            if (result != null)
            {
                // The service reports a missing company with this exact message. Any other message
                // is localised and shown as an error after the redirect.
                if (result == "Company not found.")
                {
                    return NotFound();
                }

                TempData["Error"] = L[result].Value;
            }
        }

        return Redirect(Url.Page("/Admin/Customers/Details", null, new { id = stakId }, null, null, "company-structure")!);
    }

    public async Task<IActionResult> OnPostRemoveCertificateHolderAsync(Guid stakId, Guid holderId)
    {
        if (!await groups.RemoveCertificateHolderAsync(stakId, holderId, HttpContext.RequestAborted))
        {
            return NotFound();
        }

        return Redirect(Url.Page("/Admin/Customers/Details", null, new { id = stakId }, null, null, "company-structure")!);
    }

    /// <summary>
    /// The label for a role depends on the company's legal form and is then localised.
    /// </summary>
    public string RoleName(CompanyRole role, LegalForm form) => L[StructureRoles.Name(role, form)].Value;

    public sealed record Row(Guid Id, string Name, LegalForm Form, string? City, string? Kvk, Guid? ParentId, string? ParentName,
        int Subsidiaries, List<(Guid Id, string Name, CompanyRole Role, decimal? Percent)> People, List<StructureIssue> Issues)
    {
        /// <summary>
        /// Per-row counts of illegal and missing issues, each severity counted separately.
        /// </summary>
        public int Illegal => Issues.Count(i => i.Severity == IssueSeverity.Illegal);
        public int Missing => Issues.Count(i => i.Severity == IssueSeverity.Missing);
    }
}
