/*
 * Builds and carries out a scoped undo of a bulk ZIP intake. BuildAsync collects a Plan in one of
 * two ways: from the intake's exact change log (TrackedAsync), or, when changes were not tracked,
 * by matching audit events by time window and actor (FromAuditLogAsync). It then checks each
 * candidate against every foreign key that references its table, using EF model metadata and
 * reflection (UsesAsync, RowsAsync, Ignored). Anything still in use moves from the plan to a kept
 * list with a localized reason. Stored old values are reverted only if the current value still
 * equals what the ZIP wrote. PreviewAsync returns just the lists; UndoAsync rebuilds the same
 * plan, applies it in a fixed order and ends by marking the intake undone.
 */
using System.Globalization;
using System.Linq.Expressions;
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.SelfService;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Localization;
using static CustomerPortal.Services.Persons.EnumNames;

namespace CustomerPortal.Services.BulkIntake;

using BulkIntake = CustomerPortal.Data.BulkIntake;

/// <summary>Undoes an executed intake, scoped to what this ZIP caused.</summary>
/// <remarks>
/// A person, an ownership role or a family relation is removed only when nothing else uses it
/// (the <see cref="PersonService.DeleteAsync"/> rule) and the audit log shows this ZIP added
/// it. Shares and details that existed before our value and that we overwrote, and new proposals
/// that still wait, are put back. Everything where that is not safe (approved proposals, shares
/// changed in between, a company's address, the new companies themselves) is only reported.
/// </remarks>
public class BulkIntakeUndo(
    CustomerPortal.Data.AppDbContext db,
    BulkIntakeService bulk,
    PersonService persons,
    FamilyService families,
    CustomerRemoval removal,
    AuditLog audit,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L)
{
    /// <summary>
    /// Event type of the single summary audit entry written at the end of UndoAsync.
    /// </summary>
    public const string UndoneEvent = "bulk_intake.undone";
    /// <summary>
    /// Event type written for each document link and company relation row that this class deletes
    /// directly rather than through another service.
    /// </summary>
    public const string UndoRemovedEvent = "bulk_intake.undo_removed";

    /// <summary>
    /// Mutable work list shared by the plan builders, BuildAsync and UndoAsync. BuildAsync removes
    /// entries that are gone or still in use, so only what survives those checks reaches UndoAsync.
    /// Check only holds lines shown to the user and is never acted on.
    /// </summary>
    private sealed class Plan
    {
        public HashSet<Guid> Persons { get; } = [];
        public HashSet<Guid> Roles { get; } = [];
        public HashSet<Guid> Relations { get; } = [];
        public HashSet<Guid> CompanyRelations { get; } = [];
        /// <summary>
        /// Company IDs added to the structure by the ZIP (change kind "company" with field
        /// "holding"); UndoAsync deletes them through CustomerRemoval.
        /// </summary>
        public HashSet<Guid> Holdings { get; } = [];
        /// <summary>
        /// Change records whose stored Before value is written back by RevertAsync.
        /// </summary>
        public List<BulkIntakeChange> Reverts { get; } = [];
        public List<Guid> Proposals { get; } = [];
        /// <summary>
        /// Report-only lines: things the undo will not touch but the user should look at.
        /// </summary>
        public List<BulkUndoLine> Check { get; } = [];
    }

    /// <summary>An executed ZIP (or one cancelled after it did some of its work).</summary>
    public static bool CanUndo(CustomerPortal.Data.BulkIntake intake)
        => intake.Status is BulkIntakeStatus.Done or BulkIntakeStatus.Cancelled && intake.UndoneAt is null;

    /// <summary>
    /// Runs the same build as UndoAsync and discards the plan. The preview matches an undo only as
    /// long as the data does not change between the two calls, because UndoAsync builds again.
    /// </summary>
    public async Task<BulkUndoPreview> PreviewAsync(
        CustomerPortal.Data.BulkIntake intake, bool unlinkDocuments, CancellationToken ct = default)
        => (await BuildAsync(intake, unlinkDocuments, ct)).Preview;

    /// <summary>
    /// Order matters here. Relations and roles are checked before holdings and persons, and a
    /// relation or role that must stay is dropped from the plan first. Ignored only skips rows
    /// still in the plan, so a kept relation then counts as a use of its persons and keeps them
    /// too. Returns the preview, the pruned plan and the ZIP's upload IDs.
    /// </summary>
    private async Task<(BulkUndoPreview Preview, Plan Plan, HashSet<Guid> Uploads)> BuildAsync(
        CustomerPortal.Data.BulkIntake intake, bool unlink, CancellationToken ct)
    {
        // Intakes with an exact change list use it; others fall back to what the audit log can
        // show on its own.
        var plan = intake.TracksChanges
            ? await TrackedAsync(intake, ct)
            : await FromAuditLogAsync(intake, ct);

        // Upload IDs of every item in this ZIP. They let Ignored skip document links on these
        // uploads when unlinking is ticked, and they feed the linked-document count.
        var uploads = (await db.BulkIntakeItems.AsNoTracking()
                .Where(i => i.BulkIntakeId == intake.Id && i.UploadId != null)
                .Select(i => i.UploadId!.Value).ToListAsync(ct)).ToHashSet();

        var remove = new List<BulkUndoLine>();
        var keep = new List<BulkUndoLine>();
        // Copy taken before pruning, so the linked-document count covers every candidate person,
        // including those later kept.
        var people = plan.Persons.ToHashSet();

        // Loops over a copy (ToList) because the body removes from the set being read.
        foreach (var rid in plan.Relations.ToList())
        {
            var r = await db.PersonRelations.AsNoTracking().Include(x => x.Person)
                .Include(x => x.RelatedPerson).SingleOrDefaultAsync(x => x.Id == rid, ct);
            // A row already deleted since the intake is dropped silently: there is nothing to
            // remove and nothing to report.
            if (r is null) { plan.Relations.Remove(rid); continue; }
            var what = L["Relation {0} – {1} ({2})",
                r.Person.DisplayName, r.RelatedPerson.DisplayName, L[Name(r.Kind)]].Value;
            // Join yields null when no use was found, which files the line under "remove"; any
            // reason files it under "keep".
            var why = Join(await UsesAsync(typeof(PersonRelation), rid, intake, plan, unlink, uploads, ct));
            (why is null ? remove : keep).Add(new BulkUndoLine("relation", rid, what, why));
            if (why is not null) plan.Relations.Remove(rid);
        }
        foreach (var rid in plan.Roles.ToList())
        {
            var r = await db.PersonCompanyRoles.AsNoTracking()
                .Include(x => x.Person).Include(x => x.Customer)
                .SingleOrDefaultAsync(x => x.Id == rid, ct);
            if (r is null) { plan.Roles.Remove(rid); continue; }
            var what = L["Role {0} of {1} at {2}",
                L[Name(r.Role)], r.Person.DisplayName, r.Customer.DisplayName].Value;
            var why = Join(await UsesAsync(typeof(PersonCompanyRole), rid, intake, plan, unlink, uploads, ct));
            (why is null ? remove : keep).Add(new BulkUndoLine("role", rid, what, why));
            if (why is not null) plan.Roles.Remove(rid);
        }
        // Company relations are not checked for other uses: every one that still exists is listed
        // for removal.
        foreach (var rid in plan.CompanyRelations.ToList())
        {
            var r = await db.CompanyRelations.AsNoTracking()
                .Include(x => x.Holder).Include(x => x.Customer)
                .SingleOrDefaultAsync(x => x.Id == rid, ct);
            if (r is null) { plan.CompanyRelations.Remove(rid); continue; }
            remove.Add(new BulkUndoLine("company_relation", rid,
                L["{0} as {1} of {2} in the structure",
                    r.Holder.DisplayName, L[Name(r.Role)], r.Customer.DisplayName].Value, null));
        }
        foreach (var cid in plan.Holdings.ToList())
        {
            var c = await db.Customers.AsNoTracking().SingleOrDefaultAsync(x => x.Id == cid, ct);
            if (c is null) { plan.Holdings.Remove(cid); continue; }
            var uses = await UsesAsync(typeof(Customer), cid, intake, plan, unlink, uploads, ct);
            // A company that has become a real client (any status other than StructureOnly) is
            // kept, with this reason listed first.
            if (c.Status != CustomerStatus.StructureOnly) uses.Insert(0, L["it is a client"].Value);
            var why = Join(uses);
            var what = L["Company {0} (added to the structure)", c.DisplayName].Value;
            (why is null ? remove : keep).Add(new BulkUndoLine("company", cid, what, why));
            if (why is not null) plan.Holdings.Remove(cid);
        }
        foreach (var pid in plan.Persons.ToList())
        {
            var p = await db.Persons.AsNoTracking().SingleOrDefaultAsync(x => x.Id == pid, ct);
            if (p is null) { plan.Persons.Remove(pid); continue; }
            var uses = await UsesAsync(typeof(Person), pid, intake, plan, unlink, uploads, ct);
            // A person linked to a client customer is a private client and is always kept,
            // whatever else the scan finds.
            if (p.ClientCustomerId is not null) uses.Insert(0, L["is a private client"].Value);
            var why = Join(uses);
            (why is null ? remove : keep).Add(new BulkUndoLine("person", pid, L["Person {0}", p.DisplayName].Value, why));
            if (why is not null) plan.Persons.Remove(pid);
        }

        // Each stored change is reverted only if the current value still equals what the ZIP wrote
        // (After). Otherwise it is listed as kept with a reason and taken out of the plan.
        foreach (var c in plan.Reverts.ToList())
        {
            var (text, still) = await RevertTextAsync(c, ct);
            if (still) remove.Add(new BulkUndoLine(c.Kind, c.TargetId, text, null));
            else { keep.Add(new BulkUndoLine(c.Kind, c.TargetId, text, L["it was changed again since"].Value)); plan.Reverts.Remove(c); }
        }

        // Only proposals still pending are withdrawn. Approved or rejected ones go to Check,
        // because their effect is not undone here.
        foreach (var id in plan.Proposals.ToList())
        {
            var p = await db.PersonProposals.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, ct);
            if (p is null) { plan.Proposals.Remove(id); continue; }
            var what = L[PersonProposals.Label(p.Field)].Value;
            if (p.Status == ProposalStatus.Pending)
                remove.Add(new BulkUndoLine("proposal", id, L["Proposal {0}: {1} (still waiting) is withdrawn", what, p.NewValue ?? "-"].Value, null));
            else
            {
                plan.Check.Add(new BulkUndoLine("proposal", id, L["Proposal {0}: {1}", what, p.NewValue ?? "-"].Value,
                    p.Status == ProposalStatus.Approved
                        ? L["it was approved already: check the company's details"].Value
                        : L["it was rejected already"].Value));
                plan.Proposals.Remove(id);
            }
        }

        // FromAuditLog is set when there is no exact log, so the page can say the plan is
        // reconstructed.
        var linked = await LinkedDocumentsAsync(uploads, people, ct);
        return (new BulkUndoPreview(remove, keep, plan.Check, !intake.TracksChanges, linked), plan, uploads);
    }

    /// <summary>
    /// For example, ["has a photo", "is in a family"] becomes "has a photo; is in a family"; an
    /// empty list gives null, meaning nothing blocks removal.
    /// </summary>
    private static string? Join(List<string> why)
        => why.Count == 0 ? null : string.Join("; ", why);

    /// <summary>The exact log: a report of "how many were added" is no proof that you have the right list.</summary>
    private async Task<Plan> TrackedAsync(CustomerPortal.Data.BulkIntake intake, CancellationToken ct)
    {
        var plan = new Plan();
        // Changes are read in time order; each kind lands in a set or list by its Kind.
        var changes = await db.BulkIntakeChanges.AsNoTracking()
            .Where(c => c.BulkIntakeId == intake.Id).OrderBy(c => c.At).ToListAsync(ct);
        foreach (var c in changes)
        {
            switch (c.Kind)
            {
                case "person": plan.Persons.Add(c.TargetId); break;
                case "role": plan.Roles.Add(c.TargetId); break;
                case "relation": plan.Relations.Add(c.TargetId); break;
                case "company_relation": plan.CompanyRelations.Add(c.TargetId); break;
                // Case order matters: "company" with field "holding" must match before the plain
                // "company" case. That plain case is the intake's own company and is only
                // reported.
                case "company" when c.Field == "holding": plan.Holdings.Add(c.TargetId); break;
                case "company": plan.Check.Add(new BulkUndoLine(c.Kind, c.TargetId, L["The company {0} itself was added from this ZIP", c.Label].Value, L["a company is never removed here: delete it on its own page if that is what you want"].Value)); break;
                case "proposal": plan.Proposals.Add(c.TargetId); break;
                case "address": plan.Check.Add(new BulkUndoLine(c.Kind, c.TargetId, L["The company's address was changed from {0} to {1}", c.Before ?? "-", c.After ?? "-"].Value, L["change it back on the company page if needed"].Value)); break;
                // These three kinds carry Before and After values and become reverts.
                case "role_share": case "client_since": case "person_details":
                    plan.Reverts.Add(c); break;
            }
        }
        // A share change on a role that is removed as a whole needs no revert, and neither do
        // details filled in on a person who is deleted. This pruning uses the plan before
        // BuildAsync drops kept roles and persons.
        plan.Reverts.RemoveAll(c => c.Kind == "role_share" && plan.Roles.Contains(c.TargetId));
        plan.Reverts.RemoveAll(c => c.Kind == "person_details" && plan.Persons.Contains(c.TargetId));
        return plan;
    }

    /// <summary>An audit log without the exact log: only what the log and the numbers support on their own.</summary>
    private async Task<Plan> FromAuditLogAsync(CustomerPortal.Data.BulkIntake intake, CancellationToken ct)
    {
        var plan = new Plan();
        // Window runs from creation to finish, or to the last update if there is no finish time,
        // plus five minutes; e.g. finished at 10:00 takes events up to 10:05.
        var from = intake.CreatedAt;
        var to = (intake.FinishedAt ?? intake.UpdatedAt).AddMinutes(5);
        // The creator and the approver count as acting for the ZIP; with no approver the creator
        // appears twice, which is harmless for Contains.
        var actors = new[] { intake.CreatedByUserId, intake.ApprovedByUserId ?? intake.CreatedByUserId };
        // Events without an actor never count as made by this ZIP.
        bool ByUs(AuditEvent a) => a.ActorUserId is { } actor && actors.Contains(actor);
        // Every audit event in the window is loaded once and then filtered in memory by the checks
        // below.
        var log = await db.AuditEvents.AsNoTracking()
            .Where(a => a.At >= from && a.At <= to).ToListAsync(ct);

        // Per person: is there an audit line with this ZIP that created them?
        var items = await db.BulkIntakePersons.AsNoTracking()
            .Where(p => p.BulkIntakeId == intake.Id && p.PersonId != null
                && (p.Decision == BulkPersonDecision.New || p.Decision == BulkPersonDecision.Existing))
            .ToListAsync(ct);
        // This list also includes Existing matches. These are people the ZIP only linked to,
        // used to find roles and relations, but never removed as persons themselves.
        var people = items.Select(r => r.PersonId!.Value).Distinct().ToList();
        // Display names for report lines; a person with no row left gets no line.
        var known = await db.Persons.AsNoTracking().Where(p => people.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.DisplayName, ct);

        // Only New persons are candidates for removal, and only when a person.created event by one
        // of the actors targets them. Others that still exist are reported.
        foreach (var r in items.Where(r => r.Decision == BulkPersonDecision.New))
        {
            var id = r.PersonId!.Value;
            if (log.Any(a => a.EventType == "person.created" && a.TargetId == id.ToString() && ByUs(a)))
                plan.Persons.Add(id);
            else if (known.TryGetValue(id, out var name))
                plan.Check.Add(new BulkUndoLine("person", id, L["Person {0}", name].Value, L["the audit log does not show this ZIP added them"].Value));
        }
        // Roles of every linked person, New or Existing, created inside the window count as this
        // ZIP's only if a matching person.role_added event by the actors exists.
        var roles = await db.PersonCompanyRoles.AsNoTracking()
            .Include(r => r.Person).Include(r => r.Customer)
            .Where(r => people.Contains(r.PersonId)).ToListAsync(ct);
        foreach (var r in roles.Where(r => r.CreatedAt >= from && r.CreatedAt <= to))
        {
            if (log.Any(a => a.EventType == "person.role_added" && a.TargetId == r.Id.ToString() && ByUs(a)))
                plan.Roles.Add(r.Id);
            else plan.Check.Add(new BulkUndoLine("role", r.Id, L["Role {0} of {1} at {2}",
                L[Name(r.Role)], r.Person.DisplayName, r.Customer.DisplayName].Value,
                L["the audit log does not show this ZIP added it"].Value));
        }
        // Automatic relations are skipped; a relation qualifies if either side is one of the ZIP's
        // people.
        var relations = await db.PersonRelations.AsNoTracking()
            .Include(r => r.Person).Include(r => r.RelatedPerson)
            .Where(r => !r.Automatic && (people.Contains(r.PersonId) || people.Contains(r.RelatedPersonId)))
            .ToListAsync(ct);
        foreach (var r in relations.Where(r => r.CreatedAt >= from && r.CreatedAt <= to))
        {
            var what = L["Relation {0} – {1} ({2})",
                r.Person.DisplayName, r.RelatedPerson.DisplayName, L[Name(r.Kind)]].Value;
            if (log.Any(a => a.EventType == "family.relation_added" && a.TargetId == r.Id.ToString() && ByUs(a)))
            {
                plan.Relations.Add(r.Id);
                // The other side of the relation. If that person is outside the ZIP but was
                // created by the actors in the window, they are reported as a likely fiscal
                // partner, never removed.
                var other = people.Contains(r.PersonId) ? r.RelatedPersonId : r.PersonId;
                if (!people.Contains(other) && log.Any(a => a.EventType == "person.created" && a.TargetId == other.ToString() && ByUs(a)))
                    plan.Check.Add(new BulkUndoLine("person", other, L["Person {0}", other == r.PersonId ? r.Person.DisplayName : r.RelatedPerson.DisplayName].Value,
                        L["added as fiscal partner while this ZIP was reviewed; remove them on their page if they are not needed"].Value));
            }
            else plan.Check.Add(new BulkUndoLine("relation", r.Id, what, L["the audit log does not show this ZIP added it"].Value));
        }

        // In this path, company-level changes are only reported, never reverted, because the audit
        // log alone gives no old value to restore.
        if (intake.CustomerId is { } cid)
        {
            // An empty name is used if the company no longer exists.
            var company = await db.Customers.AsNoTracking().Where(c => c.Id == cid).Select(c => c.DisplayName).SingleOrDefaultAsync(ct) ?? "";
            // Events on the company or aimed at the intake itself.
            var logs = log.Where(a => a.CustomerId == cid || a.TargetId == intake.Id.ToString()).ToList();
            // The match depends on the text "ZIP intake wizard" appearing in the event details.
            if (logs.Any(a => a.EventType == "customer.created" && a.TargetId == cid.ToString() && (a.DetailsJson ?? "").Contains("ZIP intake wizard")))
                plan.Check.Add(new BulkUndoLine("company", cid, L["The company {0} itself was added from this ZIP", company].Value,
                    L["a company is never removed here: delete it on its own page if that is what you want"].Value));
            if (logs.Any(a => a.EventType == "bulk_intake.address_chosen" && a.TargetId == intake.Id.ToString()))
                plan.Check.Add(new BulkUndoLine("address", cid, L["The company's address was chosen in this ZIP's wizard"].Value,
                    L["change it back on the company page if needed"].Value));
            if (logs.Any(a => a.EventType == "customer.updated" && a.CustomerId == cid && (a.DetailsJson ?? "").Contains("ClientSince") && (a.DetailsJson ?? "").Contains("ZIP intake wizard")))
                plan.Check.Add(new BulkUndoLine("client_since", cid, L["\"Client since\" was filled in by this ZIP's wizard"].Value,
                    L["change it back on the company page if needed"].Value));
            // Any role change by the actors among these events is reported once for the whole
            // company, not per role.
            if (logs.Any(a => a.EventType == "person.role_changed" && ByUs(a)))
                plan.Check.Add(new BulkUndoLine("role_share", cid, L["Shares of the owners were changed while this ZIP was reviewed"].Value,
                    L["check the people of the company"].Value));
            // Company relations on either side of this company. Those created in the window are
            // only reported, so only the tracked path ever puts company relations into the plan.
            var holdings = await db.CompanyRelations.AsNoTracking()
                .Include(r => r.Holder).Include(r => r.Customer)
                .Where(r => r.CustomerId == cid || r.HolderCustomerId == cid).ToListAsync(ct);
            foreach (var r in holdings.Where(r => r.CreatedAt >= from && r.CreatedAt <= to))
                plan.Check.Add(new BulkUndoLine("company_relation", r.Id,
                    L["{0} as {1} of {2} in the structure",
                        r.Holder.DisplayName, L[Name(r.Role)], r.Customer.DisplayName].Value,
                    L["made while this ZIP was reviewed; check the structure"].Value));
        }

        // person.updated events by the actors that mention the wizard, on any linked person.
        // TryParse filters out non-Guid targets, so the Guid.Parse below cannot fail. Several
        // events on one person each add a line.
        foreach (var p in log.Where(a => a.EventType == "person.updated" && ByUs(a)
                                         && (a.DetailsJson ?? "").Contains("ZIP intake wizard")
                                         && Guid.TryParse(a.TargetId, out var target) && people.Contains(target)))
        {
            var id = Guid.Parse(p.TargetId);
            plan.Check.Add(new BulkUndoLine("person_details", id, L["Details of {0} filled in from the ZIP (date of birth or address)", known.GetValueOrDefault(id) ?? ""].Value,
                L["check them on the person's page"].Value));
        }
        return plan;
    }

    /// <summary>Which of the rows hold this person or company still — beside the ZIP's own rows.</summary>
    private async Task<List<string>> UsesAsync(
        Type principal, Guid id, CustomerPortal.Data.BulkIntake intake, Plan plan, bool unlink, HashSet<Guid> uploads, CancellationToken ct)
    {
        // Returns one localized reason per dependent type that still has rows pointing at id after
        // Ignored removes the undo's own rows; an empty list means nothing blocks removal.
        var reasons = new List<string>();
        // A type missing from the EF model yields no reasons.
        var entity = db.Model.FindEntityType(principal);
        if (entity is null) return reasons;
        foreach (var fk in entity.GetReferencingForeignKeys())
        {
            // Skips ownership links, owned and shared-type entities, and composite keys, because
            // RowsAsync can filter on exactly one property.
            if (fk.IsOwnership || fk.Properties.Count != 1 || fk.DeclaringEntityType.IsOwned()
                || fk.DeclaringEntityType.HasSharedClrType) continue;
            var clr = fk.DeclaringEntityType.ClrType;
            // Our own CompanyProfile/CompanyLocation rows vanish with the company.
            if (principal == typeof(Customer) && (clr == typeof(CompanyProfile) || clr == typeof(CompanyLocation))) continue;
            // Loads every row of the dependent table whose foreign key equals id, then counts only
            // those the undo does not account for.
            var rows = await RowsAsync(clr, fk.Properties[0].Name, fk.Properties[0].ClrType, id, ct);
            if (rows.Count(r => !Ignored(r, intake, plan, unlink, uploads)) > 0)
                reasons.Add(Reason(clr, principal));
        }
        // Distinct merges reasons that several dependent types share, such as Upload and
        // DocumentRecognition both giving "it has documents".
        return reasons.Distinct().ToList();
    }

    /// <summary>
    /// Rows that are not a use: roles, relations and company relations still in the plan (removed
    /// earlier in UndoAsync), automatic relations, this intake's own records, proposed ID documents
    /// not tied to a person, and links on this ZIP's uploads when unlinking is ticked.
    /// </summary>
    private static bool Ignored(object row, CustomerPortal.Data.BulkIntake intake, Plan plan, bool unlink, HashSet<Guid> uploads) =>
        row switch
        {
            PersonCompanyRole r => plan.Roles.Contains(r.Id),
            PersonRelation r => r.Automatic || plan.Relations.Contains(r.Id),
            CompanyRelation r => plan.CompanyRelations.Contains(r.Id),
            BulkIntakeItem r => r.BulkIntakeId == intake.Id,
            BulkIntakePerson r => r.BulkIntakeId == intake.Id,
            CustomerPortal.Data.BulkIntake r => r.Id == intake.Id,
            WwftIdDocument r => r.Status == WwftIdDocumentStatus.Proposed && r.PersonId is null,
            DocumentPersonLink r => unlink && uploads.Contains(r.UploadId),
            _ => false,
        };

    /// <summary>
    /// Maps the dependent type's name to a reason; PersonCompanyRole and AppUser are worded by
    /// principal. Types without a case fall back to a line naming the type, or to the WWFT reason
    /// if the name starts with "Wwft".
    /// </summary>
    private string Reason(Type dependent, Type principal) => dependent.Name switch
    {
        nameof(PersonCompanyRole) => principal == typeof(Customer) ? L["it has people"].Value : L["has another role that this ZIP did not add"].Value,
        nameof(PersonRelation) => L["has a family relation that this ZIP did not add"].Value,
        nameof(FamilyMember) => L["is in a family"].Value,
        nameof(Upload) or nameof(DocumentRecognition) => L["it has documents"].Value,
        nameof(AppUser) => principal == typeof(Customer) ? L["it has portal accounts"].Value : L["has a portal account"].Value,
        nameof(DocumentPersonLink) => L["documents are linked (tick \"also unlink the documents\")"].Value,
        nameof(CompanyRelation) => L["is in another part of the structure"].Value,
        nameof(BulkIntakeItem) or nameof(CustomerPortal.Data.BulkIntake) or nameof(BulkIntakePerson) => L["is used in another ZIP"].Value,
        nameof(PersonProposal) => L["has proposals"].Value,
        nameof(DocumentRequest) or nameof(DocumentRequestSchedule) => L["has document requests"].Value,
        nameof(PersonPhoto) => L["has a photo"].Value,
        nameof(Customer) => L["another company refers to it"].Value,
        _ when dependent.Name.StartsWith("Wwft", StringComparison.Ordinal) => L["is in the WWFT file"].Value,
        _ => L["is used elsewhere ({0})", dependent.Name].Value,
    };

    /// <summary>
    /// Builds at runtime the equivalent of Set&lt;T&gt;().Where(e =&gt; EF.Property&lt;TKey&gt;(e,
    /// property) == (TKey)id).AsNoTracking(), since the entity type is only known as a Type value.
    /// </summary>
    private async Task<List<object>> RowsAsync(Type clr, string property, Type propertyType, Guid id, CancellationToken ct)
    {
        // Picks the parameterless DbContext.Set<T>() overload by reflection and closes it over the
        // dependent type.
        var query = (IQueryable)typeof(DbContext).GetMethod("Set", Type.EmptyTypes)!.MakeGenericMethod(clr)
            .Invoke(db, null)!;
        var e = Expression.Parameter(clr, "e");
        var lambda = Expression.Lambda(
            Expression.Equal(Expression.Call(typeof(EF), nameof(EF.Property), new[] { propertyType }, e, Expression.Constant(property)),
                Expression.Convert(Expression.Constant(id), propertyType)), e);
        var filtered = query.Provider.CreateQuery(Expression.Call(
            typeof(Queryable), nameof(Queryable.Where), [clr], query.Expression, Expression.Quote(lambda)));
        var tracked = (IQueryable)typeof(EntityFrameworkQueryableExtensions).GetMethod(nameof(EntityFrameworkQueryableExtensions.AsNoTracking))!
            .MakeGenericMethod(clr).Invoke(null, [filtered])!;
        var rows = new List<object>();
        // EF Core queries implement IAsyncEnumerable<T>; covariance allows reading the entities as
        // object.
        await foreach (var row in ((IAsyncEnumerable<object>)tracked).WithCancellation(ct)) rows.Add(row);
        return rows;
    }

    /// <summary>
    /// Returns zero without a query when either set is empty. Otherwise counts links between this
    /// ZIP's uploads and any candidate person, including persons later kept.
    /// </summary>
    private async Task<int> LinkedDocumentsAsync(HashSet<Guid> uploads, HashSet<Guid> people, CancellationToken ct)
        => uploads.Count == 0 || people.Count == 0 ? 0
            : await db.DocumentPersonLinks.CountAsync(l => uploads.Contains(l.UploadId) && people.Contains(l.PersonId), ct);

    /// <summary>
    /// Undoes the intake and returns a message for the user. Throws BulkIntakeException when the
    /// intake is not found, cannot be undone, or the viewer may not manage its company's account
    /// manager.
    /// </summary>
    public async Task<string> UndoAsync(
        DocumentRequestViewer viewer, Guid userId, string actor, Guid intakeId,
        bool unlinkDocuments, CancellationToken ct = default)
    {
        var intake = await bulk.FindAsync(viewer, userId, intakeId, ct) ?? throw new BulkIntakeException(L["This intake was not found."]);
        if (!CanUndo(intake)) throw new BulkIntakeException(L["This intake can't be undone."]);
        // The permission failure uses the same message as the state check.
        if (intake.CustomerId is { } company && !viewer.MayManage(await db.Customers.AsNoTracking()
                .Where(c => c.Id == company).Select(c => c.AccountManagerId).SingleOrDefaultAsync(ct)))
            throw new BulkIntakeException(L["This intake can't be undone."]);

        // The plan is rebuilt here rather than taken from an earlier preview, so every check
        // reflects the data as it is now.
        var (preview, plan, uploads) = await BuildAsync(intake, unlinkDocuments, ct);

        // A document should not be linked to a person only because they were added.
        if (unlinkDocuments && plan.Persons.Count > 0 && uploads.Count > 0)
        {
            // Only runs with unlinking ticked. Links between this ZIP's uploads and persons about
            // to be deleted are removed and saved first, with one audit line per link.
            var links = await db.DocumentPersonLinks
                .Where(l => uploads.Contains(l.UploadId) && plan.Persons.Contains(l.PersonId)).ToListAsync(ct);
            foreach (var l in links)
                audit.Add(UndoRemovedEvent, l.CustomerId, "DocumentPersonLink", l.Id.ToString(),
                    new { IntakeId = intakeId, l.UploadId, l.PersonId });
            db.DocumentPersonLinks.RemoveRange(links);
            await db.SaveChangesAsync(ct);
        }

        // Relations before people: they hold the people together.
        foreach (var r in plan.Relations) await families.RemoveRelationAsync(r, ct);
        // Roles also go before persons and holdings, which they reference.
        foreach (var id in plan.Roles) await persons.RemoveRoleAsync(id, ct);
        // Reverts come after role removal; share reverts on removed roles were already dropped
        // when the plan was built.
        foreach (var c in plan.Reverts) await RevertAsync(c, ct);
        // Each company relation is removed and saved on its own; rows already gone are skipped.
        foreach (var id in plan.CompanyRelations)
        {
            var r = await db.CompanyRelations.SingleOrDefaultAsync(x => x.Id == id, ct);
            if (r is null) continue;
            db.CompanyRelations.Remove(r);
            audit.Add(UndoRemovedEvent, r.CustomerId, "CompanyRelation", r.Id.ToString(),
                new { IntakeId = intakeId, r.HolderCustomerId, r.CustomerId, Role = r.Role.ToString(), r.SharePercent });
            await db.SaveChangesAsync(ct);
        }
        foreach (var id in plan.Proposals)
        {
            // Queried again with Pending, so a proposal decided since the build is left alone.
            // Withdrawal is stored as a rejection, with the actor and a note naming the ZIP.
            var p = await db.PersonProposals.SingleOrDefaultAsync(p => p.Id == id && p.Status == ProposalStatus.Pending, ct);
            if (p is null) continue;
            p.Status = ProposalStatus.Rejected;
            p.ReviewedAt = clock.GetUtcNow();
            p.ReviewedByName = actor;
            p.ReviewNote = L["Withdrawn: the ZIP {0} was undone.", intake.FileName].Value;
            audit.Add("selfservice.proposal_rejected", p.CustomerId, "PersonProposal", p.Id.ToString(),
                new { p.Field, p.OldValue, p.NewValue, IntakeId = intakeId });
            await db.SaveChangesAsync(ct);
        }

        // A failed person deletion returns an error text. The loop carries on, and every error is
        // appended to the final message.
        var problems = new List<string>();
        foreach (var id in plan.Persons)
        {
            var error = await persons.DeleteAsync(id, ct);
            if (error is not null) problems.Add(error);
        }
        // Holdings are deleted last, after the roles and relations that could point at them.
        foreach (var id in plan.Holdings) await removal.DeleteAsync(id, ct);

        // Detaches everything tracked so far, so the intake record is loaded fresh and the final
        // save works from an empty tracker.
        db.ChangeTracker.Clear();
        // Loaded with tracking, unlike the intake from FindAsync, so the changes below are saved.
        var record = await db.BulkIntakes.SingleAsync(b => b.Id == intakeId, ct);
        record.UndoneAt = clock.GetUtcNow();
        // The actor name is cut to its first 256 characters.
        record.UndoneByName = actor is { Length: > 256 } ? actor[..256] : actor;
        record.UpdatedAt = record.UndoneAt.Value;
        // The summary lists come from the preview built before any action, so they describe what
        // was planned rather than each step's outcome; Problems holds the real failures.
        audit.Add(UndoneEvent, intake.CustomerId, "BulkIntake", intakeId.ToString(), new
        {
            intake.FileName,
            Removed = preview.Remove.Select(l => l.Text).ToList(),
            Kept = preview.Keep.Select(l => l.Text + ": " + l.Why).ToList(),
            Check = preview.Check.Select(l => l.Text + ": " + l.Why).ToList(),
            UnlinkedDocuments = unlinkDocuments,
            preview.FromAuditLog,
            Problems = problems,
        });
        await db.SaveChangesAsync(ct);

        // The count includes reverts and withdrawn proposals; e.g. 3 removed, 1 kept and 2 to
        // check gives "3 thing(s) removed" plus "3 thing(s) stay".
        var message = L["The ZIP {0} is undone: {1} thing(s) removed or put back.", intake.FileName, preview.Remove.Count].Value;
        if (preview.Keep.Count + preview.Check.Count > 0)
            message += " " + L["{0} thing(s) stay; see the list below.", preview.Keep.Count + preview.Check.Count].Value;
        return problems.Count == 0 ? message : message + " " + string.Join(" ", problems);
    }

    /// <summary>A stored "old value" back in place, if it is still safe to do so.</summary>
    private async Task RevertAsync(BulkIntakeChange c, CancellationToken ct)
    {
        switch (c.Kind)
        {
            // Before is parsed with the invariant culture, e.g. "25.5" becomes 25.5; a null or
            // unparseable value clears the share. The role's other fields are passed back
            // unchanged from the current row.
            case "role_share":
                var role = await db.PersonCompanyRoles.AsNoTracking().SingleOrDefaultAsync(r => r.Id == c.TargetId, ct);
                if (role is null) break;
                var wasNow = decimal.TryParse(c.Before, NumberStyles.Number, CultureInfo.InvariantCulture, out var old) ? (decimal?)old : null;
                await persons.UpdateRoleAsync(role.Id, wasNow, role.IsUbo, role.Title, role.StartDate, role.EndDate, ct);
                break;
            // Before must be in yyyy-MM-dd form; anything else sets ClientSince to null. The audit
            // entry records both the old and new value.
            case "client_since":
                var x = await db.Customers.SingleOrDefaultAsync(x => x.Id == c.TargetId, ct);
                if (x is null) break;
                var curr = x.ClientSince;
                x.ClientSince = DateOnly.TryParseExact(c.Before, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var b) ? b : null;
                x.UpdatedAt = clock.GetUtcNow();
                audit.Add("customer.updated", x.Id, "Customer", x.Id.ToString(),
                    new { ClientSince = new { From = curr, To = x.ClientSince }, By = "Undo ZIP intake" });
                await db.SaveChangesAsync(ct);
                break;
            // Clears instead of restoring Before. For DateOfBirth only the date is cleared; any
            // other field clears all four address parts together.
            case "person_details":
                var p = await db.Persons.SingleOrDefaultAsync(x => x.Id == c.TargetId, ct);
                if (p is null) break;
                if (c.Field == "DateOfBirth") p.DateOfBirth = null;
                else { p.Street = p.HouseNumber = p.Postcode = p.City = null; }
                p.UpdatedAt = clock.GetUtcNow();
                // Person updates are logged without a customer ID.
                audit.Add("person.updated", null, "Person", p.Id.ToString(),
                    new { p.DisplayName, c.Field, By = "Undo ZIP intake" });
                await db.SaveChangesAsync(ct);
                break;
        }
    }

    /// <summary>What a revert would set the value to now, and if nothing changed in between.</summary>
    private async Task<(string Text, bool Still)> RevertTextAsync(BulkIntakeChange c, CancellationToken ct)
    {
        switch (c.Kind)
        {
            // The value counts as unchanged only if the current share, formatted with the
            // invariant culture, equals After exactly; a stored 25 matches "25", but 25.00 gives
            // "25.00" and does not.
            case "role_share":
                var role = await db.PersonCompanyRoles.AsNoTracking().SingleOrDefaultAsync(r => r.Id == c.TargetId, ct);
                return (L["Share of {0} back to {1}",
                        c.Label, c.Before is null ? "-" : c.Before + " %"].Value,
                    role is not null && role.SharePercent?.ToString(CultureInfo.InvariantCulture) == c.After);
            // The current date is compared in the same yyyy-MM-dd form the change record uses.
            case "client_since":
                var x = await db.Customers.AsNoTracking().SingleOrDefaultAsync(x => x.Id == c.TargetId, ct);
                return (L["\"Client since\" of {0} back to {1}", c.Label, c.Before ?? "-"].Value,
                    x?.ClientSince?.ToString("yyyy-MM-dd") == c.After);
            // Covers person_details. The address is compared as its four parts joined by "|", with
            // a null part giving an empty segment; e.g. no postcode gives "Street|12||City".
            default:
            {
                var p = await db.Persons.AsNoTracking().SingleOrDefaultAsync(x => x.Id == c.TargetId, ct);
                var still = p is not null && (c.Field == "DateOfBirth"
                    ? p.DateOfBirth?.ToString("yyyy-MM-dd") == c.After
                    : string.Join("|", p.Street, p.HouseNumber, p.Postcode, p.City) == c.After);
                return (c.Field == "DateOfBirth"
                        ? L["Date of birth of {0} that this ZIP filled in is cleared again", c.Label].Value
                        : L["Address of {0} that this ZIP filled in is cleared again", c.Label].Value, still);
            }
        }
    }
}
