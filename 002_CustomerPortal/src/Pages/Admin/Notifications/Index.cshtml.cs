using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Documents;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Notifications;

public class IndexModel(AppDbContext db, AuditLogger audit, IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty]
    public bool UploadEmails { get; set; }

    [BindProperty]
    public bool CustomerChangeEmails { get; set; }

    [BindProperty]
    public bool RequestUploadEmails { get; set; }

    [BindProperty]
    public bool RequestCompleteEmails { get; set; }

    [BindProperty]
    public bool WwftDigestEmails { get; set; }

    public IActionResult OnGet()
    {
        // First takes one row without ordering and throws when the table is empty, so a settings
        // row must exist before this page loads.
        var settings = db.NotificationSettings.AsNoTracking().First();
        UploadEmails = settings.UploadEmails;
        CustomerChangeEmails = settings.CustomerChangeEmails;
        RequestUploadEmails = settings.RequestUploadEmails;
        RequestCompleteEmails = settings.RequestCompleteEmails;
        WwftDigestEmails = settings.WwftDigestEmails;
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var settings = await db.NotificationSettings.FirstAsync();
        // Compared before the assignments below; afterwards every flag would equal its bound
        // value, so no change would ever be audited.
        var changed = settings.UploadEmails != UploadEmails
            || settings.CustomerChangeEmails != CustomerChangeEmails
            || settings.RequestUploadEmails != RequestUploadEmails
            || settings.RequestCompleteEmails != RequestCompleteEmails
            || settings.WwftDigestEmails != WwftDigestEmails;

        settings.UploadEmails = UploadEmails;
        settings.CustomerChangeEmails = CustomerChangeEmails;
        settings.RequestUploadEmails = RequestUploadEmails;
        settings.RequestCompleteEmails = RequestCompleteEmails;
        settings.WwftDigestEmails = WwftDigestEmails;
        if (changed)
        {
            audit.Record("NotificationSettings.Updated", null, null);
        }
        await db.SaveChangesAsync();

        // TempData keeps the message across the redirect, and redirecting means a browser refresh
        // reloads the page instead of posting again.
        TempData["Flash"] = L["Notification settings saved."] + " " + L["Files already uploaded are not sent afterwards."];
        return RedirectToPage();
    }
}
