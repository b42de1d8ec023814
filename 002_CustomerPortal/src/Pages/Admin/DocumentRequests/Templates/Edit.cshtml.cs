/*
 * Admin page for creating, editing and deleting document request templates. GET optionally loads a
 * template by Id into the TemplateInput form: stored items become editable text, and InUse records
 * whether schedules reference the template. POST parses that text back into items and validates
 * the count, keys and enum values. It then writes every field onto a loaded or newly added entity
 * and logs an audit entry only when the serialized snapshot differs. Delete refuses while any
 * schedule references the template; otherwise it removes the template and logs its final snapshot.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.DocumentRequests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.DocumentRequests.Templates;

[Authorize(Policy = "Admin")]
public class EditModel(AppDbContext db, AuditLog audit, TimeProvider clock, IStringLocalizer<SharedResource> L)
    : PageModel
{
    [BindProperty(SupportsGet = true)]
    public Guid? Id { get; set; }

    [BindProperty]
    public TemplateInput Input { get; set; } = new();

    /// <summary>True when recurring requests already use this template — deleting it then fails.</summary>
    public bool InUse { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        // With no Id the page shows an empty form with TemplateInput defaults, which is the create
        // case.
        if (Id is { } id)
        {
            var template = await db.DocumentRequestTemplates.AsNoTracking()
                .SingleOrDefaultAsync(x => x.Id == id);
            if (template is null) return NotFound();
            var applies = RequestTemplates.ClientTypes(template);
            Input = new TemplateInput
            {
                Name = template.Name,
                Description = template.Description,
                Items = RequestTemplates.ToText(RequestTemplates.Items(template)),
                DefaultDueDays = template.DefaultDueDays,
                PeriodKind = template.PeriodKind,
                LegalForms = applies.LegalForms,
                Employer = applies.Employer,
                Landlord = applies.Landlord,
                Zzp = applies.Zzp,
                IsActive = template.IsActive
            };
            // Only informs the view; OnPostDeleteAsync checks the schedules again itself.
            InUse = await db.DocumentRequestSchedules.AnyAsync(s => s.TemplateId == id);
        }

        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // Parsed first so the count checks can use it; the same list is later serialized into
        // ItemsJson.
        var items = RequestTemplates.ParseText(Input.Items);
        // Skipped when model binding already reported an error, so an empty field does not also
        // get this message on top of the [Required] one.
        if (ModelState.IsValid && items.Count == 0)
            ModelState.AddModelError("Input.Items", L["Enter at least one document."]);
        if (items.Count > 30)
            ModelState.AddModelError("Input.Items",
                L["Ask for at most {0} documents at once.", 30]);
        // Splits the raw text again by line and by '|' to reach the third field, e.g. "a|b|x"
        // gives "x". Each non-blank one that NormalizeKey rejects (returns null) is listed in the
        // error.
        var badKeys = (Input.Items ?? "").Split('\n')
            .Select(l => l.Split('|'))
            .Where(p => p.Length > 2 && p[2].Trim().Length > 0 && RequestTemplates.NormalizeKey(p[2]) is null)
            .Select(p => p[2].Trim())
            .ToList();
        if (badKeys.Count > 0)
            ModelState.AddModelError("Input.Items",
                L["A key uses lower case letters, digits, dots and dashes only, e.g. home.woz: {0}",
                    string.Join(", ", badKeys)]);
        // Undefined enum values get a 400 response instead of a form error. This runs before the
        // IsValid check, so it applies even when other errors exist.
        if (!Enum.IsDefined(Input.PeriodKind) || Input.LegalForms.Any(f => !Enum.IsDefined(f)))
            return BadRequest();
        // Nothing has been loaded or added to the context yet, so re-rendering here leaves no
        // pending changes.
        if (!ModelState.IsValid) return Page();

        var now = clock.GetUtcNow();
        string? before = null;
        DocumentRequestTemplate template;
        if (Id is { } id)
        {
            var loaded = await db.DocumentRequestTemplates.SingleOrDefaultAsync(x => x.Id == id);
            if (loaded is null) return NotFound();
            template = loaded;
            // Captured before the fields are overwritten. For new templates before stays null,
            // which picks the "created" audit event below.
            before = Snapshot(template);
        }
        else
        {
            // Only added to the context here; nothing is stored until SaveChangesAsync.
            template = new DocumentRequestTemplate { Id = Guid.NewGuid(), CreatedAt = now };
            db.DocumentRequestTemplates.Add(template);
        }

        template.Name = Input.Name.Trim();
        // Blank or whitespace-only descriptions are stored as null.
        template.Description = string.IsNullOrWhiteSpace(Input.Description) ? null : Input.Description.Trim();
        template.ItemsJson = RequestTemplates.ItemsToJson(items);
        template.DefaultDueDays = Input.DefaultDueDays;
        template.PeriodKind = Input.PeriodKind;
        // Duplicate legal forms are removed before serializing; an empty list is kept as empty.
        template.ClientTypesJson = new RequestClientTypes
        {
            LegalForms = Input.LegalForms.Distinct().ToList(),
            Employer = Input.Employer,
            Landlord = Input.Landlord,
            Zzp = Input.Zzp
        }.ToJson();
        template.IsActive = Input.IsActive;
        template.UpdatedAt = now;
        template.UpdatedByName = User.Identity?.Name;
        var after = Snapshot(template);
        // Equal snapshots mean no audit entry is written, although UpdatedAt and UpdatedByName
        // still change on save.
        if (before != after)
            audit.Add(before is null ? "docrequest.template_created" : "docrequest.template_changed", null,
                "DocumentRequestTemplate", template.Id.ToString(),
                new { template.Name, Before = before, After = after });
        await db.SaveChangesAsync();
        TempData["Message"] = L["Template {0} saved.", template.Name].Value;
        return RedirectToPage("Index");
    }

    public async Task<IActionResult> OnPostDeleteAsync()
    {
        // When Id is null no row matches, so the result is NotFound.
        var template = await db.DocumentRequestTemplates.SingleOrDefaultAsync(x => x.Id == Id);
        if (template is null) return NotFound();
        // Checked at delete time because schedules may have been added since the page was
        // rendered.
        if (await db.DocumentRequestSchedules.AnyAsync(s => s.TemplateId == template.Id))
        {
            TempData["Error"] = L["Recurring requests use this template. Make it inactive instead."].Value;
            // Goes back to this edit page for the same template instead of the index.
            return RedirectToPage(new { id = template.Id });
        }

        db.DocumentRequestTemplates.Remove(template);
        audit.Add("docrequest.template_deleted", null, "DocumentRequestTemplate", template.Id.ToString(),
            new { template.Name, Snapshot = Snapshot(template) });
        await db.SaveChangesAsync();
        TempData["Message"] = L["Template {0} deleted.", template.Name].Value;
        return RedirectToPage("Index");
    }

    /// <summary>Audit-relevant content of a template, for change detection and history.</summary>
    private static string Snapshot(DocumentRequestTemplate t) => JsonSerializer.Serialize(new
    {
        t.Name, t.Description, t.DefaultDueDays, Period = t.PeriodKind.ToString(), t.IsActive,
        t.ClientTypesJson, t.ItemsJson
    });

    /// <summary>
    /// Form model bound on POST. Items holds the documents as text in the format read by
    /// RequestTemplates.ParseText.
    /// </summary>
    public class TemplateInput
    {
        [Required, StringLength(200), Display(Name = "Name")]
        public string Name { get; set; } = "";

        [StringLength(1000), Display(Name = "Description (for staff)")]
        public string? Description { get; set; }

        /// <summary>
        /// The 20,000-character limit is separate from the 30-item limit checked in OnPostAsync.
        /// </summary>
        [Required, StringLength(20_000), Display(Name = "Documents")]
        public string Items { get; set; } = "";

        /// <summary>
        /// An empty field binds to null, which [Range] accepts.
        /// </summary>
        [Range(0, 365), Display(Name = "Due after (days)")]
        public int? DefaultDueDays { get; set; }

        [Display(Name = "Period")]
        public RequestPeriodKind PeriodKind { get; set; } = RequestPeriodKind.Year;

        /// <summary>Legal forms this template applies to; empty means any.</summary>
        public List<LegalForm> LegalForms { get; set; } = [];

        [Display(Name = "Employer (has staff)")]
        public bool Employer { get; set; }

        [Display(Name = "Landlord")]
        public bool Landlord { get; set; }

        [Display(Name = "ZZP (self-employed without staff)")]
        public bool Zzp { get; set; }

        [Display(Name = "Active (can be chosen)")]
        public bool IsActive { get; set; } = true;
    }
}
