/*
 * Lets an admin view and change file upload limits, either for one customer (CustomerId) or, when
 * CustomerId is null, for the default rules. GET loads the customer, picks the rules in force and
 * fills the form, turning bytes into megabytes. POST cleans up the extension list, updates or
 * creates the row matching CustomerId, records an audit entry, then saves. A separate handler
 * deletes a customer's own row so the default applies again.
 */
using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.UploadRules;

[Authorize(Policy = "Admin")]
public class IndexModel(AppDbContext db, AuditLog audit, TimeProvider clock,
    IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>
    /// Bound on both GET and POST; null means the default rules.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public Guid? CustomerId { get; set; }

    [BindProperty]
    public InputModel Input { get; set; } = new();

    public Customer? Customer { get; private set; }
    public bool HasOwnRules { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        // Only owners see the default rules.
        if (CustomerId is null && !User.IsInRole("Owner"))
        {
            return Forbid();
        }
        if (!await LoadCustomerAsync())
        {
            return NotFound();
        }

        var policy = await CurrentPolicyAsync();
        // When the customer has no own row, the default row comes back with a null CustomerId, so
        // this is false.
        HasOwnRules = CustomerId is not null && policy.CustomerId == CustomerId;
        // Integer division rounds down, e.g. 5,500,000 bytes / 1,048,576 shows as 5 MB.
        Input = new InputModel
        {
            MaxFileMegabytes = policy.MaxFileBytes / (1024 * 1024),
            AllowedExtensions = policy.AllowedExtensions.Replace(",", ", "),
            MaxFilesPerDay = policy.MaxFilesPerDay
        };
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (CustomerId is null && !User.IsInRole("Owner"))
        {
            return Forbid();
        }
        if (CustomerId is not null && !await LoadCustomerAsync())
        {
            return NotFound();
        }
        // Re-renders with the posted values; Customer was already loaded above for a customer
        // page.
        if (!ModelState.IsValid)
        {
            return Page();
        }

        // Example: " .PDF, docx,, j-pg, ." gives ["pdf", "docx"]: entries are trimmed, one leading
        // dot is stripped, case is lowered, and "j-pg" and the lone dot are dropped.
        var extensions = Input.AllowedExtensions
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.TrimStart('.').ToLowerInvariant())
            .Where(x => x != "" && x.All(char.IsAsciiLetterOrDigit))
            .ToList();
        // Reached when every entry was dropped, not only when the field is blank.
        if (extensions.Count == 0)
        {
            ModelState.AddModelError(nameof(Input.AllowedExtensions),
                L["List at least one file type, like \"pdf, docx, jpg\"."]);
            return Page();
        }

        var attachTo = CustomerId;
        // With attachTo null this matches the default row; SingleOrDefaultAsync throws if more
        // than one row matches.
        var policy = await db.UploadPolicies
            .SingleOrDefaultAsync(p => p.CustomerId == attachTo);
        var isNew = policy is null;
        policy ??= new UploadPolicy { CustomerId = CustomerId };
        // Computed as long because MaxFileMegabytes is long: 256000 MB becomes 268,435,456,000
        // bytes.
        policy.MaxFileBytes = Input.MaxFileMegabytes * 1024 * 1024;
        // Duplicates are removed after lowercasing, so "pdf, PDF" is stored as "pdf"; stored
        // without spaces, which GET adds back for display.
        policy.AllowedExtensions = string.Join(",", extensions.Distinct());
        policy.MaxFilesPerDay = Input.MaxFilesPerDay;
        policy.UpdatedAt = clock.GetUtcNow();
        // A row that was found is tracked, so SaveChangesAsync updates it; only a new row needs
        // Add.
        if (isNew)
        {
            db.UploadPolicies.Add(policy);
        }

        audit.Add("upload_rules.changed", CustomerId, "UploadPolicy",
            policy.Id.ToString(), new
            {
                policy.CustomerId,
                policy.MaxFileBytes,
                policy.AllowedExtensions,
                policy.MaxFilesPerDay
            });
        await db.SaveChangesAsync();

        TempData["Message"] = L["Upload rules saved."].Value;
        // The default rules belong to no customer: back to this page.
        return CustomerId is null ? RedirectToPage() : RedirectToPage("/Admin/Customers/Details", new { id = CustomerId });
    }

    // Drop the customer's own rules so the portal falls back to the
    // default again.
    public async Task<IActionResult> OnPostUseDefaultAsync()
    {
        // A null CustomerId also gives NotFound, so the default rules cannot be removed.
        if (CustomerId is null || !await LoadCustomerAsync())
        {
            return NotFound();
        }

        var policy = await db.UploadPolicies
            .SingleOrDefaultAsync(p => p.CustomerId == CustomerId);
        // If the customer had no own row, nothing is removed, audited or saved, but the message
        // below is still shown.
        if (policy is not null)
        {
            db.UploadPolicies.Remove(policy);
            audit.Add("upload_rules.changed", CustomerId, "UploadPolicy",
                policy.Id.ToString(), new { UseDefault = true });
            await db.SaveChangesAsync();
        }

        TempData["Message"] = L["This customer now uses the default upload rules."].Value;
        return RedirectToPage("/Admin/Customers/Details", new { id = CustomerId });
    }

    // True when no customer is asked for, or the customer exists.
    private async Task<bool> LoadCustomerAsync()
    {
        if (CustomerId is null)
        {
            return true;
        }
        Customer = await db.Customers.AsNoTracking()
            .SingleOrDefaultAsync(c => c.Id == CustomerId);
        return Customer is not null;
    }

    // The rules in force: the customer's own row, or the defaults.
    private async Task<UploadPolicy> CurrentPolicyAsync()
    {
        var customers = CustomerId is null
            ? null
            : await db.UploadPolicies.AsNoTracking()
                .SingleOrDefaultAsync(p => p.CustomerId == CustomerId);
        // SingleAsync throws if there is no default row or more than one.
        return customers
            ?? await db.UploadPolicies.AsNoTracking().SingleAsync(p => p.CustomerId == null);
    }

    public class InputModel
    {
        /// <summary>
        /// 1 to 256000 megabytes.
        /// </summary>
        [Range(1, 256000), Display(Name = "Largest file (MB)")]
        public long MaxFileMegabytes { get; set; }

        [Required, StringLength(2000),
         Display(Name = "Allowed file types")]
        public string AllowedExtensions { get; set; } = "";

        /// <summary>
        /// Range does not reject null, so an empty field is valid and stored as null.
        /// </summary>
        [Range(1, 100000), Display(Name = "Files per day (empty = no limit)")]
        public int? MaxFilesPerDay { get; set; }
    }
}
