/*
 * Admin page that shows and edits five email notification switches. OnGetAsync reads each switch
 * from NotificationSettings into the bound properties that the form shows. OnPostAsync passes the
 * posted values to SaveAsync along with the user's id from the NameIdentifier claim, then sets a
 * flash message and redirects.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Documents;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Notifications;

public class IndexModel(NotificationSettings settings, IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>
    /// BindProperty binds only on POST by default, so OnGetAsync must fill these before rendering.
    /// </summary>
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

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        // The switches live in the settings table, where a missing row reads as on.
        UploadEmails = await settings.UploadEmailsAsync(ct);
        CustomerChangeEmails = await settings.CustomerChangeEmailsAsync(ct);
        RequestUploadEmails = await settings.RequestUploadEmailsAsync(ct);
        RequestCompleteEmails = await settings.RequestCompleteEmailsAsync(ct);
        WwftDigestEmails = await settings.WwftDigestEmailsAsync(ct);
        return Page();
    }

    /// <summary>
    /// Guid.Parse throws if the NameIdentifier claim is absent or not a GUID.
    /// </summary>
    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        // SaveAsync audits each switch that changed and saves them together.
        await settings.SaveAsync(UploadEmails, CustomerChangeEmails, Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!), ct,
            RequestUploadEmails, RequestCompleteEmails, WwftDigestEmails);

        // TempData carries the message across the redirect.
        TempData["Flash"] = L["Notification settings saved."] + " " + L["Files already uploaded are not sent afterwards."];
        // The redirect means that refreshing the page repeats the GET, not the save.
        return RedirectToPage();
    }
}
