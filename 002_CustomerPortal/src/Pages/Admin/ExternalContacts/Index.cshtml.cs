/*
 * Backs an admin-only page that lists external contacts, each with a count of its secure-message
 * recipient rows, and lets an admin add, edit, delete, turn off or turn on a contact through the
 * ExternalContacts service. Each successful change stores a localized Message in TempData and
 * redirects back here, so the GET handler reloads the list. A failed add or edit records the
 * error, calls LoadAsync itself and renders the page directly, keeping what was typed. LoadAsync
 * must run before any Page() result, because Rows and SmsAvailable are only filled there.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.SecureMessages;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.ExternalContacts;

[Authorize(Policy = "Admin")]
public class IndexModel(
    AppDbContext db, Services.SecureMessages.ExternalContacts externals, OneOffAccess oneOff, IStringLocalizer<SharedResource> L) : PageModel
{
    private readonly AppDbContext _db = db;
    private readonly Services.SecureMessages.ExternalContacts _externals = externals;
    private readonly OneOffAccess _oneOff = oneOff;
    private readonly IStringLocalizer<SharedResource> L = L;

    // Bound from the card's inputs.
    [BindProperty]
    public CardInput Input { get; set; } = new();

    public List<Row> Rows { get; private set; } = [];

    public bool SmsAvailable { get; private set; }

    // Set when an edit came back with a problem, so that card shows open with what was typed.
    public Guid? EditingId { get; private set; }

    public string? EditError { get; private set; }

    // What just happened: kept across the redirect that follows a change, so the list says it.
    [TempData]
    public string? Message { get; set; }

    public async Task OnGetAsync(CancellationToken ct) => await LoadAsync(ct);

    public async Task<IActionResult> OnPostAddAsync(CancellationToken ct)
    {
        // The service returns either the new contact or an error text, and a null contact is taken
        // to mean the error is set. The current user's name, which may be null, is passed along.
        var (added, error) = await _externals.AddAsync(Card(Input), User.Identity?.Name, ct);
        if (added is null)
        {
            // An empty key puts the error in the page-level summary rather than against one field.
            ModelState.AddModelError(string.Empty, error!);
            await LoadAsync(ct);
            return Page();
        }

        Message = L["{0} has been added.", added.Name].Value;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostEditAsync(Guid contactId, CancellationToken ct)
    {
        // A non-null return is the error text, and null means the change was saved.
        var error = await _externals.UpdateAsync(contactId, Card(Input), ct);
        if (error is not null)
        {
            EditingId = contactId;
            EditError = error;
            await LoadAsync(ct);
            return Page();
        }

        Message = L["Saved."].Value;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeleteAsync(Guid contactId, CancellationToken ct)
    {
        // The name is read before deleting so the message can still show it afterwards. If no
        // contact has this id, nothing is deleted and the redirect carries no message.
        var name = await _db.ExternalContacts.AsNoTracking().Where(e => e.Id == contactId).Select(e => e.Name).SingleOrDefaultAsync(ct);
        if (name is not null && await _externals.DeleteAsync(contactId, User.Identity?.Name, ct))
        {
            Message = L["{0} has been deleted. Messages already sent stay with the clients; their links no longer work.", name].Value;
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostTurnOffAsync(Guid contactId, CancellationToken ct)
    {
        // A false result redirects without a message. Turning on works the same way.
        if (await _externals.TurnOffAsync(contactId, ct))
        {
            Message = L["Turned off."].Value;
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostTurnOnAsync(Guid contactId, CancellationToken ct)
    {
        if (await _externals.TurnOnAsync(contactId, ct))
        {
            Message = L["Turned on again."].Value;
        }

        return RedirectToPage();
    }

    /// <summary>
    /// Fields pass through unchanged, nulls included, so any checking is left to the service.
    /// </summary>
    private static ExternalCardInput Card(CardInput input) => new(input.Name, input.Organisation, input.Email, input.Mobile);

    private async Task LoadAsync(CancellationToken ct)
    {
        SmsAvailable = await _oneOff.SmsAvailableAsync(ct);
        var externalList = await _externals.ListAsync(false, ct);

        // Counted from the recipient rows themselves as one grouped query, not one count query per endpoint.
        var ids = externalList.Select(c => (Guid?)c.Id).ToList();
        var counts = await _db.SecureMessageRecipients.AsNoTracking()
            .Where(r => ids.Contains(r.ExternalContactId))
            .GroupBy(r => r.ExternalContactId)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToListAsync(ct);

        // Active before inactive.
        Rows = externalList
            .OrderByDescending(c => c.IsActive)
            .Select(c => new Row(c, counts.FirstOrDefault(x => x.Key == c.Id)?.Count ?? 0))
            .ToList();
    }

    public sealed record Row(ExternalContact Contact, int Messages);

    public class CardInput
    {
        public string? Name { get; set; }

        public string? Organisation { get; set; }

        public string? Email { get; set; }

        public string? Mobile { get; set; }
    }
}
