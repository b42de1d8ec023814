/*
 * Shows the stored result of a finished import and offers a CSV download of its failed rows. Both
 * handlers load the result through the session for this Id and the signed-in user. A missing
 * session or result redirects to Index with a localized message. The CSV uses semicolons and CRLF
 * line ends, and every field is passed through CompanyImporter.Quote. It starts with a localized
 * Row and Errors header followed by the saved sheet headers, then has one line per Error row.
 */
using System.Security.Claims;
using System.Text;
using CustomerPortal.Services.Imports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Customers.Import;

/// <summary>What the import did.</summary>
[Authorize(Policy = "Admin")]
public class ResultModel(ImportStore store, IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty(SupportsGet = true)] public Guid Id { get; set; }
    public ImportResult Result { get; private set; } = new();

    public async Task<IActionResult> OnGetAsync()
    {
        var result = await LoadAsync();
        if (result == null) return Expired();

        Result = result;
        return Page();
    }

    public async Task<IActionResult> OnGetErrorsAsync()
    {
        var result = await LoadAsync();
        if (result == null) return Expired();

        var csv = new StringBuilder();
        csv.AppendJoin(';', new[] { L["Row"].Value!, L["Errors"].Value! }
            .Concat(result.Headers)
            .Select(CompanyImporter.Quote))
           .Append("\r\n");

        foreach (var row in result.Rows.Where(r => r.Action == ImportAction.Error))
        {
            // The cells are fitted to the header count. With 3 headers and 2 cells, the third is
            // ""; with 4 cells, the fourth is dropped. Null Cells gives all empty strings.
            var cells = Enumerable.Range(0, result.Headers.Count)
                .Select(i => row.Cells is { Length: var n } && i < n ? row.Cells[i] : "");

            // Each line holds the row number written in invariant culture, then all of that row's
            // errors joined by spaces, then its cells.
            csv.AppendJoin(';', new[] { row.Row.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                        string.Join(" ", row.Errors) }
                .Concat(cells)
                .Select(CompanyImporter.Quote))
               .Append("\r\n");
        }

        // The UTF-8 preamble (BOM) is put before the encoded text, marking the download as UTF-8.
        var bytes = Encoding.UTF8.GetPreamble()
            .Concat(Encoding.UTF8.GetBytes(csv.ToString())).ToArray();
        return File(bytes, "text/csv", L["import-errors.csv"]);
    }

    private IActionResult Expired()
    {
        TempData["Error"] = L["This import has expired. Its result is kept for 24 hours."].Value;
        return RedirectToPage("Index");
    }

    private async Task<ImportResult?> LoadAsync()
    {
        var me = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
        var session = await store.GetAsync(Id, me, HttpContext.RequestAborted);
        // A session without a stored result also yields null, which leads to Expired.
        return session == null ? null : store.ReadResult(session);
    }
}
