using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.SecureMessages;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Messages
{
    /// <summary>
    /// To send a secure message, one first decides **on behalf of
    /// which client** the message is being sent and to whom it goes.
    /// That is exactly what this step is. Two choices and, upon
    /// confirmation, redirect to the compose form.
    /// </summary>
    public class StartModel(
        AppDbContext db,
        StaffScopes scopes,
        Services.SecureMessages.ExternalContacts externals,
        OneOffAccess oneOff,
        IStringLocalizer<SharedResource> L) : PageModel
    {
        /// <summary>Signal — whether to proceed.</summary>
        [BindProperty(SupportsGet = true, Name = "next")]
        public bool Next { get; set; }

        /// <summary>The amount of client rows shown.</summary>
        public const int Take = 50;

        /// <summary>
        /// The longest search string that enters the query: so
        /// that neither an enormous line nor an enormous pattern.
        /// </summary>
        public const int MaxSearchLength = 100;

        /// <summary>
        /// External contact persons approved for use, for the suggestion list.
        /// </summary>
        public List<ExternalContact> Relations { get; private set; } = [];

        /// <summary>
        /// <c>true</c> if SMS can be used.
        /// </summary>
        public bool SmsAvailable { get; private set; }

        /// <summary>Clients visible to the staff; the first <see cref="Take"/>, ordered by name.</summary>
        public List<ClientChoice> Clients { get; private set; } = [];

        /// <summary>The number of all visible clients that matched.</summary>
        public int Total { get; private set; }

        /// <summary>The chosen client when it is not among <see cref="Clients"/>, fetched separately.</summary>
        public ClientChoice? Chosen { get; private set; }

        /// <summary>Search text for the client list.</summary>
        [BindProperty(SupportsGet = true, Name = "q")]
        public string? Search { get; set; }

        /// <summary>Who is being sent to — without this choice, there is no option at all to proceed.</summary>
        [BindProperty(SupportsGet = true, Name = "kind")]
        public SecureAudience? Kind { get; set; }

        /// <summary>
        /// From which relation the staff is sending, if <see cref="Kind"/> is
        /// <see cref="SecureAudience.External"/>.
        /// </summary>
        [BindProperty(SupportsGet = true, Name = "relation")]
        public Guid? RelationId { get; set; }

        /// <summary>On behalf of whom the message is being sent.</summary>
        [BindProperty(SupportsGet = true, Name = "customer")]
        public Guid? CustomerId { get; set; }

        /// <summary>Validation errors shown on the page.</summary>
        public List<string> Errors { get; } = [];

        public async Task<IActionResult> OnGetAsync(CancellationToken ct)
        {
            // The approved list has to be loaded before a stale RelationId can be checked against
            // it.
            Relations = await externals.ListAsync(true, ct);
            SmsAvailable = await oneOff.SmsAvailableAsync(ct);

            // A relation chosen earlier may have been removed from the list; a
            // chosen relation implies an external message.
            if (RelationId is { } relation && Relations.All(r => r.Id != relation))
                RelationId = null;
            // A relation only fills in Kind when none was given. An explicit other Kind is kept,
            // and the relation is then left out of the redirect.
            if (RelationId is not null)
                Kind ??= SecureAudience.External;

            var scope = await scopes.ForAsync(User, ct);
            var found = await FindAsync(scope, Search, ct);
            Clients = found.Visible;
            Total = found.Total;

            ClientChoice? chosen = null;
            if (CustomerId is { } id)
            {
                // The list shown is checked first to save a query. Otherwise the id goes through
                // the same scope and Active filter, so a linked id for a client outside scope
                // resolves to null.
                chosen = Clients.FirstOrDefault(c => c.Id == id) ?? await OneAsync(scope, id, ct);
                if (chosen is null) CustomerId = null;          // outside of scope — off we go
                else if (Clients.All(c => c.Id != id)) Chosen = chosen;   // via a link — not in the list shown
            }
            // Without next, the page only shows the current choices and adds no validation errors.
            if (!Next) return Page();

            // Enum.IsDefined rejects numeric values that bind to SecureAudience without being a
            // named member.
            if (Kind is not { } kind || !Enum.IsDefined(kind))
                Errors.Add(L["Choose to whom the message goes."]); 
            else if (Kind == SecureAudience.External && RelationId is null)
                Errors.Add(L["Choose the external relation."]);

            // Both external and one-off messages require SMS, so either one is refused while SMS is
            // unavailable.
            if (Kind is SecureAudience.External or SecureAudience.OneOff && !SmsAvailable)
                Errors.Add(SecureMessageService.CmMissing(L));

            if (chosen is null) Errors.Add(L["Choose on behalf of which client you send the message."]);

            // Reaching the redirect means no errors, so chosen and Kind are both set. A relation
            // is passed only for external messages; for other kinds it is dropped even if one was
            // chosen.
            return Errors.Count > 0
                ? Page()
                : RedirectToPage("New", new { customerId = chosen!.Id, audience = Kind!.Value.ToString(), relation = Kind == SecureAudience.External ? RelationId : null, start = true });
        }

        /// <summary>
        /// The client list as JSON for the live search, with the same filtering as the page.
        /// </summary>
        public async Task<IActionResult> OnGetClientsAsync(CancellationToken ct)
        {
            // This uses the same scope and FindAsync as the page, so the live search can never
            // list a client the page would hide.
            var scope = await scopes.ForAsync(User, ct);
            var found = await FindAsync(scope, Search, ct);
            return new JsonResult(new
            {
                total = found.Total,
                items = found.Visible.Select(h => new { id = h.Id, name = h.Name, detail = h.Detail })
            });
        }

        /// <summary>Active clients within the scope that one can choose from.</summary>
        private IQueryable<Customer> Visible(StaffScope scope) =>
            StaffScopes.Customers(db.Customers.AsNoTracking(), scope).Where(c => c.Status == CustomerStatus.Active);

        /// <summary>Active clients within the scope matching <c>q</c> on name, key, reference or city, the first rows ordered by name, and the total count.</summary>
        private async Task<(List<ClientChoice> Visible, int Total)> FindAsync(StaffScope scope, string? search, CancellationToken ct)
        {
            var visible = Visible(scope);
            if (!string.IsNullOrEmpty(search = search?.Trim()))
            {
                // Truncation happens after trimming, so MaxSearchLength counts only the
                // significant characters.
                if (search.Length > MaxSearchLength) search = search[..MaxSearchLength];
                var pattern = ListSearch.Pattern(search);
                // Each column is folded before matching with the pattern from ListSearch, using
                // backslash as the escape character. Nullable reference and city are checked
                // first, so clients without them simply do not match on those fields.
                visible = visible.Where(c =>
                    EF.Functions.Like(AppDbContext.Fold(c.DisplayName), pattern, "\\") ||
                    EF.Functions.Like(AppDbContext.Fold(c.CustomerKey), pattern, "\\") ||
                    (c.Reference != null && EF.Functions.Like(AppDbContext.Fold(c.Reference), pattern, "\\")) ||
                    (c.Profile != null && c.Profile.City != null && EF.Functions.Like(AppDbContext.Fold(c.Profile.City), pattern, "\\")));
            }
            // Counted before Take, so Total covers every match even when only 50 rows are shown.
            int total = await visible.CountAsync(ct);
            // The database orders by name then Id so that the first Take rows are the same on
            // every call. Only those rows are then re-sorted by current culture, ignoring case.
            // The re-sort changes their display order but never which clients make the cut.
            var rows = await Choices(visible.OrderBy(c => c.DisplayName).ThenBy(c => c.Id).Take(Take)).ToListAsync(ct);
            return (rows.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).Select(Choice).ToList(), total);
        }

        /// <summary>The given client, if visible to the staff; <c>null</c> otherwise.</summary>
        private async Task<ClientChoice?> OneAsync(StaffScope scope, Guid id, CancellationToken ct)
        {
            var row = await Choices(Visible(scope).Where(c => c.Id == id)).FirstOrDefaultAsync(ct);
            return row is null ? null : Choice(row);
        }

        /// <summary>
        /// Projects only the columns that <see cref="Choice"/> shows, so that EF
        /// does not fetch the entire client with its profile.
        /// </summary>
        private static IQueryable<Row> Choices(IQueryable<Customer> query) =>
            query.Select(c => new Row(c.Id, c.DisplayName, c.CustomerKey,
                c.Profile != null ? c.Profile.City : null));

        /// <summary>
        /// Detail joins only the non-blank parts. For example, key "A-17" with no city gives
        /// "A-17", and with a city it gives "A-17 · city".
        /// </summary>
        private static ClientChoice Choice(Row r) =>
            new(r.Id, r.Name, string.Join(" · ", new[] { r.Key, r.City }.Where(s => !string.IsNullOrWhiteSpace(s))));

        /// <summary>One fetched client row.</summary>
        private sealed record Row(Guid Id, string Name, string Key, string? City);

        /// <summary>Chosen client: name and possible supplementary information.</summary>
        public sealed record ClientChoice(Guid Id, string Name, string Detail);
    }
}
