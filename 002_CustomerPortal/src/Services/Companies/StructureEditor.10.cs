namespace CustomerPortal.Services.Companies;

using Vellelio.Shared;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

/// <summary>
/// Keeps the ownership tree aligned with the ownership list.
/// </summary>
public partial class StructureEditor(ApplicationDbContext db, CompanyGroups groups, IPersonRoles roles, IStringLocalizer<SharedResource> L)
{
    /// <summary>
    /// Removes the chart line edgeRef under anchorId by undoing the record the line stands for,
    /// chosen by the line's source. Every path returns an Outcome; a vanished line is an error, not
    /// an exception.
    /// </summary>
    public async Task<Outcome> RemoveLinkAsync(Guid anchorId, string edgeRef, CancellationToken ct)
    {
        var edge = await EdgeAsync(anchorId, edgeRef, ct);
        if (edge == null) return Outcome.Error(L["This line no longer exists."]);

        switch (edge.Source)
        {
            case EdgeSource.Parent:
                {
                    // A company said to be wholly owned goes back to being its own group.
                    var move = await groups.MoveAsync(edge.RecordId, null, null, ct);
                    // A failed detach stops here, before any shareholder relation is touched.
                    if (!move.Ok) return Outcome.Error(move.Message);

                    // If it still has a shareholder, the largest one takes it into its group instead.
                    var relation = await db.CompanyRelations
                        .Where(r => r.CustomerId == edge.RecordId && r.Role == CompanyRole.Shareholder)
                        .OrderByDescending(r => r.SharePercent)
                        .FirstOrDefaultAsync(ct);
                    if (relation != null)
                    {
                        db.CompanyRelations.Remove(relation);
                        await db.SaveChangesAsync(ct);
                        // Runs only after the relation is deleted and saved, so the shareholder
                        // becomes the parent instead of staying listed as a holder too. If this
                        // second move fails the relation is put back and its message is returned;
                        // otherwise the message returned is the one from the first move.
                        var second = await groups.MoveAsync(edge.RecordId, relation.HolderCustomerId, relation.SharePercent, ct);
                        if (!second.Ok)
                        {
                            db.CompanyRelations.Add(relation);
                            await db.SaveChangesAsync(CancellationToken.None);
                            return Outcome.Error(second.Message);
                        }
                    }
                    return new Outcome(true, move.Message, null);
                }

            case EdgeSource.ParentDirector:
                {
                    var company = await db.Customers.SingleAsync(c => c.Id == edge.RecordId, ct);
                    company.ParentIsDirector = false;
                    // The audit entry needs the parent record, so ParentCustomerId must point to
                    // an existing customer or SingleAsync throws.
                    AuditRelation(company, await db.Customers.SingleAsync(c => c.Id == company.ParentCustomerId, ct),
                        CompanyRole.Director, null, null, "removed");
                    await db.SaveChangesAsync(ct);
                    return new Outcome(true, L["Line removed."], null);
                }

            case EdgeSource.Certificate:
                {
                    // Both ends are expected to parse as structure keys; the null-forgiving access
                    // throws if either does not.
                    var group = StructureKeys.Parse(edge.To)!.Value.Item2;
                    var holder = StructureKeys.Parse(edge.From)!.Value.Item2;
                    await groups.RemoveCertificateHolderAsync(group, holder, ct);
                    return new Outcome(true, L["Line removed."], null);
                }

            case EdgeSource.PersonRole:
                await roles.RemoveRoleAsync(edge.RecordId, ct);
                return new Outcome(true, L["Line removed."], null);

            case EdgeSource.Relation:
                {
                    var relation = await db.CompanyRelations.Include(r => r.Customer).Include(r => r.Holder)
                        .SingleAsync(r => r.Id == edge.RecordId, ct);
                    db.CompanyRelations.Remove(relation);
                    AuditRelation(relation.Customer, relation.Holder, relation.Role, relation.SharePercent, null, "removed");
                    await db.SaveChangesAsync(ct);
                    return new Outcome(true, L["Line removed."], null);
                }

            default:
                {
                    // Draft lines are addressed by position in the stored draft, so edge.Index
                    // must still match the draft as read here.
                    var company = await db.Customers.SingleAsync(c => c.Id == anchorId, ct);
                    var draft = StructureDraft.Read(company.StructureDraft);
                    draft.Links.RemoveAt(edge.Index);
                    company.StructureDraft = draft.Write();
                    await db.SaveChangesAsync(ct);
                    return new Outcome(true, L["Line removed."], null);
                }
        }
    }
}
