/*
 * Lists document categories for the admin page. OnGetAsync reads every category row, sorted by
 * tab, sort order and name, and sorts each row into one of three tab lists in Groups. Only an
 * exact ACR or Emergency tab keeps its own list; every other row goes to Home. Groups starts with
 * all three keys, so the view can read any tab before or after a load. New receives the create
 * form's values on POST, and NewParentOptions starts as an empty list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using CustomerPortal.Data; // AppDbContext
using CustomerPortal.Services; // AuditLogger
using CustomerPortal.Services.Documents; // DocumentNumbering
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Documents
{
    /// <summary>
    /// Admin-only alias for Documents taxonomy.
    /// </summary>
    public class CategoryModel : PageModel
    {
        private readonly AppDbContext _db;
        private readonly AuditLogger _audit;
        public CategoryModel(AppDbContext db, AuditLogger audit) { _db = db; _audit = audit; }

        // Tabs we care about
        private static readonly string[] TabOrder = new[] { "Emergency", "Home", "ACR" };

        // What we render in each tab
        public class Vm
        {
            public int Id { get; set; }
            public string Name { get; set; } = "";
            public string? NameEs { get; set; }
            public string? Code { get; set; }
            public string? Type { get; set; }
            public string? Tab { get; set; }
            public string? Location { get; set; }
            public string? Icon { get; set; }
            public string? IconPath { get; set; }
            public int? IconVersion { get; set; }
            public int? ParentId { get; set; }
            public int? SortOrder { get; set; }
            public bool IsHiddenInMenu { get; set; }
            public bool IsActive { get; set; }
        }

        // Values posted by the create form
        public class NewCategoryInput
        {
            public string? Code { get; set; }
            public string? Title { get; set; }
            public string? Name { get; set; }
            public string? NameEs { get; set; }
            public string? Type { get; set; }
            public string? Tab { get; set; }
            public int? ParentId { get; set; }
            public int? SortOrder { get; set; }
            public bool IsHiddenInMenu { get; set; }
            public bool IsHidden { get; set; }
            public bool IsActive { get; set; }
        }

        /// <summary>
        /// Without SupportsGet, BindProperty fills New only from POST requests, so it stays at its
        /// defaults during OnGetAsync.
        /// </summary>
        [BindProperty]
        public NewCategoryInput New { get; set; } = new();

        public List<SelectListItem> NewParentOptions { get; set; } = new();

        /// <summary>
        /// Each TabOrder name is a key from construction, so the Groups[t] lookup in OnGetAsync
        /// always finds one of the three keys.
        /// </summary>
        public Dictionary<string, List<Vm>> Groups { get; set; } = TabOrder.ToDictionary(t => t, _ => new List<Vm>());

        public async Task OnGetAsync()
        {
            // Rows are added in this order, so each list keeps it. Home lists rows from folded
            // tabs in the database's order of Tab values, then by SortOrder and Name within each
            // tab.
            var rows = await _db.DocumentCategories
                .OrderBy(c => c.Tab)
                .ThenBy(c => c.SortOrder)
                .ThenBy(c => c.Name)
                .ToListAsync();

            // defaults
            foreach (var t in TabOrder) Groups[t] = new List<Vm>();

            // fill from DB
            foreach (var c in rows)
            {
                // A null, empty or whitespace Tab counts as Home.
                var t = string.IsNullOrWhiteSpace(c.Tab) ? "Home" : c.Tab!;
                // The comparison is case-sensitive, so a stored "acr" or "emergency" also lands in
                // Home.
                if (t != "ACR" && t != "Emergency") t = "Home"; // fold others into Home in this alias

                // Vm.Tab copies the stored value, not the folded bucket, so a row listed under
                // Home can still carry a different Tab.
                Groups[t].Add(new Vm
                {
                    Id = c.Id,
                    Name = c.Name,
                    NameEs = c.NameEs,
                    Code = c.Code,
                    Type = c.Type,
                    Tab = c.Tab,
                    Location = c.Location,
                    Icon = c.Icon,
                    IconPath = c.IconPath,
                    IconVersion = c.IconVersion,
                    ParentId = c.ParentId,
                    SortOrder = c.SortOrder,
                    IsHiddenInMenu = c.IsHiddenInMenu,
                    IsActive = c.IsActive
                });
            }
        }
    }
}
