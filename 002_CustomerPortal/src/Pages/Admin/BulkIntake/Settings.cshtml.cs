using CustomerPortal.Data;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.Recognition;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;

namespace CustomerPortal.Pages.Admin.BulkIntake;

/// <summary>
/// Document handling: which bucket each kind of file goes into. Owner only,
/// because every later decision reads these settings back.
/// </summary>
public class SettingsModel : PageModel
{
    private readonly BulkIntakeSettingsStore store;
    private readonly IStringLocalizer<SharedResource> L;
    public SettingsModel(BulkIntakeSettingsStore store, IStringLocalizer<SharedResource> L)
    {
        this.store = store;
        this.L = L;
    }

    [BindProperty, Range(1, 50), Display(Name = "Largest ZIP for a bulk intake (GB)")]
    public int MaxZipGigabytes { get; set; }

    /// <summary>How many files are read from disk at the same time, between 1 and 64.</summary>
    [BindProperty, Range(1, 64), Display(Name = "Files read at the same time")]
    public int? ParallelReads { get; set; }
    [BindProperty] public Dictionary<string, BulkBucket> Buckets { get; set; } = new();

    /// <summary>Which bucket employee annual statements go in.</summary>
    [BindProperty] public BulkBucket EmployeeAnnualStatements { get; set; } = BulkBucket.NotNeeded;

    /// <summary>Every kind of file that can be chosen, in the order the page lists them.</summary>
    public static IEnumerable<string> Kinds => DocumentTypes.All.Where(t => t != "other");

    public async Task<IActionResult> OnGetAsync()
    {
        // Checked in the handler as well as on post, since the page itself carries no role
        // attribute here.
        if (!User.IsInRole("Owner")) return Forbid();
        var s = await store.GetAsync();
        MaxZipGigabytes = s.MaxZipGigabytes;
        // Built from Kinds rather than stored keys, so a kind added later still shows with its
        // stored bucket.
        Buckets = Kinds.ToDictionary(t => t, s.BucketFor);
        EmployeeAnnualStatements = s.EmployeeAnnualStatementBucket;
        ParallelReads = s.ParallelReads;
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!User.IsInRole("Owner")) return Forbid();
        // Range checks failed: the form is shown again with the posted values and nothing is
        // saved.
        if (!ModelState.IsValid) return Page();

        // Kinds missing from the posted form count as Doubt, so they land in neither set; an
        // out-of-range statement bucket falls back to NotNeeded.
        var settings = new BulkIntakeSettings
        {
            MaxZipGigabytes = MaxZipGigabytes,
            ImportantTypes = Kinds.Where(t => Buckets.GetValueOrDefault(t, BulkBucket.Doubt) == BulkBucket.Important).ToHashSet(),
            NotNeededTypes = Kinds.Where(t => Buckets.GetValueOrDefault(t, BulkBucket.Doubt) == BulkBucket.NotNeeded).ToHashSet(),
            EmployeeAnnualStatementBucket = Enum.IsDefined(EmployeeAnnualStatements) ? EmployeeAnnualStatements : BulkBucket.NotNeeded,
            ParallelReads = ParallelReads
        };
        // The claim is assumed present for a signed-in owner; a missing or malformed value throws
        // here.
        var userId = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
        await store.SaveAsync(settings, userId);
        TempData["Message"] = L["Saved."].Value;
        // Redirect after post, so a refresh reloads the stored settings instead of posting again.
        return RedirectToPage();
    }
}
