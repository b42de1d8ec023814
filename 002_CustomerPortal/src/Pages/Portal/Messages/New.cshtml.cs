/*
 * Lets a signed-in portal user start a new secure message thread for the current customer. Both
 * handlers first confirm that this customer is one of the user's contact companies, and return
 * Forbid if not. The POST handler finds the user's name and hands the subject, text and files to
 * the message service. It then either shows the service's error or redirects to the new thread
 * with a notice.
 */
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.SecureMessages;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.Security.Claims;

namespace CustomerPortal.Pages.Portal.Messages;

// A new message can carry several attachments, so the default request limits are raised here.
[RequestSizeLimit(52u * 1024 * 1024)]
[RequestFormLimits(MultipartBodyLengthLimit = 52u * 1024 * 1024)]
public class NewModel(AppDbContext db, CurrentCustomer currentCustomer, SecureMessageService messages,
                      PortalLinks links, IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty]
    public string? Subject { get; set; }

    [BindProperty]
    public string? Text { get; set; }

    public string? Error { get; private set; }

    // Only from companies linked to the current web user start a secure thread.
    private async Task<Data.Customer?> CustomerAsync(CancellationToken ct)
    {
        if (await currentCustomer.GetAsync() is not { } customer)
        {
            return null;
        }

        var companies = await currentCustomer.ContactCompaniesAsync(ct);
        // Matching is by Id, so an empty company list also gives null and the request is
        // forbidden.
        return companies.Any(c => c.Id == customer.Id) ? customer : null;
    }

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
        => await CustomerAsync(ct) is not null ? Page() : Forbid();

    // The files come as a handler parameter rather than being bound to this model.
    public async Task<IActionResult> OnPostAsync(List<Microsoft.AspNetCore.Http.IFormFile>? files, CancellationToken ct)
    {
        if (await CustomerAsync(ct) is not { } customer)
        {
            return Forbid();
        }

        var me = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
        // An empty display name falls back to the email. SingleAsync needs exactly one matching
        // user row.
        var name = await db.Users.Where(u => u.Id == me).Select(u => u.DisplayName != "" ? u.DisplayName : u.Email).SingleAsync(ct) ?? "";

        var result = await messages.StartFromClientAsync(
            customer.Id, new SecureAuthor(SecureAuthorKind.Client, me, name), Subject, Text, files ?? [], links.Build(Request), ct);

        if (!result.Ok)
        {
            Error = result.Error;
            // Returning Page() keeps the bound Subject and Text, so the form shows the user's
            // input again next to the error.
            return Page();
        }

        TempData["Notice"] = L["Your message has been sent securely to the office."].Value;
        return RedirectToPage("View", new { id = result.MessageId });
    }
}
