using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// Finding and merging locations a customer has entered twice.
///
///   the same address and nothing typed that disagrees -> merged at once.  <see cref="MergeAsync"/>
///   other locations at the same address -> offered as a pair, unless the customer chose to keep both.
///                                          <see cref="JoinAsync"/> + <see cref="KeptKey"/>
/// </summary>
public static class DuplicateLocations
{
    /// <summary>
    /// Audit event names are matched as exact strings, so renaming one splits the audit trail.
    /// </summary>
    public const string MergedEvent = "customer.location_duplicate_merged";
    public const string KeptEvent = "customer.location_duplicate_kept";
    /// <summary>
    /// Settings whose keys start with this prefix are read back by PossibleAsync to skip pairs
    /// already decided.
    /// </summary>
    private const string KeptPrefix = "Locations:KeepBoth:";
    /// <summary>
    /// Present once MergeOnceAsync has finished; deleting it makes the merge run again on the next
    /// call.
    /// </summary>
    private const string DoneKey = "Upgrades:DuplicateLocationsMerged";

    /// <summary>The setting key that records a pair the customer chose to keep, the same for either order.</summary>
    public static string KeptKey(Guid a, Guid b) => KeptPrefix + (a.CompareTo(b) < 0 ? $"{a}:{b}" : $"{b}:{a}");

    /// <summary>
    /// The one to keep first: the main location, then the one with a vestigingsnummer, then the one KVK brought,
    /// then the oldest.
    /// </summary>
    public static List<CompanyLocation> Ordered(IEnumerable<CompanyLocation> place) =>
        [.. place.OrderByDescending(l => l.IsMain).ThenByDescending(l => l.Vestigingsnummer != null)
            .ThenByDescending(l => l.Source == LocationSource.Kvk).ThenBy(l => l.CreatedAt).ThenBy(l => l.Id)];

    /// <summary>A pair the customer has not decided about. <see cref="Keep"/> is the one to stay.</summary>
    public sealed record Pair(CompanyLocation Keep, CompanyLocation Twin);

    /// <summary>
    /// Reads without tracking, so the locations returned cannot be passed to JoinAsync on this
    /// context without attaching them.
    /// </summary>
    public static async Task<List<Pair>> PossibleAsync(AppDbContext db, Guid customerId, CancellationToken ct = default)
    {
        var all = await db.CompanyLocations.AsNoTracking().Where(l => l.CustomerId == customerId).ToListAsync(ct);
        // Keep-both keys are read for every customer, but each holds both location ids, so another
        // customer's key cannot match a pair here.
        var kept = (await db.Settings.AsNoTracking().Where(s => s.Key.StartsWith(KeptPrefix)).Select(s => s.Key).ToListAsync(ct)).ToHashSet();
        return Possible(all, kept);
    }

    /// <summary>
    /// Every pair in a group is offered, so three matching locations at one address give three
    /// pairs, each with the better-ranked one as Keep.
    /// </summary>
    public static List<Pair> Possible(IEnumerable<CompanyLocation> locations, IReadOnlySet<string> kept)
    {
        var pairs = new List<Pair>();
        foreach (var group in locations.Where(l => LocationAddress.Key(l) != null).GroupBy(l => LocationAddress.Key(l)!))
        {
            // A lone location at an address has no twin.
            if (group.Count() < 2) continue;
            var place = Ordered(group);
            for (var i = 0; i < place.Count; i++)
                for (var j = i + 1; j < place.Count; j++)
                    if (LocationAddress.NumbersAgree(place[i].Vestigingsnummer, place[j].Vestigingsnummer)
                        && !kept.Contains(KeptKey(place[i].Id, place[j].Id)))
                        pairs.Add(new Pair(place[i], place[j]));
        }
        return pairs;
    }

    /// <summary>The twin is removed, and its fields fill only those the kept one leaves empty.</summary>
    public static async Task<string> JoinAsync(AppDbContext db, CompanyLocation keep, CompanyLocation twin, DateTimeOffset now, CancellationToken ct)
    {
        // Read before removal so the twin's number can still fill the kept one afterwards.
        var number = twin.Vestigingsnummer;
        // The twin is saved away before the kept one takes its values, so two rows never hold the
        // same vestigingsnummer at once.
        db.CompanyLocations.Remove(twin);
        await db.SaveChangesAsync(ct);
        keep.Name ??= twin.Name;
        keep.Vestigingsnummer ??= number;
        keep.Phone ??= twin.Phone;
        keep.Email ??= twin.Email;
        keep.KvkFetchedAt ??= twin.KvkFetchedAt;
        // The KVK source moves over only when the kept location now carries the twin's own number.
        if (twin.Source == LocationSource.Kvk && keep.Vestigingsnummer == number)
            keep.Source = LocationSource.Kvk;
        keep.UpdatedAt = now;
        // Changes to keep are not saved here; the caller saves them.
        return CompanyLocations.Describe(keep);
    }

