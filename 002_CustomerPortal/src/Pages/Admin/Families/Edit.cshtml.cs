/*
 * Creates, edits and deletes a family record from an admin Razor page. GET copies the stored
 * family into Input when Id is given and returns 404 if it is missing; otherwise it shows an empty
 * form. POST validates the form, checks the trimmed name against existing names, then creates or
 * renames through FamilyService. It then sets advisor and notes on the returned entity and saves
 * them with UpdateAsync. LoadAsync fills the advisor list on every path that renders the page, and
 * it reads Input, so it has to run after Input is set.
 */
using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Families;

public class EditModel : PageModel
{
    private readonly AppDbContext db;
    private readonly FamilyService families;
    private readonly IStringLocalizer<SharedResource> L;

    public EditModel(AppDbContext db, FamilyService families, IStringLocalizer<SharedResource> L)
    {
        this.db = db;
        this.families = families;
        this.L = L;
        Input = new InputModel();
        AccountManagers = [];
    }

    [BindProperty(SupportsGet = true)]
    public Guid? Id { get; set; }

    [BindProperty]
    public InputModel Input { get; set; }

    public List<SelectListItem> AccountManagers { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        if (Id is not null)
        {
            var c = await db.Families.AsNoTracking().SingleOrDefaultAsync(f => f.Id == Id);
            if (c is null)
            {
                return NotFound();
            }

            Input = new InputModel { Name = c.Name, AccountManagerId = c.AccountManagerId, Notes = c.Notes };
        }

        await LoadAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // This runs before validation so the page that is shown again on any error still has its
        // advisor list. Input is already bound at this point, so the selected advisor is included.
        await LoadAsync();
        if (!ModelState.IsValid)
        {
            return Page();
        }

        // Required has already rejected null, empty and whitespace-only names, so the trimmed
        // value is not empty. For example, "  Smith " is checked and stored as "Smith".
        var name = Input.Name.Trim();

        // The family name is unique — refuse to create or rename onto a name already in use.
        var clash = await families.NameInUseAsync(name, Id);
        if (clash)
        {
            ModelState.AddModelError("Input.Name", L["A family with this name already exists"]);
            return Page();
        }

        Family? detail;
        if (Id is null)
        {
            detail = await families.CreateAsync(name);
        }
        else
        {
            detail = await families.RenameAsync(Id.Value, name);
        }

        // A null result sends the user back to the list with a message, and advisor and notes are
        // not saved.
        if (detail is null)
        {
            TempData["Message"] = L["That family name is already in use"].Value;
            return RedirectToPage("Index");
        }

        detail.AccountManagerId = Input.AccountManagerId;
        // Blank or whitespace-only notes are stored as null, not as an empty string.
        detail.Notes = string.IsNullOrWhiteSpace(Input.Notes) ? null : Input.Notes.Trim();
        await families.UpdateAsync(detail);

        // Id still holds the bound route value here, so null means the create branch ran.
        TempData["Message"] = Id is null
            ? L["Family {0} created", detail.Name].Value
            : L["Family {0} updated", detail.Name].Value;

        return RedirectToPage("Details", new { id = detail.Id });
    }

    public async Task<IActionResult> OnPostDeleteAsync()
    {
        // A missing Id and a false result from DeleteAsync both give 404.
        if (Id is null || !await families.DeleteAsync(Id.Value))
        {
            return NotFound();
        }

        TempData["Message"] = L["Family deleted. The persons and their relations stay."].Value;
        return RedirectToPage("Index");
    }

    private async Task LoadAsync()
    {
        // The Id match keeps an inactive advisor who is already assigned in the list, so the
        // select can still show the current choice. When AccountManagerId is null, only active
        // managers match.
        var items = await db.AccountManagers.AsNoTracking()
            .Where(m => m.IsActive || m.Id == Input.AccountManagerId)
            .OrderBy(m => m.DisplayName)
            .Select(m => new SelectListItem(m.DisplayName, m.Id.ToString()))
            .ToListAsync();
        AccountManagers = items.Alphabetical();
    }

    public class InputModel
    {
        [Required]
        [StringLength(200)]
        [Display(Name = "Family name")]
        public string Name { get; set; } = "";

        [Display(Name = "Advisor")]
        public Guid? AccountManagerId { get; set; }

        [StringLength(4000)]
        [Display(Name = "Internal notes (not visible to the customer)")]
        public string? Notes { get; set; }
    }
}
