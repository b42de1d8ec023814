/*
 * Backs an admin page that lists document numbers and lets an admin change them. GET loads all
 * rows ordered by number, can ask DocumentNumbering for a renumbering preview, and fills Input
 * either from the row named by Edit or for a new row. The post handlers save, delete, swap a row
 * with its neighbour, or renumber alphabetically through DocumentNumbering. Each records the
 * change in the AuditLog and then redirects back to the list. Save, delete and move call
 * DocumentNumbering.Reset only after their database save has succeeded.
 */
using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Documents;
using CustomerPortal.Services.Recognition;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.DocumentNumbers;

/// <summary>
/// Administration of the numbers for uploaded documents
/// (<see cref="DocumentNumber"/>): adding, editing, deleting, moving and
/// renumbering them alphabetically. Every change is written to the audit log.
/// </summary>
[Authorize(Policy = "Admin")]
public class IndexModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly AuditLog _audit;
    private readonly TimeProvider _clock;
    private readonly DocumentNumbering _numbering;
    private readonly IStringLocalizer<SharedResource> L;

    public IndexModel(AppDbContext db, AuditLog audit, TimeProvider clock,
        DocumentNumbering numbering, IStringLocalizer<SharedResource> L)
    {
        _db = db;
        _audit = audit;
        _clock = clock;
        _numbering = numbering;
        this.L = L;
        // Input is set here so it is never null before binding or a handler replaces it.
        Input = new InputModel();
    }

    public List<DocumentNumber> Numbers { get; private set; } = new();

    /// <summary>The row open for editing.</summary>
    [BindProperty(SupportsGet = true)]
    public Guid? Edit { get; set; }

    [BindProperty]
    public InputModel Input { get; set; }

    /// <summary>Whether the page shows the renumbering preview.</summary>
    [BindProperty(SupportsGet = true)]
    public bool Renumber { get; set; }

    /// <summary>The rows whose number a renumbering would change.</summary>
    public IReadOnlyList<RenumberRow>? Preview { get; private set; }

    /// <summary>
    /// The list is loaded first because both the edit lookup and the suggested number come from
    /// Numbers rather than from a separate query.
    /// </summary>
    public async Task<IActionResult> OnGetAsync()
    {
        await LoadAsync();
        if (Renumber)
            Preview = await _numbering.RenumberPreviewAsync(HttpContext.RequestAborted);
        // With an Edit id the form is filled from that row, and an id not in the list gives 404.
        // Without one, the suggested number is the highest plus one: numbers 1, 2 and 5 give 6,
        // and an empty table gives 1.
        if (Edit is { } id)
        {
            var n = Numbers.FirstOrDefault(x => x.Id == id);
            if (n is null)
                return NotFound();
            Input = new InputModel
            {
                Number = n.Number,
                Name = n.Name,
                NameEn = n.NameEn,
                DocumentType = n.DocumentType,
                Category = n.Category,
                Active = n.Active,
                Description = n.Description,
            };
        }
        else
        {
            // A new row is offered with the number after the highest one.
            Input = new InputModel { Number = Numbers.Count == 0 ? 1 : Numbers.Max(n => n.Number) + 1 };
        }
        return Page();
    }

    public async Task<IActionResult> OnPostSaveAsync()
    {
        // Text is trimmed and blank optional fields become null before any check, so a value of
        // only spaces counts as absent. Name becomes an empty string instead of null.
        Input.Name = Input.Name?.Trim() ?? "";
        Input.NameEn = string.IsNullOrWhiteSpace(Input.NameEn) ? null : Input.NameEn.Trim();
        Input.Description = string.IsNullOrWhiteSpace(Input.Description) ? null : Input.Description.Trim();
        Input.DocumentType = string.IsNullOrWhiteSpace(Input.DocumentType)
            ? null
            : Input.DocumentType;
        Input.Category = string.IsNullOrWhiteSpace(Input.Category)
            ? null
            : Input.Category;
        if (Input.DocumentType is not null)
        {
            // The value "other" is refused even when DocumentTypes.All lists it, so a type saved
            // here is either a specific listed one or none.
            if (Input.DocumentType == "other"
                || !DocumentTypes.All.Contains(Input.DocumentType))
            {
                ModelState.AddModelError(nameof(Input) + "." + nameof(InputModel.DocumentType),
                    L["Unknown document type."]);
            }
        }
        if (Input.Category is not null && !DocumentCategories.IsKnown(Input.Category))
            ModelState.AddModelError(nameof(Input) + "." + nameof(InputModel.Category), L["Unknown kind of document."]);
        // This is checked after normalisation, so at least one value must be left. A blank type
        // with a known category passes; both blank fails.
        if (Input.DocumentType is null && Input.Category is null)
        {
            ModelState.AddModelError(nameof(Input) + "." + nameof(InputModel.DocumentType),
                L["Choose a recognised document type, a kind of document, or both."]);
        }

        DocumentNumber? row = null;
        // When editing, the row is loaded tracked so the assignments below update it. An id that
        // no longer exists gives 404 before any validation errors are shown.
        if (Edit is { } id)
        {
            row = await _db.DocumentNumbers.SingleOrDefaultAsync(x => x.Id == id);
            if (row is null)
                return NotFound();
        }
        // The edited row is left out of the uniqueness check, so saving a row with its own
        // unchanged number is not a clash. Any other row already holding Input.Number is.
        if (await _db.DocumentNumbers.AnyAsync(x => x.Number == Input.Number && x.Id != (row == null ? Guid.Empty : row.Id)))
            ModelState.AddModelError(nameof(Input) + "." + nameof(InputModel.Number), L["Number {0} is already used.", Input.Number]);

        // Numbers is not kept between requests, so it is reloaded before the page is shown again
        // with the posted Input and its errors. Nothing is written to the database.
        if (!ModelState.IsValid)
        {
            await LoadAsync();
            return Page();
        }

        // The before-image is taken before the fields are overwritten. For a new row it stays
        // null, so the audit entry has only an after state.
        var old = row is null ? null : Snapshot(row);
        if (row is null)
        {
            row = new DocumentNumber { Id = Guid.NewGuid() };
            _db.DocumentNumbers.Add(row);
        }
        row.Number = Input.Number;
        row.Name = Input.Name;
        row.NameEn = Input.NameEn;
        row.DocumentType = Input.DocumentType;
        row.Category = Input.Category;
        row.Active = Input.Active;
        row.Description = Input.Description;
        row.UpdatedAt = _clock.GetUtcNow();

        // If SaveChangesAsync throws, the exception ends the handler before Reset and the redirect
        // are reached.
        _audit.Add("document_numbers.changed", null, "DocumentNumber", row.Id.ToString(),
            new { before = old, after = Snapshot(row) });
        await _db.SaveChangesAsync();
        _numbering.Reset();

        // .Value stores plain text, which survives the redirect in TempData. Because the page
        // redirects, reloading it does not post the form again.
        TempData["Message"] = L["Document number {0} saved.", row.Number].Value;
        return RedirectToPage(new { Edit = (Guid?)null });
    }

    public async Task<IActionResult> OnPostDeleteAsync(Guid id)
    {
        var n = await _db.DocumentNumbers.SingleOrDefaultAsync(x => x.Id == id);
        if (n is null)
            return NotFound();
        _db.DocumentNumbers.Remove(n);
        _audit.Add("document_numbers.changed", null, "DocumentNumber", n.Id.ToString(),
            new { before = Snapshot(n), after = (object?)null });
        await _db.SaveChangesAsync();
        _numbering.Reset();
        TempData["Message"] = L["Document number {0} deleted.", n.Number].Value;
        return RedirectToPage(new { Edit = (Guid?)null });
    }

    /// <summary>
    /// Renumbers the rows in the alphabetical order of their names.
    /// </summary>
    public async Task<IActionResult> OnPostRenumberAsync()
    {
        // DocumentNumbering receives the audit log and one timestamp for the whole run, and
        // returns how many numbers changed. A result of zero selects the already-in-order message.
        var changed = await _numbering.RenumberAlphabeticallyAsync(_audit, _clock.GetUtcNow(),
            HttpContext.RequestAborted);
        TempData["Message"] = changed == 0
            ? L["The numbers were already in alphabetical order."].Value
            : L["Renumbered alphabetically: {0} number(s) changed.", changed].Value;
        // Renumber is cleared so the page shown after the redirect leaves preview mode.
        return RedirectToPage(new { Edit = (Guid?)null, Renumber = (bool?)null });
    }

    /// <summary>
    /// Moves a number up or down by swapping it with its neighbour. The
    /// number is unique, so the swap goes through a holding value within one
    /// transaction.
    /// </summary>
    public async Task<IActionResult> OnPostMoveAsync(Guid id, bool up)
    {
        // Rows are read in number order, so the neighbour is the adjacent index rather than the
        // number plus or minus one. With numbers 3, 7 and 9, moving 7 up swaps it with 3.
        var all = await _db.DocumentNumbers.OrderBy(x => x.Number).ToListAsync();
        var i = all.FindIndex(x => x.Id == id);
        if (i < 0)
            return NotFound();
        var j = up ? i - 1 : i + 1;
        if (j < 0 || j >= all.Count)
        {
            // Already at the top or at the bottom.
            return RedirectToPage(new { Edit = (Guid?)null });
        }
        var a = all[i];
        var b = all[j];
        var oldA = a.Number;
        var oldB = b.Number;
        // All three saves share one transaction. If one of them throws, CommitAsync is never
        // reached and disposing the transaction rolls back the earlier saves.
        await using var tx = await _db.Database.BeginTransactionAsync();
        // Move one out of the way first, because the number is unique.
        a.Number = 0;
        // 0 serves as the holding value and lies below the form's 1 to 9999 range. For a = 7 and b
        // = 3: a is set to 0 and saved, b takes 7 and is saved, then a takes 3.
        await _db.SaveChangesAsync();
        b.Number = oldA;
        await _db.SaveChangesAsync();
        a.Number = oldB;
        // Both rows get the same timestamp. The audit entry is keyed by a and names both rows
        // together with a's old and new number.
        a.UpdatedAt = b.UpdatedAt = _clock.GetUtcNow();
        _audit.Add("document_numbers.changed", null, "DocumentNumber", a.Id.ToString(),
            new { a = a.Name, from = oldA, to = oldB, with = b.Name });
        await _db.SaveChangesAsync();
        await tx.CommitAsync();
        _numbering.Reset();
        return RedirectToPage(new { Edit = (Guid?)null });
    }

    /// <summary>
    /// Builds an anonymous copy of the editable fields, which serves as the before and after images
    /// in the audit log. Id and UpdatedAt are not included.
    /// </summary>
    private static object Snapshot(DocumentNumber n) => new
    {
        n.Number, n.Name, n.NameEn, n.DocumentType, n.Category, n.Active, n.Description,
    };

    /// <summary>
    /// AsNoTracking is used because this list is only displayed; the handlers load again, tracked,
    /// any row they change.
    /// </summary>
    private async Task LoadAsync() =>
        Numbers = await _db.DocumentNumbers.AsNoTracking().OrderBy(n => n.Number).ToListAsync();

    public class InputModel
    {
        [Range(1, 9999), Display(Name = "Number")]
        public int Number { get; set; }

        [Required, StringLength(100), Display(Name = "Name (Dutch)")]
        public string Name { get; set; } = "";

        [StringLength(100), Display(Name = "Name (English, optional)")]
        public string? NameEn { get; set; }

        [Display(Name = "Recognised document type")]
        public string? DocumentType { get; set; }

        /// <summary>
        /// What kind of document a number is. May be chosen in addition to a
        /// recognised <see cref="DocumentType"/>.
        /// </summary>
        [Display(Name = "Kind of document")]
        public string? Category { get; set; }

        /// <summary>
        /// Defaults to true, so a new row offered by OnGetAsync starts out active.
        /// </summary>
        [Display(Name = "Active")]
        public bool Active { get; set; } = true;

        [StringLength(500), Display(Name = "Description (optional)")]
        public string? Description { get; set; }
    }
}
