using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Bag;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Primitives;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// <para>The small lookups behind the company screens. One serves a company's logo. One finds the address behind a postcode
/// and house number, to help fill in the company form. One gives staff the BAG register's data for an address: its status,
/// the residential object and the buildings (panden) with their building year and outline.</para>
/// </summary>
public static class CompanyEndpoints
{
    /// <summary>
    /// Maps the company endpoints.
    /// </summary>
    ///
    /// <param name="app">The app.</param>
    public static void MapCompanyEndpoints(this IEndpointRouteBuilder app)
    {
        // The logo of a company, by id. Only the customer's own users and the staff that may manage the customer see it,
        // and both need mfa.
        app.MapGet("/customers/{id:guid}/logo", async (Guid id, HttpContext http, CurrentCustomer current, AppDbContext db) =>
        {
            // Someone who may not see the customer gets the same 404 as a missing logo, so the
            // answer does not show which customer ids exist.
            bool seeable = await MaySeeAsync(id, http, current);
            if (!seeable)
            {
                return Results.NotFound();
            }

            var row = await db.CompanyLogos.AsNoTracking()
                .Where(l => l.CustomerId == id)
                .Select(l => new { l.Content, l.ContentType, l.Version })
                .SingleOrDefaultAsync(http.RequestAborted);
            if (row is null)
            {
                return Results.NotFound();
            }

            // ?v= is the version, so a new upload gets a new url and the browser fetches it, rather than reusing
            // the old cached copy.
            http.Response.Headers.CacheControl = http.Request.Query["v"] == row.Version
                ? "private, max-age=31536000, immutable"
                : "private, no-cache";
            return Results.Bytes(row.Content, row.ContentType);
        }).RequireAuthorization();

        // The address behind a postcode and house number: street, number, postcode and city, for the company form.
        // Needs mfa. A miss is NotFound, and the form leaves the fields to be filled in by hand.
        app.MapGet("/api/address", async (string? postcode, string? number, HttpContext http, IAddressLookup lookup) =>
        {
            // Mfa is checked before the input, so a user without it gets 403 even for a bad
            // request.
            if (!Policies.HasMfa(http.User))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            // Length caps reject oversized input before the lookup runs.
            if (string.IsNullOrWhiteSpace(postcode) || string.IsNullOrWhiteSpace(number)
                || postcode.Length > 10 || number.Length > 12)
            {
                return Results.BadRequest();
            }

            FoundAddress? found = await lookup.FindAsync(postcode, number, http.RequestAborted);
            // 86400 seconds is one day, and it is set on a miss too, so the browser also reuses a
            // NotFound for that day.
            http.Response.Headers.CacheControl = "private, max-age=86400";
            return found is null
                ? Results.NotFound()
                : Results.Ok(new { street = found.Street, number = found.HouseNumber, postcode = found.Postcode, city = found.City });
        }).RequireAuthorization().RequireRateLimiting("lookups");

        // The BAG data behind an address, for the screen maps. Staff only, with mfa. A miss is a 404 and any other
        // problem a 503, both with a localised message.
        app.MapGet("/api/bag", async (string? postcode, string? number, string? addition,
            HttpContext http, BagSettingsStore store, BagApi bag, IStringLocalizer<SharedResource> L) =>
        {
            ClaimsPrincipal user = http.User;
            bool worker = user.IsInRole("Owner") || user.IsInRole("Admin") || user.IsInRole("Manager");
            // Staff role and mfa are both required; either missing gives 403.
            if (!Policies.HasMfa(user) || !worker)
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            // Same caps as the address lookup, plus at most 12 characters for the optional
            // addition.
            if (string.IsNullOrWhiteSpace(postcode) || string.IsNullOrWhiteSpace(number)
                || postcode.Length > 10 || number.Length > 12 || (addition?.Length ?? 0) > 12)
            {
                return Results.BadRequest();
            }

            (BagProblem problem, BagDetails? details) = await bag.DetailsAsync(await store.GetAsync(http.RequestAborted), postcode, number, addition, http.RequestAborted);
            // A null result means a failure. Only NotFound maps to 404; every other problem
            // becomes 503, with the message localised from the problem.
            if (details is null)
            {
                string reason = L[BagApi.Message(problem)].Value;
                return Results.Json(new { message = reason },
                    statusCode: problem is BagProblem.NotFound
                        ? StatusCodes.Status404NotFound
                        : StatusCodes.Status503ServiceUnavailable);
            }

            BagAddress a = details.Address;
            string street = a.Street;
            int houseNumber = a.HouseNumber;
            string? letter = a.Letter;
            string? addt = a.Addition;
            // Puts a space after the first four characters, so "1234AB" becomes "1234 AB". This
            // needs a postcode of at least four characters.
            string pc = $"{a.Postcode[..4]} {a.Postcode[4..]}";
            string city = a.City;

            // The status of the address, its residential object and the buildings that carry it.
            string addressStatus = details.AddressStatus;
            BagVerblijfsobject? verblijfsobject = details.Verblijfsobject;
            return Results.Ok(new
            {
                street, number = houseNumber, letter, addition = addt, postcode = pc,
                city, addressStatus,
                verblijfsobject = verblijfsobject is null ? null : new
                {
                    id = verblijfsobject.Id,
                    m2 = verblijfsobject.Oppervlakte,
                    uses = verblijfsobject.Gebruiksdoelen,
                    status = verblijfsobject.Status
                },
                panden = details.Panden.Select(p => new
                {
                    id = p.Id,
                    year = p.Bouwjaar,
                    status = p.Status,
                    outline = p.Outline.Select(c => new[] { c.X, c.Y })
                }),
                viewerUrl = "https://bagviewer.kadaster.nl/lvbag/bag-viewer/?objectId="
            });
        }).RequireAuthorization().RequireRateLimiting("lookups");
    }

    /// <summary>
    /// Whether the user, with mfa, may see the customer: staff that may manage it, or the customer's own user.
    /// </summary>
    ///
    /// <param name="customerId">The customer id.</param>
    /// <param name="http">The http.</param>
    /// <param name="current">The current.</param>
    ///
    /// <returns>A Task.</returns>
    private static async Task<bool> MaySeeAsync(Guid customerId, HttpContext http, CurrentCustomer current)
    {
        ClaimsPrincipal user = http.User;
        if (!Policies.HasMfa(user))
        {
            return false;
        }

        // Staff are judged only by StaffScopes, never by the own-customer check below, so a staff
        // user is not matched to a customer they belong to.
        if (user.IsInRole("Owner") || user.IsInRole("Admin") || user.IsInRole("Manager"))
        {
            return await http.RequestServices.GetRequiredService<StaffScopes>()
                .MayManageCustomerAsync(user, customerId, http.RequestAborted);
        }

        // With no current customer, the result is null and never equals the id, so access is
        // refused.
        return (await current.GetAsync(http.RequestAborted))?.Id == customerId;
    }
}