    /// <summary>
    /// Runs <see cref="MergeAsync"/> once per install; a setting remembers that it has run.
    /// </summary>
    public static async Task<int> MergeOnceAsync(AppDbContext db, AuditLog audit, TimeProvider clock, CancellationToken ct = default)
    {
        // Returns 0 without merging when the setting exists, so a second call cannot tell "nothing
        // merged" from "already done".
        if (await db.Settings.AnyAsync(s => s.Key == DoneKey, ct)) return 0;
        var merged = await MergeAsync(db, audit, clock, ct);
        // Written only after every merge has been saved, so a failure part way lets the next start
        // retry the rest.
        db.Settings.Add(new Setting { Key = DoneKey, Value = "1", UpdatedAt = clock.GetUtcNow() });
        await db.SaveChangesAsync(ct);
        return merged;
    }

    /// <summary>
    /// Merges, for every customer, the locations at one address that are <see cref="Exact"/> twins of the one
    /// to keep. Each merge is audited.
    /// </summary>
    public static async Task<int> MergeAsync(AppDbContext db, AuditLog audit, TimeProvider clock, CancellationToken ct = default)
    {
        // Loads every location of every customer in one query and tracks them, since JoinAsync
        // changes them.
        var all = await db.CompanyLocations.ToListAsync(ct);
        var merged = 0;
        foreach (var ofCustomer in all.GroupBy(l => l.CustomerId))
        {
            foreach (var ofPlace in ofCustomer.Where(l => LocationAddress.Key(l) != null).GroupBy(l => LocationAddress.Key(l)!))
            {
                // A single location at an address has nothing to merge with.
                if (ofPlace.Count() < 2) continue;
                var place = Ordered(ofPlace);
                // Every twin is compared with the top-ranked location only, never with another
                // twin.
                var keep = place[0];
                foreach (var twin in place.Skip(1))
                {
                    if (!Exact(keep, twin)) continue;
                    await using var tx = await db.Database.BeginTransactionAsync(ct);
                    // Described before JoinAsync, which fills the kept one's empty fields.
                    var before = CompanyLocations.Describe(keep);
                    var removed = CompanyLocations.Describe(twin);
                    var now = await JoinAsync(db, keep, twin, clock.GetUtcNow(), ct);
                    audit.Add(MergedEvent, keep.CustomerId, "CompanyLocation", keep.Id.ToString(),
                        new { Before = before, After = now, Removed = removed, TwinId = twin.Id, Reason = "Same address: one location" }, null, "system");
                    // Saved after each merge, so each merge and its audit entry are stored
                    // together.
                    await db.SaveChangesAsync(ct);
                    await tx.CommitAsync(ct);
                    merged++;
                }
            }
        }
        return merged;
    }

    /// <summary>
    /// Merged with no question: the same street, town, status, and nothing typed disagrees.
    /// Anything typed differently is a different place and the customer is asked.
    /// </summary>
    public static bool Exact(CompanyLocation keep, CompanyLocation twin) =>
        LocationAddress.Same(keep, twin)
        && Squash(keep.Street) == Squash(twin.Street)
        && Squash(keep.City) == Squash(twin.City)
        && keep.IsActive == twin.IsActive
        && Agrees(keep.Name, twin.Name)
        && LocationAddress.NumbersAgree(keep.Vestigingsnummer, twin.Vestigingsnummer)
        && Agrees(keep.Phone, twin.Phone)
        && Agrees(keep.Email, twin.Email);

    /// <summary>
    /// An empty or blank side agrees with anything; values otherwise must match after trimming,
    /// ignoring case.
    /// </summary>
    private static bool Agrees(string? a, string? b) => string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b) || string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps letters and digits only, lower-cased, so "Main St. 1" and "mainst1" compare equal.
    /// </summary>
    private static string Squash(string? text) => new((text ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}
