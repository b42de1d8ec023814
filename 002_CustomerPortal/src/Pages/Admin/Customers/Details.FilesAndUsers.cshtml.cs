/*
 * Page handlers for a customer's details page. One looks up an uploaded file's link in SharePoint
 * through Microsoft Graph, logs the open and redirects to it. The other clears a customer user's
 * remembered sign-in. Both first check that the record belongs to the customer given by Id and
 * return NotFound if it does not. On success or handled failure they go back to a tab of the page
 * with a message in TempData.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.M365;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Pages.Admin.Customers;

public partial class DetailsModel : PageModel
{
    public async Task<IActionResult> OnPostOpenSharePointAsync(Guid uploadId,
        [FromServices] GraphConnector connector, CancellationToken ct)
    {
        // An upload matches if this customer owns it or if it is linked to a person whose client
        // customer is this customer, so the file may be stored under another customer.
        var upload = await _db.Uploads.AsNoTracking().SingleOrDefaultAsync(u => u.Id == uploadId
            && (u.CustomerId == Id || _db.DocumentPersonLinks.Any(l => l.UploadId == u.Id
                && _db.Persons.Any(p => p.Id == l.PersonId && p.ClientCustomerId == Id))), ct);
        // Reads the drive of the customer that owns the upload, which can differ from Id; when it
        // is null the connection's own DriveId is used.
        var driveId = upload == null ? null
            : await _db.Customers.Where(c => c.Id == upload.CustomerId).Select(c => c.SharePointDriveId)
                .SingleOrDefaultAsync(ct);
        // An upload with no SharePoint item id is treated as missing.
        if (upload == null || string.IsNullOrEmpty(upload.SharePointItemId)) return NotFound();

        string? error;
        try
        {
            var c = await connector.ConnectAsync(ct); // the tenant's one Graph connection
            var item = await c.Graph.GetAsync(
                $"drives/{driveId ?? c.DriveId}/items/{upload.SharePointItemId}?$select=webUrl", ct);
            var webUrl = item.GetProperty("webUrl");
            // Only an absolute https URL is followed; anything else falls through to the error
            // below.
            if (Uri.TryCreate(webUrl.GetString(), UriKind.Absolute, out var url) &&
                url.Scheme == Uri.UriSchemeHttps)
            {
                _audit.Add("upload.opened", entityType: "Upload", entityId: upload.Id.ToString(),
                    detail: new { upload.FileName });
                // Saving here stores the audit entry added above before the browser is redirected.
                await _db.SaveChangesAsync(ct);
                return Redirect(url.AbsoluteUri);
            }
            error = _L["SharePoint did not give a link to the file."];
        }
        catch (GraphNotReadyException ex) { error = ex.Message; }
        catch (GraphException ex) when (ex.Status == System.Net.HttpStatusCode.NotFound)
        {
            // A Graph 404 means the stored item id no longer resolves in that drive.
            error = _L["\"{0}\" is no longer in the customer's SharePoint folder. It may have been moved or deleted there.", upload.FileName];
        }
        catch (GraphException ex) { error = _L["SharePoint could not open the file: {0}", ex.Message]; }
        TempData["Error"] = error;
        return BackTo("tab-documents");
    }

    // ---- Users of the portal and the customers they belong to --------------

    public async Task<IActionResult> OnPostForgetUserAsync(Guid userId)
    {
        // Only customer-type users who hold a membership in this customer qualify.
        var user = await _db.Users.SingleOrDefaultAsync(u => u.Id == userId
            && u.UserType == UserType.Customer
            && _db.CustomerMemberships.Any(m => m.UserId == u.Id && m.CustomerId == Id));
        if (user == null) return NotFound();
        await _remembered.ForgetAsync(user);
        // A null email shows as an empty name in the message.
        TempData["Message"] = _L["{0} needs a code at the next sign-in on every device. " +
            "They are also signed out everywhere within a minute.", user.Email ?? ""].Value;
        return BackTo("tab-people");
    }
}
