/*
 * Returns one stored mailing image by id, reading only its bytes and content type without change
 * tracking.
 */
using CustomerPortal.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.Mailings;

public class ImageModel : PageModel
{
    private readonly AppDbContext _db;

    public ImageModel(AppDbContext db) => _db = db;

    public async Task<IActionResult> OnGetAsync(Guid id, CancellationToken ct)
    {
        // Because the query also filters on Kind, an id that belongs to a non-image file returns
        // 404.
        var file = await _db.MailingFiles.AsNoTracking()
            .Where(f => f.Id == id && f.Kind == MailingFileKind.Image)
            .Select(f => new { f.Content, f.ContentType })
            .SingleOrDefaultAsync(ct);

        if (file is null)
            return NotFound();

        // Only the browser, not shared caches, may reuse the response, for 86400 seconds (one
        // day).
        Response.Headers.CacheControl = "private, max-age=86400";
        return File(file.Content, file.ContentType);
    }
}
