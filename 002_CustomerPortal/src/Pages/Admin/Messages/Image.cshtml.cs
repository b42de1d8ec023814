using CustomerPortal.Data;
using CustomerPortal.Services.SecureMessages;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace CustomerPortal.Pages.Admin.Messages;

/// <summary>Streams a secure-message image without caching. The caller must be allowed to
/// manage the message's customer; an image not yet attached to a message is served only to
/// the user who uploaded it.</summary>
public class ImageModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly SecureMessageService _messages;
    private readonly StaffScopes _scopes;

    public ImageModel(AppDbContext db, SecureMessageService messages, StaffScopes scopes)
    {
        _db = db; _messages = messages; _scopes = scopes;
    }

    /// <summary>
    /// Every refusal below answers 404 rather than 403, so a caller outside scope cannot tell a
    /// missing image from one they may not see.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(Guid id, CancellationToken ct)
    {
        var file = await _db.SecureMessageFiles.AsNoTracking()
            .SingleOrDefaultAsync(f => f.Id == id && f.Kind == SecureFileKind.Image, ct);
        if (file == null) return NotFound();
        if (file.MessageId is { } messageId)
        {
            // A message id pointing at no row yields a null customer id, which is refused like an
            // out-of-scope customer.
            var customerId = await _db.SecureMessages.Where(m => m.Id == messageId)
                .Select(m => (Guid?)m.CustomerId).SingleOrDefaultAsync(ct);
            if (customerId is null || !await _scopes.MayManageCustomerAsync(
                    User, customerId.Value, ct)) return NotFound();
        }
        else if (file.CreatedByUserId != Guid.Parse(
            User.FindFirstValue(ClaimTypes.NameIdentifier)!)) return NotFound(); // unattached image: uploader only
        // A null result from the service, as when the bytes cannot be produced, is also answered
        // with 404.
        if (_messages.Image(file) is not var (bytes, contentType)) return NotFound();
        // no-store keeps browsers and proxies from holding a copy, so each view repeats the scope
        // check above.
        Response.Headers.CacheControl = "no-store";
        return File(bytes, contentType);
    }
}
