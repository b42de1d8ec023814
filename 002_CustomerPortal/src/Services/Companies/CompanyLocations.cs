/*
 * Manages the locations of one customer's company: listing, validation, saving, promoting a
 * location to main, removal, and resolving suspected duplicate pairs. Each write loads the
 * customer's locations as tracked entities and changes them in memory. It then adds an audit
 * entry, queues a "company details changed" notification to the account manager, and calls
 * SaveChangesAsync. SetMain is the shared step that moves the main flag and copies the main
 * location's address into the company profile. Describe and AddressText build the readable text
 * used in messages, audit entries and change detection.
 */
using System.Linq;
using CustomerPortal.Data;

namespace CustomerPortal.Services.Companies;
public class CompanyLocations
{
    private readonly AppDbContext _db;
    private readonly AuditLog _audit;
    private readonly Notifier _notifier;
    private readonly Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> _localizer;
    /// <summary>
    /// Every CreatedAt and UpdatedAt set here comes from this injected TimeProvider.
    /// </summary>
    private readonly System.TimeProvider _clock;
    /// <summary>
    /// Audit event names for add, change and removal. Merge and keep-both decisions use their own
    /// literal event names further down.
    /// </summary>
    public const string AddedEvent = "customer.location_added";
    public const string ChangedEvent = "customer.location_changed";
    public const string RemovedEvent = "customer.location_removed";
    public CompanyLocations(AppDbContext db, AuditLog audit, Notifier notifier,
        Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> L,
        System.TimeProvider clock)
    { _db = db; _audit = audit; _notifier = notifier; _localizer = L; _clock = clock; }
    /// <summary>
    /// Filters by customer in the database without tracking, then sorts in memory. Main comes
    /// first, then active before closed, then by name and city. Because the sort runs after
    /// ToListAsync, names are compared with .NET's default string comparer rather than the database
    /// collation.
    /// </summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.List<CompanyLocation>> ListAsync(System.Guid customerId, System.Threading.CancellationToken ct = default)
    {
        return (await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToListAsync(
            System.Linq.Queryable.Where(Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(_db.CompanyLocations),
                (CompanyLocation l) => l.CustomerId == customerId), ct))
            .OrderByDescending(l => l.IsMain).ThenByDescending(l => l.IsActive).ThenBy(l => l.Name).ThenBy(l => l.City).ToList();
    }
    /// <summary>
    /// Returns field name to localized message, so an empty dictionary means the input is valid.
    /// The checks are independent, so several fields can fail at once. A missing street and city
    /// are reported together under "Street".
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string> Validate(LocationInput input)
    {
        System.Collections.Generic.Dictionary<string, string> errors = new();
        if (!Countries.IsKnown(input.Country)) errors["Country"] = _localizer["Choose a country."];
        if (string.IsNullOrWhiteSpace(input.Street) && string.IsNullOrWhiteSpace(input.City)) errors["Street"] = _localizer["Enter at least the street or the city of the location."];
        // A blank postcode is allowed. A filled one must normalize for the given country, so the
        // same text can pass for one country and fail for another.
        if (!string.IsNullOrWhiteSpace(input.Postcode) && DutchNumbers.NormalizePostcode(input.Postcode, input.Country) is null) errors["Postcode"] = _localizer["A Dutch postcode is four digits and two letters, like 1234 AB."];
        if (!string.IsNullOrWhiteSpace(input.Vestigingsnummer) && DutchNumbers.NormalizeVestigingsnummer(input.Vestigingsnummer) is null) errors["Vestigingsnummer"] = _localizer["A vestigingsnummer has 12 digits."];
        // Mirrors SaveAsync, which forces a main location to stay active.
        if (input.IsMain && !input.IsActive) errors["IsActive"] = _localizer["The main location cannot be closed. Make another location the main one first."];
        return errors;
    }
    /// <summary>
    /// Returns a localized error message, or "" on success and also when nothing changed. It
    /// returns null when locationId does not match any location of this customer.
    /// </summary>
    public async System.Threading.Tasks.Task<string> SaveAsync(System.Guid customerId, System.Guid? locationId, LocationInput input,
        string actorName, System.Threading.CancellationToken ct = default)
    {
        // SingleAsync throws if the customer does not exist. Profile is included because SetMain
        // reads and may replace it.
        Customer customer = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.SingleAsync(Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.Include(_db.Customers, c => c.Profile),
            c => c.Id == customerId, ct);
        // Loaded with tracking, so changes made to these entities here or in SetMain are written
        // by SaveChangesAsync.
        System.Collections.Generic.List<CompanyLocation> saved = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToListAsync(System.Linq.Queryable.Where(_db.CompanyLocations,
            l => l.CustomerId == customerId), ct);
        string? number = DutchNumbers.NormalizeVestigingsnummer(input.Vestigingsnummer);
        // The edited location is excluded from the comparison. For a new location, locationId is
        // null, so every stored location is compared.
        if (number is not null && saved.Any(l => l.Vestigingsnummer == number && l.Id != locationId))
            return _localizer["Another location of this company already has vestigingsnummer {0}.", number];
        string? key = LocationAddress.Key(input.Postcode, input.HouseNumber, input.HouseNumberAddition, input.Country);
        CompanyLocation? edited = locationId is { } editedId ? saved.SingleOrDefault(l => l.Id == editedId) : null;
        // The address duplicate check runs only for new locations or when the address key changes.
        // Re-saving a location whose address is unchanged is never blocked, even if another
        // location shares that address. A twin must also pass LocationAddress.NumbersAgree with
        // the new vestigingsnummer.
        if (key is not null && (edited is null || LocationAddress.Key(edited) != key))
        {
            CompanyLocation? twin = saved.FirstOrDefault(l => l.Id != locationId && LocationAddress.Key(l) == key
                && LocationAddress.NumbersAgree(l.Vestigingsnummer, number));
            if (twin is not null) return _localizer["This company already has a location at this address: {0}. Change that location instead.", Describe(twin)];
        }
        string? before = null;
        string? beforePhone = null, beforeEmail = null;
        CompanyLocation location;
        if (locationId is { } id)
        {
            CompanyLocation? found = saved.SingleOrDefault(l => l.Id == id);
            if (found is null) return null;
            location = found; before = Describe(location);
            beforePhone = location.Phone; beforeEmail = location.Email;
            // A main location cannot be demoted through this form. Main only moves when another
            // location is made main.
            if (location.IsMain && !input.IsMain) input.IsMain = true;
        }
        else
        {
            // The new location is added both to the context and to saved, so the main-location
            // check and SetMain below see it.
            location = new CompanyLocation { Id = System.Guid.NewGuid(), CustomerId = customerId, CreatedAt = _clock.GetUtcNow(), Source = LocationSource.Manual };
            _db.CompanyLocations.Add(location);
            saved.Add(location);
        }
        // The trimmed, upper-cased country is stored and also drives postcode normalization.
        string country = input.Country.Trim().ToUpperInvariant();
        location.Name = Clean(input.Name);
        location.Street = Clean(input.Street);
        location.HouseNumber = Clean(input.HouseNumber);
        location.HouseNumberAddition = Clean(input.HouseNumberAddition);
        location.Postcode = DutchNumbers.NormalizePostcode(input.Postcode, country);
        location.City = Clean(input.City);
        location.Country = country;
        location.Vestigingsnummer = number;
        location.Phone = Clean(input.Phone);
        location.Email = Clean(input.Email)?.ToLowerInvariant();
        // A main location is always saved as active, even if the input says closed.
        location.IsActive = input.IsActive || input.IsMain;
        location.Source = LocationSource.Manual;
        location.UpdatedAt = _clock.GetUtcNow();
        // Main is requested either explicitly or when no other location is main. For example, a
        // customer's first location saved with IsMain false still becomes main, and its address is
        // copied into the profile.
        bool asksForMain = input.IsMain || !saved.Any(l => l.IsMain && l.Id != location.Id);
        System.Collections.Generic.List<string> changes = new();
        if (asksForMain) changes.AddRange(SetMain(customer, saved, location));
        string after = Describe(location);
        // Describe covers name, address, number and active state, and phone and email are compared
        // separately. When all of these match and SetMain reported no profile change, the tracker
        // is cleared, so the reassigned values and UpdatedAt are not saved and nothing is audited
        // or notified. A new location never matches, because before is null.
        if (before == after && location.Phone == beforePhone && location.Email == beforeEmail && changes.Count == 0) { _db.ChangeTracker.Clear(); return ""; }
        // The summary line goes first, ahead of any profile address line from SetMain.
        changes.Insert(0, before is null ? "Location added: '" + after + "'" : $"Location: '{before}' -> '{after}'");
        _audit.Add(before is null ? AddedEvent : ChangedEvent, customerId, "CompanyLocation", location.Id.ToString(),
            new { Before = before, After = after, location.IsMain, location.IsActive, Reason = actorName });
        await _notifier.QueueAsync(customer, customer.AccountManagerId, "company details changed", changes, ct);
        await _db.SaveChangesAsync(ct);
        return "";
    }
    /// <summary>
    /// Returns false when the location is not one of this customer's. Returns true without any
    /// writes when it is already main.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> MakeMainAsync(System.Guid customerId, System.Guid locationId, string actorName, System.Threading.CancellationToken ct = default)
    {
        Customer customer = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.SingleAsync(Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.Include(_db.Customers, c => c.Profile),
            c => c.Id == customerId, ct);
        System.Collections.Generic.List<CompanyLocation> saved = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToListAsync(System.Linq.Queryable.Where(_db.CompanyLocations,
            l => l.CustomerId == customerId), ct);
        CompanyLocation? location = saved.SingleOrDefault(l => l.Id == locationId);
        if (location is null) return false;
        if (location.IsMain) return true;
        // Making a closed location main reopens it.
        location.IsActive = true;
        location.UpdatedAt = _clock.GetUtcNow();
        System.Collections.Generic.List<string> changes = SetMain(customer, saved, location);
        changes.Insert(0, "Main location: '" + Describe(location) + "'");
        _audit.Add(ChangedEvent, customerId, "CompanyLocation", location.Id.ToString(), new
        {
            After = Describe(location),
            Reason = actorName,
        });
        await _notifier.QueueAsync(customer, customer.AccountManagerId, "company details changed", changes, ct);
        await _db.SaveChangesAsync(ct);
        return true;
    }
    /// <summary>
    /// Returns null on success or a localized reason. The lookup also filters by customer, so
    /// another customer's location id reads as not found.
    /// </summary>
    public async System.Threading.Tasks.Task<string?> RemoveAsync(System.Guid customerId, System.Guid locationId, string actorName, System.Threading.CancellationToken ct = default)
    {
        CompanyLocation? location = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.SingleOrDefaultAsync(_db.CompanyLocations,
            l => l.Id == locationId && l.CustomerId == customerId, ct);
        if (location is null) return _localizer["This location was not found."];
        // The main location backs the profile address, so it has to be demoted by promoting
        // another location first.
        if (location.IsMain) return _localizer["The main location is the company's address and cannot be removed. Make another location the main one first, or change its address."];
        Customer customer = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.SingleAsync(_db.Customers, c => c.Id == customerId, ct);
        _db.CompanyLocations.Remove(location);
        _audit.Add(RemovedEvent, customerId, "CompanyLocation", location.Id.ToString(), new
        {
            Name = Describe(location),
            Vestigingsnummer = location.Vestigingsnummer,
            Reason = actorName,
        });
        // Describe still works after Remove, because the entity object keeps its values until the
        // save.
        await _notifier.QueueAsync(customer, customer.AccountManagerId, "company details changed", new[] { "Location removed: '" + Describe(location) + "'" }, ct);
        await _db.SaveChangesAsync(ct);
        return null;
    }
    /// <summary>
    /// Returns null on success or a message when the two ids are not a valid duplicate pair. The
    /// twin's name, phone and email go into the audit entry before JoinAsync changes anything.
    /// </summary>
    public async System.Threading.Tasks.Task<string?> MergeDuplicateAsync(System.Guid customerId, System.Guid keepId, System.Guid twinId, string actorName, System.Threading.CancellationToken ct = default)
    {
        DuplicateLocations.Pair? pair = await PairAsync(customerId, keepId, twinId, ct);
        if (pair is null) return "These locations are not at the same address, or each has its own vestigingsnummer.";
        Customer customer = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.SingleAsync(_db.Customers, c => c.Id == customerId, ct);
        CompanyLocation keep = pair.Keep, twin = pair.Twin;
        string survivor = Describe(keep), removed = Describe(twin);
        _audit.Add("customer.location_duplicate_merged", customerId, "CompanyLocation", keep.Id.ToString(), new
        {
            Survivor = survivor,
            Removed = removed,
            TwinId = twin.Id,
            TwinPhone = twin.Phone,
            TwinEmail = twin.Email,
            TwinName = twin.Name,
            Reason = "Possible duplicate locations: merged by staff",
            By = actorName,
        });
        // JoinAsync and the final save run inside one transaction, so work that JoinAsync does
        // against the database is committed or rolled back together with the save.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        string? into = await DuplicateLocations.JoinAsync(_db, keep, twin, _clock.GetUtcNow(), ct);
        await _notifier.QueueAsync(customer, customer.AccountManagerId, "company details changed", new[] { $"Locations merged: '{removed}' into '{into}'" }, ct);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return null;
    }
    /// <summary>
    /// Records that staff chose to keep both locations, as a Setting row under the key from
    /// DuplicateLocations.KeptKey. Repeating the call does not add a second row, but it does add
    /// another audit entry.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> KeepBothAsync(System.Guid customerId, System.Guid keepId, System.Guid twinId, string actorName, System.Threading.CancellationToken ct = default)
    {
        DuplicateLocations.Pair? pair = await PairAsync(customerId, keepId, twinId, ct);
        if (pair is null) return false;
        string key = DuplicateLocations.KeptKey(keepId, twinId);
        if (!await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AnyAsync(_db.Settings, s => s.Key == key, ct))
            _db.Settings.Add(new Setting { Key = key, Value = "1", UpdatedAt = _clock.GetUtcNow() });
        _audit.Add("customer.location_duplicate_kept", customerId, "CompanyLocation", pair.Keep.Id.ToString(), new
        {
            Locations = new[] { Describe(pair.Keep), Describe(pair.Twin) },
            LocationIds = new[] { pair.Keep.Id, pair.Twin.Id },
            Reason = actorName,
        });
        await _db.SaveChangesAsync(ct);
        return true;
    }
    /// <summary>
    /// Returns null when both ids are equal, when either location is missing or belongs to another
    /// customer, when the addresses differ, or when the vestigingsnummers do not agree. The keep
    /// and twin roles come from DuplicateLocations.Ordered, not from argument order, so the
    /// caller's keepId is not always the survivor.
    /// </summary>
    private async System.Threading.Tasks.Task<DuplicateLocations.Pair?> PairAsync(System.Guid customerId, System.Guid a, System.Guid b, System.Threading.CancellationToken ct)
    {
        if (a == b) return null;
        System.Collections.Generic.List<CompanyLocation> both = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToListAsync(System.Linq.Queryable.Where(_db.CompanyLocations,
            l => l.CustomerId == customerId && (l.Id == a || l.Id == b)), ct);
        if (both.Count != 2 || !LocationAddress.Same(both[0], both[1]) || !LocationAddress.NumbersAgree(both[0].Vestigingsnummer, both[1].Vestigingsnummer)) return null;
        System.Collections.Generic.List<CompanyLocation> ordered = DuplicateLocations.Ordered(both);
        return new DuplicateLocations.Pair(ordered[0], ordered[1]);
    }
    /// <summary>
    /// Changes only entities in the given list and the customer's profile, and leaves saving to the
    /// caller. The returned list holds one address change line, or is empty when the profile
    /// already had the main location's address.
    /// </summary>
    public System.Collections.Generic.List<string> SetMain(Customer customer, System.Collections.Generic.List<CompanyLocation> locations, CompanyLocation main)
    {
        System.Collections.Generic.List<string> note = new();
        // Other locations are matched by reference, so main must be the same instance that sits in
        // locations.
        foreach (CompanyLocation other in locations.Where(l => l.IsMain && !ReferenceEquals(l, main))) { other.IsMain = false; other.UpdatedAt = _clock.GetUtcNow(); }
        main.IsMain = true;
        main.IsActive = true;
        CompanyProfile? profile = customer.Profile;
        // A missing profile is created and attached here, so the main address always has a profile
        // to go into.
        if (profile is null) { profile = new CompanyProfile { CustomerId = customer.Id, UpdatedAt = _clock.GetUtcNow() }; _db.CompanyProfiles.Add(profile); customer.Profile = profile; }
        if (!AppDbContext.SameAddress(profile, main))
        {
            string? old = AddressText(profile.Street, profile.HouseNumber, profile.Postcode, profile.City, profile.Country);
            profile.Street = main.Street;
            // The profile stores house number and addition as one combined value, while locations
            // keep them separate.
            profile.HouseNumber = CompanyLocation.JoinNumber(main.HouseNumber, main.HouseNumberAddition);
            profile.Postcode = main.Postcode;
            profile.City = main.City;
            profile.Country = main.Country;
            profile.UpdatedAt = _clock.GetUtcNow();
            note.Add($"Address: '{old}' -> '{AddressText(profile.Street, profile.HouseNumber, profile.Postcode, profile.City, profile.Country)}'");
        }
        return note;
    }
    /// <summary>
    /// Joins name, address, bracketed vestigingsnummer and "closed" with ", ", dropping blank
    /// parts. An active location with no number shows only name and address.
    /// </summary>
    public static string Describe(CompanyLocation l) =>
        string.Join(", ", new[] { l.Name, AddressText(l.Street, CompanyLocation.JoinNumber(l.HouseNumber, l.HouseNumberAddition), l.Postcode, l.City, l.Country),
            l.Vestigingsnummer is null ? null : "(" + l.Vestigingsnummer + ")", l.IsActive ? null : "closed" }.Where(x => !string.IsNullOrWhiteSpace(x)));
    /// <summary>
    /// Space-joins the non-blank parts and hides the country when it is "NL" or null. For example,
    /// ("Kade", "12", "1234 AB", "Utrecht", "NL") gives "Kade 12 1234 AB Utrecht", and with "BE"
    /// the result ends in " BE". It returns null when all parts are blank.
    /// </summary>
    public static string? AddressText(string? street, string? number, string? postcode, string? city, string? country)
    {
        string text = string.Join(" ", new[] { street, number, postcode, city,
            country is null or "NL" ? null : country }.Where(x => !string.IsNullOrWhiteSpace(x)));
        return text.Length == 0 ? null : text;
    }
    /// <summary>
    /// Blank or whitespace input becomes null. Otherwise the value is trimmed and control
    /// characters are stripped, so a value made only of non-whitespace control characters comes out
    /// as an empty string, not null.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value)
        ? null : new string(value.Trim().Where(c => !char.IsControl(c)).ToArray());
}
