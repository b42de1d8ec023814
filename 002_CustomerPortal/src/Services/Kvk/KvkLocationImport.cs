namespace CustomerPortal.Services.Kvk;

using System.Security.Cryptography;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Brings a company's KVK locations into its list of locations: each selected KVK
/// vestiging becomes an ordinary <see cref="CompanyLocation" />, matched on its number
/// or, failing that, on its address.
///
/// Applying always works from the list that was <i>shown</i>, sealed into the page: a
/// second KVK call between the two could otherwise make the portal keep a place the
/// customer had agreed to remove, or remove one nobody has seen go.
/// </summary>
public class KvkLocationImport(
    AppDbContext db,
    KvkApi api,
    CompanyLocations locations,
    AuditLog audit,
    Notifier notifier,
    IDataProtectionProvider protection,
    TimeProvider clock)
{
    public const string AppliedEvent = "customer.kvk_locations_applied";

    /// <summary>Long enough to pick the rows one by one and confirm; short enough that the
    /// sealed registry never lingers in a page's history.</summary>
    static readonly TimeSpan SealedFor = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The KVK places of this customer, each with the portal's location it matches and
    /// whether the two differ, plus the portal's numbered locations KVK no longer lists.
    /// </summary>
    /// <remarks>Reads the stored list rather than trusting the sealed one: <see cref="ReopenAsync"/>
    /// may run on a later request than <see cref="PreviewAsync"/>, and the portal's list is the
    /// only part that changes in between.</remarks>
    public async Task<KvkLocationPreview?> CompareAsync(
        Guid customerId, KvkBranchList list, KvkEnvironment environment, string sealedList,
        CancellationToken ct = default)
    {
        var current = await db.CompanyLocations.AsNoTracking()
            .Where(l => l.CustomerId == customerId).ToListAsync(ct);
        var rows = new List<KvkLocationRow>();
        foreach (var branch in list.Branches)
        {
            var location = Match(current, branch);
            // Without its number, a place that the portal already has at the very same
            // address is offered as a renumbering rather than as a new place.
            var bare = location == null
                ? SameAddress(current, LocationAddress.KeyFromText(branch.AddressText), branch.Vestigingsnummer) : null;
            if (bare != null)
            {
                // The row is marked for applying by default when KVK calls it main or the portal's
                // row has no number yet; a numbered place elsewhere in the list is only suggested.
                rows.Add(new KvkLocationRow(branch, bare,
                    false, branch.IsMain || bare.Vestigingsnummer == null));
                continue;
            }
            if (location == null) { rows.Add(new KvkLocationRow(branch, null, false, true)); continue; }

            // A missing name on either side does not count as a difference, but a missing KVK
            // address always does.
            var same = location.Vestigingsnummer == branch.Vestigingsnummer
                && (location.Name == null || branch.Name == null || Squash(location.Name) == Squash(branch.Name))
                && branch.AddressText != null
                && Squash(CompanyLocations.AddressText(location.Street, CompanyLocation.JoinNumber(
                    location.HouseNumber, location.HouseNumberAddition), location.Postcode, location.City,
                    location.Country) ?? "") == Squash(branch.AddressText)
                && location.IsMain == branch.IsMain;
            // A differing place is only ticked by default when it came from KVK before; a
            // hand-entered place is left for the user to choose.
            rows.Add(new KvkLocationRow(branch, location, same,
                !same && location.Source == LocationSource.Kvk));
        }

        var listed = list.Branches.Select(b => b.Vestigingsnummer).ToHashSet();
        // Only numbered places can be reported as gone; places without a number were never tied to
        // KVK.
        var removed = current.Where(l => l.Vestigingsnummer != null && !listed.Contains(l.Vestigingsnummer)).ToList();
        return new KvkLocationPreview(list.KvkNumber, environment, list.Total, rows, removed, sealedList);
    }

    /// <summary>
    /// Re-reads the list behind a page's sealed hand-back without a second KVK call, and
    /// compares it again with the portal's current list.
    /// </summary>
    public async Task<KvkLocationPreview?> ReopenAsync(Guid customerId, string sealedList, CancellationToken ct = default)
    {
        var sealed_ = Unseal(customerId, sealedList);
        return sealed_ == null ? null : await CompareAsync(customerId, sealed_.List, sealed_.Environment, sealedList, ct);
    }

    /// <inheritdoc cref="ImportAsync(Guid, KvkBranchList, KvkEnvironment, IReadOnlyCollection{string}, string, CancellationToken)" />
    public async Task<KvkLocationImportResult?> ImportAsync(
        Guid customerId, string sealedList, IReadOnlyCollection<string> selected, string actorName,
        CancellationToken ct = default)
    {
        // Null means the hand-back did not open, has expired or was sealed for another customer;
        // the caller then has nothing to apply and no KVK call is made.
        var listSealed = Unseal(customerId, sealedList);
        return listSealed == null ? null
            : await ImportAsync(customerId, listSealed.List, listSealed.Environment, selected, actorName, ct);
    }

    /// <summary>
    /// Writes the selected locations of <paramref name="list" /> into the customer's list.
    /// </summary>
    public async Task<KvkLocationImportResult> ImportAsync(
        Guid customerId, KvkBranchList list, KvkEnvironment environment, IReadOnlyCollection<string> selected,
        string actorName, CancellationToken ct = default)
    {
        var customer = await db.Customers.Include(c => c.Profile).SingleAsync(c => c.Id == customerId, ct);
        var current = await db.CompanyLocations.Where(l => l.CustomerId == customerId).ToListAsync(ct);

        var changes = new List<string>();
        var warnings = new List<string>();
        var now = clock.GetUtcNow();

        // The main location is applied first, so the places after it find a main place.
        foreach (var src in list.Branches.Where(b => selected.Contains(b.Vestigingsnummer)).OrderByDescending(b => b.IsMain))
        {
            var profile = await api.GetVestigingsprofielAsync(src.Vestigingsnummer, ct);
            if (!profile.Ok) { warnings.Add(KvkApi.Message(profile.Problem)); continue; }
            var branchProfile = profile.Value;

            // A postal address only (a PO box) is not where the place is.
            var address = branchProfile.Address is { IsPostal: false, } address_
                && !LocationAddress.IsPostal(address_.Street) ? address_ : null;
            var (housenumber, houseAddition) = CompanyLocation.SplitNumber(address?.HouseNumber);
            var street = address == null ? null
                : LocationAddress.Key(DutchNumbers.NormalizePostcode(address.Postcode, address.Country) ?? address.Postcode,
                    housenumber, houseAddition, address.Country);
            var willBeMain = src.IsMain || branchProfile.IsMain;

            // Which place the number wins: the one already carrying the number, or -
            // only when the portal's row has none - the one at the same address, which
            // is where the compare panel shows a renumbering.
            var location = Match(current, src);
            // One postcode / number may not be two places: a place without a number that
            // the portal already has at the same address is renumbered, instead of being
            // added a second time.
            var bareMatch = street != null
                && (location == null || LocationAddress.Key(location) != street)
                    ? SameAddress(current, street, src.Vestigingsnummer, location) : null;
            // Only a place with no match of its own that will not become main is folded into the
            // bare row; a main branch continues below so it can take that row over fully and be
            // set as main.
            if (bareMatch != null && location == null && !willBeMain)
            {
                var describedBare = CompanyLocations.Describe(bareMatch);
                // The number is only moved onto the bare row when no other row in the list carries
                // it yet, so the unique number is never written twice.
                if (bareMatch.Vestigingsnummer == null && current.All(l => l.Vestigingsnummer != src.Vestigingsnummer))
                    bareMatch.Vestigingsnummer = src.Vestigingsnummer;
                bareMatch.Name ??= Limit(branchProfile.Name ?? src.Name, 200);
                var described = CompanyLocations.Describe(bareMatch);
                // UpdatedAt is only bumped when the description actually changed, so an unchanged
                // place does not look edited.
                if (describedBare != described) bareMatch.UpdatedAt = now;
                changes.Add(describedBare == described
                    ? $"KVK location {src.Vestigingsnummer} is at the address of '{describedBare}': not added as a second location"
                    : $"KVK location {src.Vestigingsnummer} is at the same address: '{describedBare}' -> '{described}'");
                continue;
            }
            // A main branch that found no numbered place takes over the place at its address
            // instead of adding a second one there.
            location ??= bareMatch;
            if (location == null && address == null)
            {
                warnings.Add("A location has only a postal address at KVK, so it was not added as a location.");
                continue;
            }

            var before = location == null ? null : CompanyLocations.Describe(location);
            if (location == null)
            {
                location = new CompanyLocation
                {
                    Id = Guid.NewGuid(), CustomerId = customerId, CreatedAt = now,
                };
                db.CompanyLocations.Add(location);
                current.Add(location);
            }
            location.Name = Limit(branchProfile.Name ?? src.Name, 200);
            // When another row already carries this number, the number stays there and
            // this place is saved without it rather than failing on a duplicate.
            if (!current.Any(l => l != location && l.Vestigingsnummer == src.Vestigingsnummer))
                location.Vestigingsnummer = src.Vestigingsnummer;

            if (address != null)
            {
                // A KVK address with neither street nor city keeps the stored address instead of
                // blanking it.
                if (address.Street != null || address.City != null)
                {
                    location.Street = Limit(address.Street, 200);
                    location.HouseNumber = Limit(housenumber, 20);
                    location.HouseNumberAddition = Limit(houseAddition, 20);
                    // An unknown or missing country falls back to "NL", and the postcode is
                    // normalised for that country; when normalising gives nothing, the raw
                    // postcode is kept cut to 20 characters.
                    location.Country = Countries.IsKnown(address.Country) ? address.Country! : "NL";
                    location.Postcode = DutchNumbers.NormalizePostcode(address.Postcode, location.Country) ?? Limit(address.Postcode, 20);
                    location.City = Limit(address.City, 100);
                }
            }
            // A place KVK has ended is made inactive, unless it is the main one.
            location.IsActive = branchProfile.EndDate == null || location.IsMain;
            location.Source = LocationSource.Kvk;
            location.KvkFetchedAt = now;
            location.UpdatedAt = now;

            if (willBeMain) changes.AddRange(locations.SetMain(customer, current, location));
            else if (!current.Any(l => l.IsMain)) changes.AddRange(locations.SetMain(customer, current, location));

            var after = CompanyLocations.Describe(location);
            // The location line is inserted at the front so it reads before the SetMain lines this
            // same branch produced.
            if (before != after) changes.Insert(0, before == null
                ? $"Location added from KVK: '{after}'"
                : $"Location from KVK: '{before}' -> '{after}'");
        }

        // With no change there is no audit entry and no notification, but SaveChangesAsync still
        // runs, so a renumbering that changed nothing visible is still stored.
        if (changes.Count > 0)
        {
            audit.Add(AppliedEvent, customerId, nameof(CompanyLocation), customerId.ToString(), new
            {
                kvk = list.KvkNumber, environment = environment.ToString(),
                locations = selected.Where(s => list.Branches.Any(b => b.Vestigingsnummer == s)).ToList(), changes, by = actorName,
            });
            await notifier.QueueAsync(customer, customer.AccountManagerId, "company details changed", changes, ct);
        }
        await db.SaveChangesAsync(ct);
        // The same KVK problem reported for several branches appears once.
        return new KvkLocationImportResult(changes, warnings.Distinct().ToList());
    }

    /// <summary>
    /// The place carrying the branch's number; for the main branch, else the main place
    /// that has no number yet.
    /// </summary>
    static CompanyLocation? Match(List<CompanyLocation> current, KvkBranch branch)
    {
        var location = current.FirstOrDefault(l => l.Vestigingsnummer == branch.Vestigingsnummer);
        if (location == null)
        {
            // Only the main branch may fall back to a place without a number, because the main
            // place without one is taken to be the same place.
            if (!branch.IsMain) return null;
            location = current.FirstOrDefault(l => l.IsMain && l.Vestigingsnummer == null);
        }
        return location;
    }

    /// <summary>The place at the same address whose number agrees with the branch's, other
    /// than <paramref name="except" />; the main place first when there is more than one.</summary>
    static CompanyLocation? SameAddress(List<CompanyLocation> current, string? key, string vestigingsnummer,
        CompanyLocation? except = null) =>
        key == null ? null
            : current.Where(l => !ReferenceEquals(l, except) && LocationAddress.Key(l) == key
                && LocationAddress.NumbersAgree(l.Vestigingsnummer, vestigingsnummer)).OrderByDescending(l => l.IsMain).FirstOrDefault();

    /// <summary>Lower case, without white space, hyphens and commas, so names and addresses
    /// compare on their content.</summary>
    static string Squash(string text) =>
        new(text.Where(c => !char.IsWhiteSpace(c) && c is not ('-' or ',')).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Limit(null, 20) is null and Limit("abcdef", 3) is "abc": values are cut to the column
    /// lengths rather than failing on save.
    /// </summary>
    static string? Limit(string? text, int max) => text is null ? null : text.Length <= max ? text : text[..max];

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The purpose string isolates these payloads from every other protector; changing it makes
    /// every page already open fail to reopen or apply.
    /// </summary>
    ITimeLimitedDataProtector Protector =>
        protection.CreateProtector("CustomerPortal.KvkLocations.v1").ToTimeLimitedDataProtector();

    /// <summary>
    /// Looks the registry up and compares it with the portal's list of addresses for
    /// this customer. Nothing is changed. The list and the environment travel with
    /// the page, sealed with the data protection keys, so that the Apply that follows
    /// works from precisely this registry and not from a second KVK call - see
    /// <see cref="ImportAsync(Guid, string, IReadOnlyCollection{string}, string, CancellationToken)" />.
    /// </summary>
    public async Task<(KvkLocationPreview? Preview, string? Problem)> PreviewAsync(
        Guid customerId, string kvkNumber,
        CancellationToken ct = default)
    {
        var result = await api.GetVestigingenAsync(kvkNumber, ct);
        if (!result.Ok) return (null, KvkApi.Message(result.Problem));

        var environment = (await api.SettingsAsync(ct)).Environment;
        // The customer id goes into the sealed payload so that a hand-back copied into another
        // customer's page fails in Unseal rather than importing a foreign registry there.
        var sealedList = Protector.Protect(JsonSerializer.Serialize(new Sealed(customerId, environment, result.Value), Json), SealedFor);
        var preview = await CompareAsync(customerId, result.Value, environment, sealedList, ct);
        return (preview, null);
    }

    /// <summary>What the page carries back: the list as it was shown, for this customer and
    /// environment.</summary>
    sealed record Sealed(Guid CustomerId, KvkEnvironment Environment, KvkBranchList List);

    /// <summary>The sealed list, or null when it does not open, has expired or belongs to
    /// another customer.</summary>
    Sealed? Unseal(Guid customerId, string sealedList)
    {
        if (string.IsNullOrEmpty(sealedList)) return null;
        try
        {
            var sealed_ = JsonSerializer.Deserialize<Sealed>(Protector.Unprotect(sealedList), Json);
            // A payload that opens but names another customer is treated like one that does not
            // open at all.
            return sealed_ != null && sealed_.CustomerId == customerId ? sealed_ : null;
        }
        catch (Exception e) when (e is CryptographicException or JsonException or FormatException) { return null; }
    }
}
