/*
 * Adds a company to an anchor customer's structure and returns its structure key, optionally
 * linking it as a shareholder of a target node. If a customer already has the same normalized KvK
 * number, that customer is reused. Otherwise a new customer is created, either as a client through
 * the creation service or as a structure-only record saved directly. A second method counts, for
 * each saved person node in a structure graph, the distinct companies they hold a current
 * structural role in.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.M365;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Companies;

public partial class StructureEditor
{
    public async Task<Outcome> NewCompanyAsync(
        Guid anchorId, string? name, string? kvk, LegalForm form, string? fill, bool? asClient, CancellationToken ct)
    {
        var anchor = await Db.Customers.AsNoTracking()
            .SingleOrDefaultAsync(c => c.Id == anchorId, ct);
        // The anchor is read untracked, and only its draft, account manager and display name are
        // used below.
        if (anchor is null) return Outcome.Error(L["This company no longer exists."]);

        string? number = null;
        if (!string.IsNullOrWhiteSpace(kvk))
        {
            number = DutchNumbers.NormalizeKvk(kvk);
            // A blank KvK is allowed and means no number; a non-blank value that fails
            // normalization rejects the request.
            if (number is null) return Outcome.Error(L["A KvK number has 8 digits."]);
        }

        string filled;
        string note;
        // When a match is found, the name, the client choice and the license check are all
        // skipped, and the existing company is used whatever name was entered.
        var existing = number is null ? null : await Db.Customers.AsNoTracking()
            .Where(c => c.Profile != null && c.Profile.KvkNumber == number)
            .Select(c => new { c.Id, c.DisplayName })
            .FirstOrDefaultAsync(ct);
        if (existing is not null)
        {
            filled = StructureKeys.Company(existing.Id);
            note = L["{0} is in the portal already (KvK {1}): that company is used.",
                existing.DisplayName, number!];
        }
        else
        {
            var companyName = (name ?? "").Trim();
            if (companyName.Length == 0 || companyName.Length > 200)
                return Outcome.Error(L["Fill in the company's name."]);
            // A null asClient means the question went unanswered; it only has to be answered when
            // a new company is made.
            if (asClient is null)
                return Outcome.Error(L["Add this company as a client too? Choose Yes or No."]);

            if (asClient == true)
            {
                // The license check only guards client creation; structure-only companies bypass
                // it.
                var blocked = await Creation.CheckLicenseAsync(ct);
                if (blocked is not null) return Outcome.Error(blocked);
            }
            var now = Clock.GetUtcNow();

            DraftBox? from = null;
            var key = StructureKeys.Parse(fill);
            // If fill points at a draft box (kind 'd'), that box's legal form becomes the
            // fallback.
            if (key is { Kind: 'd' })
                from = StructureDraft.Read(anchor.StructureDraft).Boxes
                    .FirstOrDefault(b => b.Key == key.Value.Text);
            // Private individual and undefined values fall back. For example, PrivateIndividual
            // with a draft box of some form gives that box's form, and with no box gives Unknown.
            var legalForm = Enum.IsDefined(form) && form != LegalForm.PrivateIndividual
                ? form : from?.Form ?? LegalForm.Unknown;

            var fresh = new Customer
            {
                Id = Guid.NewGuid(),
                CustomerKey = await Creation.NewCustomerKeyAsync(ct),
                DisplayName = companyName,
                AccountManagerId = anchor.AccountManagerId,
                CreatedAt = now,
                UpdatedAt = now,
                Status = asClient == true ? CustomerStatus.Active : CustomerStatus.StructureOnly,
                Profile = new CompanyProfile { LegalForm = legalForm, KvkNumber = number, UpdatedAt = now,
                    UpdatedByName = Http.HttpContext?.User.Identity?.Name },
            };

            var values = new Dictionary<string, string?>
            {
                ["Name"] = companyName, ["KvK number"] = number, ["Legal form"] = legalForm.ToString(),
                ["Source"] = "structure builder", ["Structure of"] = anchor.DisplayName,
                ["Client"] = asClient == true ? "Yes" : "No (structure only)",
            };
            // Both paths record the same audit values; the structure-only path adds, logs
            // "customer.created" and saves in one SaveChanges call.
            if (asClient == true)
            {
                await Creation.CreateAsync(fresh, values, ct);
                note = L["Company {0} created.", companyName];
            }
            else
            {
                Db.Customers.Add(fresh);
                Log.Add("customer.created", fresh.Id, "Customer", fresh.Id.ToString(), values);
                await Db.SaveChangesAsync(ct);
                note = L["{0} added to the structure only (not a client).", companyName];
            }
            filled = StructureKeys.Company(fresh.Id);
        }

        if (fill is null) return new Outcome(true, note, filled);
        // The company is already saved at this point, so a failed link still returns the creation
        // note together with the link's message.
        var linked = await LinkAsync(anchorId, filled, fill, CompanyRole.Shareholder, null, ct);
        return new Outcome(linked.Ok, note + " " + linked.Message, filled);
    }

    public async Task<Dictionary<string, int>> PersonCompanyCountsAsync(StructureGraph graph, CancellationToken ct = default)
    {
        var ids = graph.Nodes.Where(n => n.IsPerson && !n.IsDraft).Select(n => n.Id).ToList();
        var today = Today();
        var structural = StructureRoles.All.ToList();
        // An empty id list skips the query. A role counts while it has no end date or the end date
        // is today or later.
        var holders = ids.Count == 0 ? [] : await Db.PersonCompanyRoles.AsNoTracking()
            .Where(r => ids.Contains(r.PersonId) && structural.Contains(r.Role)
                        && (r.EndDate == null || r.EndDate >= today))
            .Select(r => new { r.PersonId, r.CustomerId }).Distinct().ToListAsync(ct);
        var settled = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var person in graph.Nodes.Where(n => n.IsPerson && !n.IsDraft))
        {
            var held = holders.Where(h => h.PersonId == person.Id)
                .Select(h => StructureKeys.Company(h.CustomerId)).ToHashSet(StringComparer.Ordinal);
            // The union counts a company once even when it is both stored and drawn as an edge.
            // For example, stored roles in A and B plus edges to B and a draft box give 3.
            held.UnionWith(graph.Edges.Where(e => e.From == person.Key).Select(e => e.To));
            settled[person.Key] = held.Count;
        }
        return settled;
    }
}
