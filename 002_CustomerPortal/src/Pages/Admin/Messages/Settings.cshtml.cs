/*
 * Lets only the owner set whether staff replies go out as a notice only and the default expiry for
 * one-off messages. GET reads both values from SecureMessageSettings. POST checks the day count,
 * saves, writes an audit entry when any field changed, and redirects so the TempData message shows
 * on the next GET.
 */
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.SecureMessages;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Messages;

/// <summary>The mode of the staff replies to client messages, changed by the owner.</summary>
[Authorize(Policy = "Owner")]
public class SettingsModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly SecureMessageSettings _settings;
    private readonly AuditLog _audit;
    private readonly IStringLocalizer<SharedResource> _L;

    public SettingsModel(AppDbContext db, SecureMessageSettings settings, AuditLog audit, IStringLocalizer<SharedResource> L)
    { _db = db; _settings = settings; _audit = audit; _L = L; }

    [BindProperty] public bool NoticeOnly { get; set; }
    [BindProperty] public int OneOffDays { get; set; }
    [TempData] public string? Message { get; set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        var o = await _settings.GetAsync(ct);
        NoticeOnly = o.ReplyNoticeOnly;
        OneOffDays = o.OneOffDays;
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        // 0 and 91 are rejected, for example. The error is tied to the OneOffDays field and the
        // page renders again without saving.
        if (OneOffDays is < 1 or > 90)
        {
            ModelState.AddModelError(nameof(OneOffDays), _L["Choose between 1 and {0} days.", 90]);
            return Page();
        }

        // SaveAsync returns the names of the fields that changed. The user id comes from the name
        // identifier claim and throws if that claim is absent.
        var changed = await _settings.SaveAsync(NoticeOnly, OneOffDays, Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!), ct);
        // Saving identical values leaves no audit entry. SaveChangesAsync on the page's context
        // follows only the audit Add.
        if (changed.Count > 0)
        {
            _audit.Add("securemsg.settings_changed", payload: new { fields = changed, noticeOnly = NoticeOnly, oneOffDays = OneOffDays });
            await _db.SaveChangesAsync(ct);
        }
        // Set even when nothing changed, and read after the redirect.
        Message = _L["Saved."];
        return RedirectToPage();
    }
}
