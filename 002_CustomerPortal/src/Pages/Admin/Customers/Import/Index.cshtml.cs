/*
 * Checks an admin's uploaded spreadsheet, parses it with TabularReader, stores it as an import
 * session and redirects to the Map step on the first sheet with content. A GET first clears
 * unfinished sessions through the store, and a separate handler serves a template CSV built by the
 * importer.
 */
using System.Security.Claims;
using CustomerPortal.Services.Imports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Customers.Import;

[Authorize(Policy = "Admin")]
[RequestSizeLimit(TabularReader.MaxFileBytes + 1024 * 1024)]
[RequestFormLimits(MultipartBodyLengthLimit = TabularReader.MaxFileBytes + 1024 * 1024)]
public class IndexModel(ImportStore store, CompanyImporter importer, IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty]
    public IFormFile? Upload { get; set; }

    /// <summary>First row holds column names.</summary>
    [BindProperty]
    public bool HasHeader { get; set; } = true;

    /// <summary>Throws away sessions that were never finished.</summary>
    public async Task OnGetAsync()
        => await store.CleanUpAsync(HttpContext.RequestAborted);

    /// <summary>A CSV holding the canonical column names: the starting point for a new export.</summary>
    public IActionResult OnGetTemplate()
    {
        // The UTF-8 byte order mark goes in front of the text so programs that guess a CSV's
        // encoding open it as UTF-8.
        var bytes = System.Text.Encoding.UTF8.GetPreamble().Concat(System.Text.Encoding.UTF8.GetBytes(importer.TemplateCsv())).ToArray();
        return File(bytes, "text/csv", L["companies-import-template.csv"]);
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (Upload == null || Upload.Length == 0)
        {
            ModelState.AddModelError(nameof(Upload), L["Choose a file first."]);
            return Page();
        }
        if (Upload.Length > TabularReader.MaxFileBytes)
        {
            // Integer division rounds the cap down to whole megabytes for the message.
            ModelState.AddModelError(nameof(Upload), L["The file must be smaller than {0} MB.", TabularReader.MaxFileBytes / 1024 / 1024]);
            return Page();
        }

        using var buffer = new MemoryStream();
        await Upload.CopyToAsync(buffer, HttpContext.RequestAborted);

        ImportFile file;
        try { file = TabularReader.Read(Upload.FileName, buffer.ToArray()); }
        catch (ImportFileException ex)
        {
            // The reader's message doubles as the localization key.
            ModelState.AddModelError(nameof(Upload), L[ex.Message]);
            return Page();
        }
        // A sheet cut off for having too many rows counts as content, so the file is refused only
        // when every sheet is both empty and under the row limit.
        if (file.Sheets.All(s => s.Rows.Count == 0 && !s.TooManyRows))
        {
            ModelState.AddModelError(nameof(Upload), L["The file has no rows to import."]);
            return Page();
        }

        // Parse throws if the NameIdentifier claim is missing or not a Guid.
        var userId = Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);
        var session = await store.CreateAsync(userId, Upload.FileName, file, HttpContext.RequestAborted);
        // FindIndex returns -1 when nothing matches and Max clamps that to 0; sheets [empty, 5
        // rows] give 1.
        var sheet = Math.Max(0, file.Sheets.FindIndex(s => s.Rows.Count > 0 || s.TooManyRows));
        return RedirectToPage("Map", new { id = session.Id, sheet, header = HasHeader });
    }
}
