/*
 * Builds, from the KvK extracts in a bulk intake, the shareholdings between the chosen company and
 * the extract companies, and then creates what is missing. ListAsync rereads and reparses each
 * extract and keeps one per KvK number. It pairs organisation shareholders with the companies they
 * hold and marks each pair as already linked or refused by the legal structure rules. CreateAsync
 * recomputes that list and creates customers for the new companies, mapping each KvK number to a
 * structure key. It then links the unlinked pairs and records every new relation with the batch.
 * The keys must be complete and the relation snapshot taken before any linking starts.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Kvk;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Recognition;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// The company holdings in a KvK-extract batch. The documents are reparsed and the tree is
/// assembled on demand.
/// </summary>
public class BulkHoldings(
    AppDbContext db,
    BulkIntakeService bulk,
    TextExtractor extractor,
    StructureEditor structure,
    IStringLocalizer<SharedResource> L,
    TimeProvider clock)
{
    /// <summary>
    /// Caps the extracts read per call, since every call of ListAsync rereads and reparses each
    /// one.
    /// </summary>
    private const int MaxExtracts = 12;

    /// <summary>
    /// The holdings in the batch: the extract companies that hold or are held by another
    /// company in the batch (the owner included), with who bought whom. Evaluated each time;
    /// there are twelve extracts at most.
    /// </summary>
    public async Task<List<BulkHolding>> ListAsync(
        DocumentRequestViewer viewer, Guid userId, Guid intakeId, CancellationToken ct = default)
    {
        // No company chosen yet: nothing to show.
        if ((await bulk.FindAsync(viewer, userId, intakeId, ct))?.CustomerId is not { } companyId)
            return [];

        // The owner's KvK number ties links to the chosen company; without one the list is empty
        // (see the check below).
        var own = await db.CompanyProfiles.AsNoTracking()
            .Where(p => p.CustomerId == companyId).Select(p => p.KvkNumber).SingleOrDefaultAsync(ct);
        var ownName = await db.Customers.AsNoTracking()
            .Where(c => c.Id == companyId).Select(c => c.DisplayName).SingleAsync(ct);
        if (own is null) return [];
        // Takes only first copies with a non-empty hash, in upload order, so the first twelve
        // extracts win.
        var docs = await db.BulkIntakeItems.AsNoTracking()
            .Where(i => i.BulkIntakeId == intakeId
                && i.DocumentType == "kvk-extract"
                && i.DuplicateOfId == null && i.Sha256 != "")
            .OrderBy(i => i.Sequence).Select(i => i.Id).Take(MaxExtracts)
            .ToListAsync(ct);

        var items = new List<(BulkIntakeItem Item, KvkExtract Extract)>();
        foreach (var id in docs)
        {
            // An item that ReadItemAsync can't return is skipped silently.
            var read = await bulk.ReadItemAsync(viewer, userId, id, ct);
            if (read is not { } r) continue;
            var text = await extractor.ExtractAsync(r.Item.FileName, r.Content, ct);
            var extract = KvkExtractParser.Parse(text.Text);
            var kvk = DutchNumbers.NormalizeKvk(extract.KvkNumber);
            // Keeps the first extract per normalized number and stores that normalized number, so
            // every later comparison and dictionary key matches. Extracts without a usable number
            // are dropped.
            if (kvk is not null && items.All(e => e.Extract.KvkNumber != kvk))
                items.Add((r.Item, extract with { KvkNumber = kvk }));
        }
        // The name falls back from statutory name to company name to the number itself. The
        // deduplication above keeps ToDictionary from meeting a duplicate key.
        var names = items.ToDictionary(
            e => e.Extract.KvkNumber, e => e.Extract.Company.StatutoryName ?? e.Extract.CompanyName ?? e.Extract.KvkNumber);
        // Adds the owner even without its own extract, using its customer name, so links to it are
        // found.
        names[own] = ownName;

        // Who bought whom: only the direct holders that are themselves companies in the
        // batch – holders further up the chain have no extract here.
        var shares = new List<(string Holder, string Owned, decimal? Share)>();
        foreach (var (item, extract) in items)
            foreach (var e in extract.Entries.Where(e =>
                e.IsOrganisation && e.Role is ExtractRole.SoleShareholder or ExtractRole.Shareholder))
            {
                var holder = DutchNumbers.NormalizeKvk(e.KvkNumber);
                // Skips self-holding and holders outside the batch. A pair named twice keeps the
                // share of its first entry.
                if (holder is not null && holder != extract.KvkNumber && names.ContainsKey(holder)
                    && shares.All(l => l.Holder != holder || l.Owned != extract.KvkNumber))
                    shares.Add((holder, extract.KvkNumber, KvkExtractImport.RoleFor(e.Role).CapitalOwnership));
            }

        var kvks = names.Keys.ToList();
        var existing = await db.Customers.AsNoTracking()
            .Where(c => c.Profile != null && c.Profile.KvkNumber != null && kvks.Contains(c.Profile.KvkNumber))
            .Select(c => new { c.Id, Kvk = c.Profile!.KvkNumber!, c.ParentCustomerId })
            .ToListAsync(ct);
        // When several customers share a KvK number, the first one returned is used.
        var byKvk = existing
            .GroupBy(c => c.Kvk).Select(g => g.First())
            .ToDictionary(c => c.Kvk);

        // The owner's existing parent, so a holding above it counts as already linked.
        var parent = await db.Customers.Where(c => c.Id == companyId)
            .Select(c => c.ParentCustomerId).SingleAsync(ct);
        // The owner always maps to the chosen company, replacing any other customer with its
        // number.
        byKvk[own] = new { Id = companyId, Kvk = own, ParentCustomerId = parent };

        // The legal form of every company there is a holding for – the owner and the extract
        // companies – fetched once for the whole batch.
        var forms = items.ToDictionary(
            e => e.Extract.KvkNumber,
            e => KvkLegalForms.Map(e.Extract.LegalForm)
                ?? KvkExtractImport.FormOfName(names[e.Extract.KvkNumber]));
        // The owner's form comes from its profile, overriding whatever its extract says.
        forms[own]
            = await db.CompanyProfiles.AsNoTracking()
                .Where(p => p.CustomerId == companyId).Select(p => p.LegalForm).SingleAsync(ct);

        var holdings = new List<BulkHolding>();
        // The owner is never listed as a holding itself, only as one end of links.
        foreach (var (item, extract) in items.Where(e => e.Extract.KvkNumber != own))
        {
            var links = new List<BulkHoldingLink>();

            // A pair between two extract companies appears under both, once as holder and once as
            // owned.
            foreach (var (holder, owned, share) in shares.Where(l => l.Holder == extract.KvkNumber || l.Owned == extract.KvkNumber))
            {
                // Counts as linked when both ends are customers and the holder is the owned
                // company's parent or already has a shareholder relation. This costs one query per
                // link.
                var already = byKvk.TryGetValue(holder, out var h) && byKvk.TryGetValue(owned, out var o)
                    && (o.ParentCustomerId == h.Id
                        || await db.CompanyRelations.AnyAsync(r
                            => r.CustomerId == o.Id && r.HolderCustomerId == h.Id && r.Role == CompanyRole.Shareholder, ct));

                // Refusal text is worked out only for links not yet made.
                links.Add(new(holder, names[holder], owned, names[owned], share,
                    already, already ? null : StructureLimits(holder, owned)));
            }

            // Only companies with a shareholding in the batch are listed.
            if (links.Count == 0) continue;

            // ExistingId stays null when no customer has this number, which is what CreateAsync
            // uses to decide creation.
            holdings.Add(new(item.Id, item.FileName, names[extract.KvkNumber], extract.KvkNumber,
                forms[extract.KvkNumber], byKvk.GetValueOrDefault(extract.KvkNumber)?.Id, links));
        }
        return holdings;

        // Checks the holder as shareholder of the owned company by their forms and names. Returns
        // the localized reason, or null when allowed.
        string? StructureLimits(string holder, string owned)
        {
            var verdict = LegalStructureRules.Check(
                new(false, forms.GetValueOrDefault(holder), names[holder]),
                new(forms.GetValueOrDefault(owned), names[owned], StructureKind.Auto),
                CompanyRole.Shareholder);
            return verdict.Allowed ? null : LegalStructureRules.Say(L, verdict);
        }
    }

    /// <summary>
    /// Creates a company for each holding that isn't a customer yet and links the
    /// shareholdings in the structure, recording each change with the batch.
    /// </summary>
    public async Task<(bool Ok, string Message)> CreateAsync(
        DocumentRequestViewer viewer, Guid userId, Guid intakeId,
        IReadOnlyDictionary<string, bool> asClient, CancellationToken ct = default)
    {
        var bulkIntake = await bulk.FindAsync(viewer, userId, intakeId, ct);
        if (bulkIntake?.CustomerId is not { } companyId)
            return (false, L["Choose the company first (step 1)."]);

        // Recomputes from the database, so rows created or linked in an earlier call are skipped.
        var rows = (await ListAsync(viewer, userId, intakeId, ct)).Where(h => !h.Done).ToList();
        if (rows.Count == 0)
            return (false, L["There are no holdings to create."]);

        // Structure keys by KvK number, starting with the company itself.
        var own = await db.CompanyProfiles.AsNoTracking()
            .Where(p => p.CustomerId == companyId).Select(p => p.KvkNumber).SingleAsync(ct);
        var companyKey = StructureKeys.Company(companyId);
        // Maps KvK number to structure key. A link whose end never gets a key is skipped later.
        var keys = new Dictionary<string, string> { [own] = companyKey };

        var created = 0;
        var messages = new List<string>();
        foreach (var holding in rows)
        {
            // Existing customers are reused through their key and never created again.
            if (holding.ExistingId is { } existing)
            {
                keys[holding.Kvk] = StructureKeys.Company(existing);
                continue;
            }

            // A holding whose only links were refused ("e.v. / i.o."): don't write an empty one.
            if (holding.Links.Where(l => !l.Linked).All(l => l.Refused is not null)) continue;

            var made = await structure.NewCompanyAsync(companyId,
                holding.Name, holding.Kvk, holding.Form, null,
                asClient.GetValueOrDefault(holding.Kvk), ct);
            // On failure the message is kept and the number gets no key, so that holding's links
            // are skipped.
            if (!made.Ok || made.Key is not { } key) { messages.Add(made.Message); continue; }
            keys[holding.Kvk] = key;
            created++;
            // Only company keys ('c') are recorded; each creation is saved at once.
            if (StructureKeys.Parse(key) is ('c', var id, _))
            {
                await BulkIntakeChanges.RecordAsync(db, intakeId, "company", id,
                    holding.Name, clock, "holding", ct: ct);
                await db.SaveChangesAsync(ct);
            }
        }
        // The ids of every company involved, the owner included, for the relation snapshots.
        var companies = keys.Values.Select(StructureKeys.Parse)
            .Where(k => k is ('c', _, _)).Select(k => k.Value.Item2).ToList();

        // The ids present before linking; anything missing from this set afterwards counts as new.
        var before = await db.CompanyRelations.AsNoTracking()
            .Where(r => companies.Contains(r.CustomerId) || companies.Contains(r.HolderCustomerId))
            .Select(r => r.Id).ToListAsync(ct);
        var relationsBefore = before.ToHashSet();

        // The same link from two extracts, once.
        var linked = 0;
        // The same pair reaches here from both of its companies' rows; DistinctBy keeps the first.
        foreach (var link in rows
            .SelectMany(h => h.Links)
            .Where(l => !l.Linked)
            .DistinctBy(l => (l.HolderKvk, l.OwnedKvk)))
        {
            // Refused links report their reason and are never attempted.
            if (link.Refused is not null) { messages.Add(link.Refused); continue; }
            if (!keys.TryGetValue(link.HolderKvk, out var holder) || !keys.TryGetValue(link.OwnedKvk, out var owned)) continue;
            var outcome = await structure.LinkAsync(companyId, holder!, owned!,
                CompanyRole.Shareholder, link.Share, ct);
            if (outcome.Ok) linked++; else messages.Add(outcome.Message);
        }

        // Records every relation missing from the snapshot, whichever step created it.
        var after = await db.CompanyRelations.AsNoTracking()
            .Where(r => companies.Contains(r.CustomerId) || companies.Contains(r.HolderCustomerId))
            .Select(r => new { r.Id, Holder = r.Holder.DisplayName, Owned = r.Customer.DisplayName, r.Role }).ToListAsync(ct);
        foreach (var r in after.Where(r => !relationsBefore.Contains(r.Id)))
            await BulkIntakeChanges.RecordAsync(db, intakeId, "company_relation", r.Id,
                r.Holder + " → " + r.Owned, clock, r.Role.ToString(), ct: ct);
        await db.SaveChangesAsync(ct);

        var message = L["{0} holding(s) created and {1} share(s) linked in the structure.", created, linked].Value;
        // Ok stays true despite messages if at least one company or link was made. For example,
        // one refused link plus one created holding gives true and appends the refusal.
        return messages.Count == 0
            ? (true, message)
            : (created + linked > 0, message + " " + string.Join(" ", messages));
    }
}
