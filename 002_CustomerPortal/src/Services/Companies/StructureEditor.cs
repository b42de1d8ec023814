/*
 * Reads and edits a company's structure, which is kept on the anchor customer row as two stored
 * texts: a layout (box positions and zoom) and a draft (dashed boxes and the links that touch
 * them). The layout methods read that text, change it, prune it against the node keys of the graph
 * from LoadAsync, and write it back; most of them save only when something changed. Linking starts
 * in LinkAsync, which parses the two box keys and either fills a dashed box, keeps a new line in
 * the draft, or hands a link between existing parties to LinkRealAsync. LinkManyAsync runs
 * LinkAsync once per distinct role and merges the messages. Changes to the structure are logged
 * with AuditLog before SaveChangesAsync is called.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Persons;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// Reads and changes a company's structure: the links between its companies and people,
/// the dashed boxes of its draft and where the boxes are placed (<see cref="StructureLayout"/>).
/// </summary>
public partial class StructureEditor
{
    /// <summary>
    /// Collaborators set once by the constructor and used by the methods below.
    /// </summary>
    private readonly AppDbContext Db;
    private readonly AuditLog Log;
    private readonly CompanyGroups Groups;
    private readonly PersonService Persons;
    private readonly CompanyCreation Creation;
    private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor Http;
    private readonly TimeProvider Clock;
    private readonly IStringLocalizer<SharedResource> L;
    private readonly StructureGuard Guard;

    public const int MaxCompanies = 40;

    public const int SideListSize = 50;

    public StructureEditor(
        AppDbContext db, AuditLog audit, CompanyGroups groups, PersonService persons,
        CompanyCreation creation, Microsoft.AspNetCore.Http.IHttpContextAccessor http,
        TimeProvider clock, IStringLocalizer<SharedResource> L, StructureGuard guard)
    {
        Db = db;
        Log = audit;
        Groups = groups;
        Persons = persons;
        Creation = creation;
        Http = http;
        Clock = clock;
        this.L = L;
        Guard = guard;
    }

    /// <summary>
    /// Uses the UTC calendar day from the injected clock, so role end dates are compared against
    /// UTC, and a role ending today still counts as current.
    /// </summary>
    private DateOnly Today() => DateOnly.FromDateTime(Clock.GetUtcNow().UtcDateTime);

    /// <summary>The company's saved layout.</summary>
    public async Task<StructureLayout?> LayoutAsync(Guid anchorId, CancellationToken ct = default)
    {
        // The stored column is handed to StructureLayout.Read as it is, so a missing customer and
        // a customer without a saved layout both reach Read with null. AsNoTracking keeps the row
        // out of the change tracker because nothing is saved here.
        return StructureLayout.Read(await Db.Customers.AsNoTracking()
            .Where(c => c.Id == anchorId)
            .Select(c => c.StructureLayout)
            .SingleOrDefaultAsync(ct));
    }

    /// <summary>Saves where the boxes have been moved to. Returns false if the company is gone.</summary>
    public async Task<bool> SaveLayoutAsync(Guid anchorId, Dictionary<string, LayoutPoint> positions, decimal zoom, CancellationToken ct = default)
    {
        var anchor = await Db.Customers.SingleOrDefaultAsync(c => c.Id == anchorId, ct);
        // The graph is loaded only when the customer exists, so a null graph covers both a missing
        // company and a graph that LoadAsync could not build.
        var graph = anchor == null ? null : await LoadAsync(anchorId, ct);

        if (graph == null) return false;

        // The zoom is clamped and the caller's positions are copied into a new dictionary with
        // ordinal keys, so the Prune below never changes the caller's dictionary.
        var layout = new StructureLayout
        {
            Zoom = StructureLayout.ClampZoom(zoom),
            Positions = new Dictionary<string, LayoutPoint>(positions, StringComparer.Ordinal),
        };

        // Drops every position whose key is not a node of the loaded graph, so places are stored
        // only for boxes that currently exist.
        layout.Prune(graph.Nodes.Select(n => n.Key));
        // The anchor cannot be null here, because the graph is only loaded when the anchor was
        // found.
        anchor!.StructureLayout = layout.Write();

        await Db.SaveChangesAsync(ct);

        return true;
    }

    /// <summary>Forgets where the boxes were put, so they go back to their automatic places.</summary>
    public async Task<Outcome> ResetLayoutAsync(Guid anchorId, CancellationToken ct = default)
    {
        var anchor = await Db.Customers.SingleOrDefaultAsync(c => c.Id == anchorId, ct);
        if (anchor == null) return Outcome.Error(L["This company no longer exists."]);

        // Only the positions are cleared and the zoom is kept. The row is saved even when there
        // were no positions.
        var layout = StructureLayout.Read(anchor.StructureLayout);
        layout.Positions.Clear();
        anchor.StructureLayout = layout.Write();

        await Db.SaveChangesAsync(ct);

        return new Outcome(true, L["The boxes are arranged automatically again."]);
    }

    /// <summary>Forgets where one box was put.</summary>
    public async Task ForgetPlaceAsync(Guid anchorId, string key, CancellationToken ct = default)
    {
        var anchor = await Db.Customers.SingleOrDefaultAsync(c => c.Id == anchorId, ct);
        // With no customer or no stored layout there is nothing to forget, and no save happens.
        if (anchor?.StructureLayout == null) return;

        var layout = StructureLayout.Read(anchor.StructureLayout);

        // Writes and saves only when the key was actually present, so forgetting an unknown box
        // costs no database write.
        if (layout.Positions.Remove(key))
        {
            anchor.StructureLayout = layout.Write();
            await Db.SaveChangesAsync(ct);
        }
    }

    /// <summary>Drops the place of any box the structure no longer has.</summary>
    public async Task PruneLayoutAsync(Guid anchorId, CancellationToken ct = default)
    {
        var anchor = await Db.Customers.SingleOrDefaultAsync(c => c.Id == anchorId, ct);
        // LoadAsync is skipped when no layout is stored, because there would be nothing to prune.
        var graph = anchor?.StructureLayout == null ? null : await LoadAsync(anchorId, ct);

        if (graph == null) return;

        var layout = StructureLayout.Read(anchor!.StructureLayout);
        // The count taken before pruning shows whether Prune removed anything. The row is saved
        // only when it did.
        var before = layout.Positions.Count;

        layout.Prune(graph.Nodes.Select(n => n.Key));

        if (layout.Positions.Count != before)
        {
            anchor.StructureLayout = layout.Write();
            await Db.SaveChangesAsync(ct);
        }
    }

    /// <summary>Replaces the company's draft with an example structure.</summary>
    public async Task<Outcome> ApplyTemplateAsync(Guid anchorId, StructureTemplate template, CancellationToken ct = default)
    {
        var anchor = await Db.Customers.Include(c => c.Profile).SingleOrDefaultAsync(c => c.Id == anchorId, ct);

        // An undefined template value gets the same message as a missing company.
        if (anchor == null || !Enum.IsDefined(template))
            return Outcome.Error(L["This company no longer exists."]);

        // The whole draft is replaced, old boxes and links included. It is built around the
        // anchor's company key, its name, its structure kind and its legal form, which is Unknown
        // when the customer has no profile.
        var draft = StructureTemplates.Build(template, StructureKeys.Company(anchorId), anchor.DisplayName,
            anchor.Profile?.LegalForm ?? LegalForm.Unknown, anchor.StructureKind);

        anchor.StructureDraft = draft.Write();

        Log.Add("group.template", anchor.Id, "Customer", anchor.Id.ToString(),
            new
            {
                CompanyName = anchor.DisplayName,
                Template = template.ToString(),
                Boxes = draft.Boxes.Select(b => b.Label).ToList(),
            });

        await Db.SaveChangesAsync(ct);

        // The Custom template starts from the company alone, so it gets its own hint instead of
        // the one about dashed boxes.
        return new Outcome(true, template == StructureTemplate.Custom
            ? L["Start with the company. Drag people and companies onto it from the list."]
            : L["The example is drawn. Drag an existing company or person onto each dashed box, or make a new one there."]);
    }

    /// <summary>
    /// Links one box to another in the given role. A link to or from a dashed box stays in
    /// the draft; a link between existing people and companies is written.
    /// </summary>
    public async Task<Outcome> LinkAsync(Guid anchorId, string from, string to, CompanyRole role, decimal? percent, CancellationToken ct = default)
    {
        // Parse gives a kind letter, an id and a key. The link is refused when either key fails to
        // parse or when both ends are the same box.
        if (StructureKeys.Parse(from) is not (var fromKind, var fromId, var fromKey)
            || StructureKeys.Parse(to) is not (var toKind, var toId, var toKey)
            || from == to)
            return Outcome.Error(L["Choose who and what to link."]);

        var anchor = await Db.Customers.SingleOrDefaultAsync(c => c.Id == anchorId, ct);
        if (anchor == null) return Outcome.Error(L["This company no longer exists."]);

        var draft = StructureDraft.Read(anchor.StructureDraft);

        // Dropping an existing person or company onto a dashed box fills it.
        if (toKind == 'd' && fromKind != 'd')
        {
            var box = draft.Boxes.FirstOrDefault(b => b.Key == toKey);

            // A box is filled only when its kind matches: a person onto a person box, a company
            // onto a company box. For example, a person dropped onto a dashed company box does not
            // fill it; it falls through and, with a valid role, becomes a draft line into that
            // box.
            if (box != null && box.IsPerson == (fromKind == 'p'))
                return await FillAsync(anchor, draft, box, from, ct);
        }

        // Filling a box above does not look at the role; every other link needs a defined
        // structural role.
        if (!Enum.IsDefined(role) || !StructureRoles.IsStructural(role))
            return Outcome.Error(L["Choose a role."]);

        // A line must end in a company. A real person is refused, and so is a dashed box that is a
        // person box or is missing, because `?? true` treats a missing box as a person.
        if (toKind == 'p' || (toKind == 'd' && (draft.Boxes.FirstOrDefault(b => b.Key == toKey)?.IsPerson ?? true)))
            return Outcome.Error(L["A line goes into a company: drag the person onto a company."]);

        if (fromKind == 'd' && draft.Boxes.All(b => b.Key != fromKey))
            return Outcome.Error(L["This box no longer exists."]);

        // Legal rules are checked only when both ends resolve to rule data. A null verdict also
        // lets the link through.
        var target = await RuleTargetAsync(to, draft, ct);
        var holder = await RuleHolderAsync(from, draft, ct);

        if (target != null && holder != null)
        {
            var verdict = LegalStructureRules.Check(holder, target, role);

            if (verdict != null && !verdict.Allowed)
                return Outcome.Error(LegalStructureRules.Say(L, verdict));
        }

        var share = target != null && !ShareBalance.Editable(role, target.Form) ? null : percent;
        var linkPercent = StructureRoles.HasPercent(role) ? share : null;

        // If either end is dashed, the line is only added to the draft, with no duplicate check,
        // and becomes real when the box is filled.
        if (fromKind == 'd' || toKind == 'd')
        {
            draft.Links.Add(new DraftLink(from, to, role, linkPercent));
            anchor.StructureDraft = draft.Write();

            await Db.SaveChangesAsync(ct);

            return new Outcome(true, L["Linked. The line becomes real once the dashed box is filled."]);
        }

        // Both ends are real here. The target is a company because of the check above, and the
        // source is a company whenever its kind is not 'p'.
        return await LinkRealAsync(fromKind == 'p', fromId, toId, role, linkPercent, ct);
    }

    /// <summary>Links one box to another in each of several roles; a shareholder link when none is chosen.</summary>
    public async Task<Outcome> LinkManyAsync(Guid anchorId, string from, string to, IReadOnlyList<CompanyRole> roles, decimal? percent, CancellationToken ct = default)
    {
        // An empty role list means a single shareholder link.
        if (roles.Count == 0)
            return await LinkAsync(anchorId, from, to, CompanyRole.Shareholder, percent, ct);

        var ok = new List<string>();
        var errors = new List<string>();

        // Distinct keeps the same role from being linked twice in one call.
        foreach (var role in roles.Distinct())
        {
            Outcome outcome;

            // A contact person is not part of the structure, so the role is added directly.
            if (role == CompanyRole.Contact
                && StructureKeys.Parse(from) is ('p', var personId, _)
                && StructureKeys.Parse(to) is ('c', var companyId, _))
            {
                // Any notice returned for the contact role is discarded; only a blocking message
                // matters here.
                var (blocked, _) = await Persons.AddRoleWithNoticeAsync(
                    new RoleInput(personId, companyId, CompanyRole.Contact, null, false, null, null, null), ct);

                outcome = blocked == null ? new Outcome(true, L["Linked."]) : Outcome.Error(blocked);
            }
            else
            {
                outcome = await LinkAsync(anchorId, from, to, role, percent, ct);
            }

            (outcome.Ok ? ok : errors).Add(outcome.Message);

            // A dashed box is filled by the first link; the rest would go to the filled company.
            if (outcome.Ok && StructureKeys.Parse(to) is ('d', _, _))
                break;
        }

        // When everything succeeded, the last distinct success message is shown. If anything
        // failed, only the error messages are joined, and the result is still Ok when at least one
        // role succeeded: for example, two successes and one failure give Ok with only the
        // failure's text.
        return errors.Count == 0
            ? new Outcome(true, ok.Distinct().Last())
            : new Outcome(ok.Count > 0, string.Join(" ", errors));
    }

    private async Task<Outcome> LinkRealAsync(bool fromPerson, Guid fromId, Guid companyId, CompanyRole role, decimal? percent, CancellationToken ct)
    {
        if (fromPerson)
        {
            var today = Today();

            // A current role for the same person, company and role (no end date, or one today or
            // later) is updated with the new percent, keeping its other fields, instead of adding
            // a second role.
            var existing = await Db.PersonCompanyRoles.AsNoTracking()
                .FirstOrDefaultAsync(r => r.PersonId == fromId && r.CustomerId == companyId && r.Role == role
                    && (r.EndDate == null || r.EndDate >= today), ct);

            if (existing != null)
            {
                var error = await Persons.UpdateRoleAsync(existing.Id, percent, existing.IsUbo, existing.Title, existing.StartDate, existing.EndDate, ct);

                return error != null ? Outcome.Error(error) : new Outcome(true, L["Saved."]);
            }

            var (blocked, notice) = await Persons.AddRoleWithNoticeAsync(new RoleInput(fromId, companyId, role, percent, false, null, null, null), ct);

            // A notice from adding the role takes the place of the plain "Linked." message.
            return blocked != null ? Outcome.Error(blocked) : new Outcome(true, notice ?? L["Linked."].Value);
        }

        var holder = await Db.Customers.Include(c => c.Profile).SingleOrDefaultAsync(c => c.Id == fromId, ct);
        var company = await Db.Customers.SingleOrDefaultAsync(c => c.Id == companyId, ct);

        if (holder == null || company == null) return Outcome.Error(L["This company no longer exists."]);
        // The loop check runs before any branch writes, so no link that would make a cycle is
        // stored.
        if (await WouldLoopAsync(Db, holder.Id, company.Id, ct))
            return Outcome.Error(L["This line would make a loop: {0} is already part of the structure below {1}.", holder.DisplayName, company.DisplayName]);

        switch (role)
        {
            // A shareholder becomes the parent through Groups.MoveAsync only when the company has
            // no parent or already has this holder as its parent. A company with another parent
            // falls through to a relation row.
            case CompanyRole.Shareholder when company.ParentCustomerId == null || company.ParentCustomerId == holder.Id:
                {
                    var result = await Groups.MoveAsync(company.Id, holder.Id, percent, ct);

                    return result.Ok ? new Outcome(true, result.Message) : Outcome.Error(result.Message);
                }

            case CompanyRole.CertificateHolder:
                {
                    var blocked = await Groups.SetCertificateHolderAsync(company.Id, holder.Id, percent, ct);

                    // The blocking text from Groups is passed through the localizer before it is
                    // returned.
                    return blocked != null ? Outcome.Error(L[blocked]) : new Outcome(true, L["Linked."]);
                }

            // A director who is also the parent is kept as a flag on the company. The flag is
            // audited and saved only when it was not already set; otherwise the call succeeds
            // without a write.
            case CompanyRole.Director when company.ParentCustomerId == holder.Id:
                {
                    var guard = await Guard.CheckCompanyLinkAsync(holder.Id, company.Id, role, null, ct: ct);
                    if (guard != null) return Outcome.Error(guard);

                    if (!company.ParentIsDirector)
                    {
                        company.ParentIsDirector = true;
                        AuditRelation(company, holder, role, null, null, "set");

                        await Db.SaveChangesAsync(ct);
                    }

                    return new Outcome(true, L["Linked."]);
                }
        }

        // There is at most one relation row per company, holder and role, so linking again updates
        // that row.
        var existingRow = await Db.CompanyRelations.SingleOrDefaultAsync(
            r => r.CustomerId == company.Id && r.HolderCustomerId == holder.Id && r.Role == role, ct);

        // The existing row's id, or null for a new link, is passed as the link being replaced.
        var blockedBy = await Guard.CheckCompanyLinkAsync(holder.Id, company.Id, role, percent,
            ct: ct, replacing: new LinkBeingReplaced(default, false, existingRow?.Id, default));

        if (blockedBy != null) return Outcome.Error(blockedBy);

        // The old percent is read before it is overwritten, so the audit entry records both
        // values.
        var sharePercent = existingRow?.SharePercent;

        if (existingRow == null)
        {
            existingRow = new CompanyRelation { Id = Guid.NewGuid(), CustomerId = company.Id, HolderCustomerId = holder.Id, Role = role, CreatedAt = Clock.GetUtcNow() };
            Db.CompanyRelations.Add(existingRow);
        }

        // The percent is overwritten even with null, which clears an earlier share.
        existingRow.SharePercent = percent;

        AuditRelation(company, holder, role, sharePercent, percent, "set");

        await Db.SaveChangesAsync(ct);

        return new Outcome(true, L["Linked."]);
    }

    private void AuditRelation(Customer company, Customer holder, CompanyRole role, decimal? before, decimal? after, string what)
    {
        // Only "removed" selects the removal event and blanks the after value; any other text is
        // logged as a set.
        Log.Add(what == "removed" ? "group.relation_removed" : "group.relation_set", company.Id, "Customer", company.Id.ToString(),
            new
            {
                CompanyName = company.DisplayName,
                PersonName = holder.DisplayName,
                PersonId = holder.Id,
                Role = role.ToString(),
                SharePercentBefore = Plain(before),
                SharePercentAfter = what == "removed" ? null : Plain(after),
            });
    }

    /// <summary>
    /// Uses invariant culture with at most two decimals: 12.5 gives "12.5 %", 33.333 gives "33.33
    /// %", 40 gives "40 %", and null gives "-".
    /// </summary>
    private static string Plain(decimal? share) =>
        share == null ? "-" : share.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " %";
}
