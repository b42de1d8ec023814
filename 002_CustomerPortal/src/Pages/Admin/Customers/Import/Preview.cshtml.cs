/*
 * Runs a dry-run preview of an uploaded customer import and, on post, performs the import and
 * stores its result. Both handlers first call LoadAsync, which finds the session for this Id and
 * the signed-in user, reads its file and sets FileName and Mapping. If the session or file is
 * missing, the user is sent to Index with an error. GET only builds a plan. POST imports and, when
 * a result comes back, saves it with the sheet headers and redirects to the Result page.
 */
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services.Imports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Customers.Import;

/// <summary>The dry run, then the import.</summary>
[Authorize(Policy = "Admin")]
public class PreviewModel(
    AppDbContext db,
    ImportStore store,
    CompanyImporter importer,
    IStringLocalizer<SharedResource> L)
    : PageModel
{
    [BindProperty(SupportsGet = true)] public Guid Id { get; set; }
    public string FileName { get; private set; } = "";
    public ImportMapping Mapping { get; private set; } = new();
    public ImportPlan Plan { get; private set; } = new();

    public async Task<IActionResult> OnGetAsync()
    {
        var loaded = await LoadAsync();
        if (loaded == null) return Expired();

        // Mapping was set by LoadAsync just above, so the plan always uses the saved mapping. The
        // plan is rebuilt on every GET.
        Plan = await importer.PlanAsync(loaded.Value.File, Mapping, HttpContext.RequestAborted);
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var loaded = await LoadAsync();
        if (loaded == null) return Expired();

        var me = CurrentUserId;
        // The display name comes from the user's row if there is one, then the identity name, then
        // an empty string, so `by` is never null.
        var by = await db.Users.AsNoTracking()
                     .Where(u => u.Id == me)
                     .Select(u => u.DisplayName)
                     .SingleOrDefaultAsync()
                 ?? User.Identity?.Name
                 ?? "";

        var (plan, result) = await importer.ImportAsync(loaded.Value.File, Mapping,
            loaded.Value.Session.FileName, me, by, HttpContext.RequestAborted);

        // With no result, the preview is shown again with the returned plan. Nothing is saved, so
        // the session stays usable.
        if (result == null)
        {
            Plan = plan;
            return Page();
        }

        // The headers are needed by the result page and are saved with the result.
        var sheet = loaded.Value.File.Sheets[Mapping.Sheet];
        result.Headers = importer.Headers(sheet, Mapping.HasHeader);
        await store.SaveResultAsync(loaded.Value.Session, result, HttpContext.RequestAborted);

        return RedirectToPage("Result", new { id = Id });
    }

    /// <summary>
    /// Guid.Parse throws if the NameIdentifier claim is absent or is not a GUID.
    /// </summary>
    private Guid CurrentUserId => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    private IActionResult Expired()
    {
        TempData["Error"] = L["This import has expired or was already done. Upload the file again."].Value;
        return RedirectToPage("Index");
    }

    /// <summary>
    /// The session is looked up by both Id and the current user. Another user's Id gives null and
    /// ends in Expired. This method sets FileName and Mapping as side effects, so it must run
    /// before either is used.
    /// </summary>
    private async Task<(ImportSession Session, ImportFile File)?> LoadAsync()
    {
        var session = await store.GetAsync(Id, CurrentUserId, HttpContext.RequestAborted);
        var file = session == null ? null : store.ReadFile(session);
        if (session == null || file == null) return null;

        FileName = session.FileName;
        // A session with no stored mapping gets a default ImportMapping.
        Mapping = ImportStore.ReadMapping(session) ?? new ImportMapping();
        return (session, file);
    }
}
