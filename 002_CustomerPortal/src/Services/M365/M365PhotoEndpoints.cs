/*
 * Serves profile photos and a customer's recent emails over GET endpoints, and builds the URLs the
 * views link to them. Each photo route reduces its request to one lookup key: a tenant user id, or
 * an email read from the account manager record or from the signed-in customer's manager. That key
 * goes to ProfilePhotos.GetAsync, and every photo route ends in Photo, which sets the response
 * headers and picks 404 or bytes. The recent-emails route checks the staff member's scope first,
 * then shapes the RecentEmails result into JSON with localized texts. Each route carries its own
 * authorization policy: Admin, Staff or Customer.
 */
using CustomerPortal.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.M365;

public static class M365PhotoEndpoints
{
    /// <summary>
    /// This route has no id in its path, because the manager is found from the signed-in customer
    /// rather than from the URL.
    /// </summary>
    public const string CustomerManagerPhoto = "/portal/account-manager/photo";

    // Stable URLs the views put on the image elements.
    // Keep in step with the mapped routes below.
    public static string UserPhoto(string tenantUserId) =>
        "/admin/m365/users/" + Uri.EscapeDataString(tenantUserId) + "/photo";

    /// <summary>
    /// The "D" format gives the hyphenated form, for example 3f2b…-…, which the {id:guid}
    /// constraint of the mapped route accepts.
    /// </summary>
    public static string ManagerPhoto(Guid accountManagerId) =>
        $"/admin/account-managers/{accountManagerId:D}/photo";

    public static string RecentEmailsUrl(Guid customerId) =>
        $"/admin/customers/{customerId:D}/recent-emails";

    public static void MapM365PhotoEndpoints(this IEndpointRouteBuilder app)
    {
        // The guid constraint means a non-guid id finds no route at all. The id is re-formatted as
        // lowercase "D" before the lookup, whatever casing the request used.
        app.MapGet("/admin/m365/users/{id:guid}/photo", async (Guid id, HttpContext http, ProfilePhotos photos) =>
            Photo(http, await photos.GetAsync(id.ToString("D"), http.RequestAborted)))
            .RequireAuthorization("Admin");

        app.MapGet("/admin/account-managers/{id:guid}/photo", async (Guid id, HttpContext http, AppDbContext db, ProfilePhotos photos) =>
        {
            // This reads only the Email column. An unknown id yields null, which ends in a 404
            // through Photo.
            var email = await db.AccountManagers.AsNoTracking().Where(m => m.Id == id)
                .Select(m => m.Email).SingleOrDefaultAsync(http.RequestAborted);
            // A blank or missing address skips the photo lookup entirely.
            var photo = string.IsNullOrWhiteSpace(email) ? null : await photos.GetAsync(email, http.RequestAborted);
            return Photo(http, photo);
        }).RequireAuthorization("Staff");

        app.MapGet(CustomerManagerPhoto, async (HttpContext http, CurrentCustomer current, ProfilePhotos photos) =>
        {
            // A missing customer or a customer without an account manager collapses to a null
            // email, and the request answers 404.
            var email = (await current.GetAsync(http.RequestAborted))?.AccountManager?.Email;
            var photo = string.IsNullOrWhiteSpace(email) ? null : await photos.GetAsync(email, http.RequestAborted);
            return Photo(http, photo);
        }).RequireAuthorization("Customer");

        app.MapGet("/admin/customers/{id:guid}/recent-emails", async (
            Guid id, HttpContext http, RecentEmails emails, StaffScopes scopes, IStringLocalizer<SharedResource> L) =>
        {
            // Mailbox subjects/addresses are personal data and can change between calls.
            http.Response.Headers.CacheControl = "private, no-store";

            // Staff only see customers they may manage; anything else is a 404.
            if (!await scopes.MayManageCustomerAsync(http.User, id, http.RequestAborted))
            {
                return Results.NotFound();
            }

            var result = await emails.GetAsync(id, http.RequestAborted);
            // The date is shifted to UTC before formatting, so 14:30 at +02:00 becomes
            // …T12:30:00Z. Recipients are joined into one comma-separated string, and fromManager
            // gives the page a flag that does not depend on the translated direction text.
            return Results.Json(new
            {
                state = result.State.ToString(),
                message = Message(result, L),
                emails = result.Emails.Select(e => new
                {
                    subject = e.Subject.Length > 0 ? e.Subject : L["(no subject)"].Value,
                    date = e.Date?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    direction = L[DirectionText(e.Direction)].Value,
                    fromManager = e.Direction == EmailDirection.FromManager,
                    from = e.From,
                    to = string.Join(", ", e.To)
                })
            });
        }).RequireAuthorization("Staff");
    }

    // Direction is a closed set the page maps to a fixed translatable phrase.
    public static string DirectionText(EmailDirection direction) => direction switch
    {
        EmailDirection.FromManager => "From advisor",
        EmailDirection.FromCustomer => "From company",
        _ => "Other"
    };

    // One sentence for the partial's empty/error state.
    public static string Message(RecentEmailsResult result, IStringLocalizer<SharedResource> L) => result.State switch
    {
        RecentEmailsState.Found => default!,
        RecentEmailsState.NoneFound => L["No emails found between the advisor and this company."],
        RecentEmailsState.Disabled => L["Recent emails are turned off. An owner can turn them on under Settings > Microsoft 365."],
        RecentEmailsState.NotConnected => L["Microsoft 365 not connected."] + (result.Detail is null ? "" : " " + result.Detail),
        RecentEmailsState.PermissionMissing => L["Permission missing: the portal may not read the advisor's mailbox yet. Re-run the setup script (Settings > Microsoft 365), sign in as administrator and accept. Exchange can take up to two hours after that."],
        RecentEmailsState.NoAddresses => L["This company has no email addresses in the portal yet (users, company details or persons), so there is nothing to search for."],
        RecentEmailsState.MailboxNotFound => L["No Microsoft 365 mailbox found for the advisor's address {0}.", result.Detail ?? ""],
        _ => result.Detail is null
            ? L["Microsoft 365 did not answer in time. Try again later."]
            : L["Microsoft 365 did not return the emails: {0}", result.Detail]
    };

    /// <summary>
    /// The headers are set before the null check, so a 404 answer also carries the one-hour private
    /// cache and nosniff.
    /// </summary>
    private static IResult Photo(HttpContext http, ProfilePhoto? photo)
    {
        // One hour is a compromise between the requests saved and how long a replaced
        // portrait keeps showing after it changes.
        http.Response.Headers.CacheControl = "private, max-age=3600";
        // Graph speaks a Content-Type, but never sniff it: the portal serves the
        // bytes of a remote user's profile and nothing about the image is trusted.
        http.Response.Headers.XContentTypeOptions = "nosniff";

        // The stored ContentType is passed through as the response type, and nosniff keeps the
        // browser to that type.
        return photo is null ? Results.NotFound() : Results.Bytes(photo.Content, photo.ContentType);
    }
}
