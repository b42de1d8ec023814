using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using CustomerPortal.Data;

namespace CustomerPortal.Services;

/// <summary>
/// Der Kunde (<c>Customer</c>) des angemeldeten Benutzers.
/// </summary>
public class CurrentCustomer(
    AppDbContext db,
    IHttpContextAccessor http,
    TimeProvider clock)
{
    private Customer? _customer;
    private bool _resolved;
    private List<PortalCompany>? _companies;
    private Guid? _homeId;

    /// <summary>Vom Benutzer gewählte Firma (Cookie, 1 Jahr).</summary>
    public const string CookieName = "portal-company";
    /// <summary>Optionaler Einstieg per Link: ?company=&lt;id&gt; wird geprüft und übernommen.</summary>
    public const string QueryName = "company";

    private Guid? UserId()
    {
        var sub = http.HttpContext?.User;
        return sub?.Identity?.IsAuthenticated == true
               && Guid.TryParse(sub.FindFirstValue(ClaimTypes.NameIdentifier), out var id)
            ? id : null;
    }

    /// <summary>
    /// Alle aktiven Portalfirmen des Benutzers aus seinen Mitgliedschaften, alphabetisch. <c>Contact</c>
    /// markiert Firmen, für die der Benutzer aktiver Ansprechpartner ist.
    /// Ohne aktiven Kunden-Benutzer → leere Liste (kein Portal).
    /// </summary>
    public async Task<IReadOnlyList<PortalCompany>> CompaniesAsync(CancellationToken ct = default)
    {
        // The list is built once per instance; setting it to empty before the early returns makes
        // a missing user or an inactive user cache the empty result too.
        if (_companies is not null) return _companies;
        _companies = [];
        if (UserId() is not { } userId) return _companies;

        // Eigene Firma: Identity-Benutzer → KundenID.
        var home = await db.Users.AsNoTracking()
            .Where(u => u.Id == userId && u.IsActive && u.UserType == UserType.Customer)
            .Select(u => new { u.CustomerId })
            .SingleOrDefaultAsync(ct);
        if (home is null) return _companies;
        _homeId = home.CustomerId;

        // Ansprechpartner-Mitgliedschaften des Benutzers zum heutigen Tag.
        var tz = clock.GetUtcNow();
        // Memberships are judged by the UTC date, so near midnight the local day can differ by
        // one.
        var today = DateOnly.FromDateTime(tz.UtcDateTime);
        // Not awaited: this query is nested into the next one and runs as a subquery on the
        // server.
        var contact = db.ContactMemberships(today).Where(m => m.UserId == userId).Select(m => m.CustomerId);
        var rows = await db.CustomerMemberships.AsNoTracking()
            .Where(m => m.UserId == userId && m.Customer.Status == CustomerStatus.Active)
            .Select(m => new { m.CustomerId, m.Customer.DisplayName, Contact = contact.Contains(m.CustomerId) })
            .ToListAsync(ct);

        _companies = rows
            .Select(m => new PortalCompany(m.CustomerId, m.DisplayName, m.Contact))
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        return _companies;
    }

    /// <summary>Ansprechpartner-Firmen — Picker-Oberfläche.</summary>
    public async Task<IReadOnlyList<PortalCompany>> ContactCompaniesAsync(CancellationToken ct = default)
        => (await CompaniesAsync(ct)).Where(c => c.Contact).ToList();

    /// <summary>Portalfirmen vorhanden, aber bei keiner davon Ansprechpartner.</summary>
    public async Task<bool> IsPrivateOnlyAsync(CancellationToken ct = default)
        => (await CompaniesAsync(ct)) is { Count: > 0 } all && all.All(c => !c.Contact);

    /// <summary>
    /// Der angezeigte Kunde (<see cref="GetAsync"/>); ohne diesen die eigene Firma bzw. die erste
    /// Portalfirma. Nur aktive Kunden; sonst null.
    /// </summary>
    public async Task<Customer?> OwnFileCompanyAsync(CancellationToken ct = default)
    {
        if (await GetAsync(ct) is { } g) return g;
        var all = await CompaniesAsync(ct);
        // The own company is used only if it appears among the active memberships; otherwise the
        // first company alphabetically is used.
        var id = all.FirstOrDefault(c => c.Id == _homeId)?.Id ?? all.FirstOrDefault()?.Id;
        return id is not null
            ? await db.Customers.AsNoTracking()
                .Include(c => c.AccountManager)
                .SingleOrDefaultAsync(c => c.Id == id && c.Status == CustomerStatus.Active, ct)
            : null;
    }

    /// <summary>Portalkontakt schließende Prüfung: darf der Benutzer den Mandanten wählen (Ansprechpartner)?</summary>
    public async Task<bool> MayChooseAsync(Guid customerId, CancellationToken ct = default)
        => (await ContactCompaniesAsync(ct)).Any(c => c.Id == customerId);

    /// <summary>
    /// Der angezeigte bzw. von allen folgenden Abfragen bezogene Kunde unter den Ansprechpartner-Firmen.
    /// Abgeleitet aus Querystring → Cookie → eigene Firma → erste Firma. Eine per Link gewählte Firma
    /// wird im Cookie für 1 Jahr gemerkt.
    /// </summary>
    public async Task<Customer?> GetAsync(CancellationToken ct = default)
    {
        // The result is cached per instance, null included, so the cookie is written at most once
        // and later calls skip the database.
        if (_resolved) return _customer;
        _resolved = true;

        var all = await ContactCompaniesAsync(ct);
        if (all.Count == 0) return _customer = null;

        var ctx = http.HttpContext;
        Guid? id = null;
        // A link or cookie id is only taken if it is among the user's contact companies; any other
        // id is ignored, so a user can never switch to a company that is not theirs.
        if (Guid.TryParse(ctx?.Request.Query[QueryName].ToString(), out var linked) && all.Any(c => c.Id == linked))
        {
            id = linked;
            // Only a valid link id is stored; a cookie id that is no longer a contact company is
            // simply skipped and left in place.
            Remember(ctx!, linked);
        }
        else if (Guid.TryParse(ctx?.Request.Cookies[CookieName], out var cookie) && all.Any(c => c.Id == cookie))
        {
            id = cookie;
        }

        // Fallback order: a valid link id, then a valid cookie id, then the user's own company if
        // it is a contact company, else the first contact company alphabetically. all is non-empty
        // here, so all[0] cannot throw.
        var selected = id ?? all.FirstOrDefault(c => c.Id == _homeId)?.Id ?? all[0].Id;

        // The status is checked again here, so a company that turns inactive between the two
        // queries gives null instead of an inactive customer.
        return _customer = await db.Customers.AsNoTracking()
            .Include(c => c.AccountManager)
            .SingleOrDefaultAsync(c => c.Id == selected && c.Status == CustomerStatus.Active, ct);
    }

    /// <summary>
    /// Throws instead of returning null when the user has no active contact company.
    /// </summary>
    public async Task<Customer> GetRequiredAsync(CancellationToken ct = default)
        => await GetAsync(ct) ?? throw new CustomerAccessDeniedException();

    /// <summary>Gewählte Firma im Cookie merken (1 Jahr).</summary>
    public static void Remember(HttpContext context, Guid customerId)
    {
        // Cookies are sent as headers, so once the response has started nothing can be added and
        // the choice is not remembered.
        if (context.Response.HasStarted) return;

        context.Response.Cookies.Append(CookieName, customerId.ToString(), new CookieOptions
        {
            HttpOnly = true,
            Secure = context.Request.IsHttps,
            SameSite = SameSiteMode.Lax,
            IsEssential = true,
            MaxAge = TimeSpan.FromDays(365),
        });
    }
}
