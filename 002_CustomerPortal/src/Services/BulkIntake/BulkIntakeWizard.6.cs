/*
 * Attaches statement rows of a bulk intake to person rows of the same intake. LinkStatementsAsync
 * runs each row that has no person or customer and was not placed by staff through OwnerOf. It
 * saves only when some row got a person, then calls SortStatementsAsync when owners exist, none of
 * the intake's persons is approved or in review, and an Extra row with reason
 * "employee_owners_unknown" is present. AssignStatementAsync lets a viewer file one combined
 * statement by hand by creating an approved person with the given name and roles, pointing the row
 * at it and logging an OwnerAssigned action. It returns null on success or when the intake or row
 * is missing, and a localized message when the row cannot be filed or the roles have problems.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;

namespace CustomerPortal.Services.BulkIntake;

public partial class BulkIntakeWizard
{

    /// <summary>
    /// Files the loose statements of one submission under the owners
    /// whose hashes they carry, then sorts the rest when no person of
    /// the submission is approved or in review.
    /// </summary>
    private async Task LinkStatementsAsync(
        CustomerPortal.Data.BulkIntake intake, List<Owner> owners, CancellationToken ct)
    {

        // A statement can only sort into no one or into a person of
        // the very same submission — never into some other
        // customer's person who happens to share a hash.
        var pool = owners
            .Select(o => (o.PersonId, o.Key, o.Hashes))
            .ToList();

        // Because rows already tied to a person or customer, or placed by staff, are excluded, a
        // repeated run never reassigns a row that was filed before.
        var items = await _db.BulkIntakeItems.Where(i =>
            i.BulkIntakeId == intake.Id
            && i.PersonId == null
            && i.CustomerId == null
            && !i.BucketByStaff
            && (i.Status == 1 || i.Status == 2)).ToListAsync(ct);
        var linked = false;

        foreach (var item in items)
        {
            var owner = OwnerOf(item, pool, out var ambiguous);
            // A row for which OwnerOf yields no person keeps a null PersonId and is not saved.
            if (owner is { } person)
            {
                item.PersonId = person;
                linked = true;
            }
        }
        if (linked)
        {
            await _db.SaveChangesAsync(ct);
        }

        // The checks run in turn, and each later query runs only when the earlier ones passed.
        // With two owners, no approved or review person and one Extra row carrying that reason,
        // sorting runs. With no owners, neither query is made.
        var zero = owners.Count > 0;
        if (zero)
        {
            zero = !await _db.BulkIntakePersons.Where(p =>
                p.BulkIntakeId == intake.Id && (
                    p.Decision == (int)BulkPersonDecision.Approved
                    || p.Decision == (int)BulkPersonDecision.Review))
                .AnyAsync(ct);
        }
        if (zero)
        {
            zero = await _db.BulkIntakeItems.Where(i =>
                i.BulkIntakeId == intake.Id
                && i.Bucket == (int)BulkBucket.Extra
                && i.Reason == "employee_owners_unknown")
                .AnyAsync(ct);
        }
        if (zero)
        {
            await SortStatementsAsync(intake.Id, owners, ct);
        }
    }

    /// <summary>
    /// File this one statement under this one person — the viewer's
    /// word that the file served at that address is that person's.
    /// </summary>
    public async Task<string?> AssignStatementAsync(
        Guid intakeId, Guid rowId, BulkOwnerInput input,
        DocumentRequestViewer viewer, Guid userId, CancellationToken ct)
    {
        var intake = await _db.BulkIntakes.FindAsync(new object[] { intakeId }, ct);
        var item = await _db.BulkIntakeItems.FirstOrDefaultAsync(
            i => i.Id == rowId && i.BulkIntakeId == intakeId, ct);
        if (intake == null || item == null)
        {
            return null;
        }
        // Only an unlinked combined-path row in status 1 or 2 that sits in the Other bucket can be
        // filed, so a row filed by an earlier call gets this message.
        if (item.PersonId != null
            || (item.Status != 1 && item.Status != 2)
            || item.IntakePath != "combined"
            || item.Bucket != (int)BulkBucket.Other)
        {
            return Loc.Current("This statement is not waiting to be filed.");
        }

        var (first, last) = NormalizeOwnerName(input.FirstName, input.LastName);
        var person = new BulkIntakePerson
        {
            BulkIntakeId = intakeId,
            CustomerId = intake.CustomerId,
            Source = (int)BulkPersonSource.Combined,
            FirstName = first,
            LastName = last,
            DateOfBirth = input.DateOfBirth,
            ServiceEmail = string.IsNullOrWhiteSpace(input.ServiceEmail)
                ? null : input.ServiceEmail.Trim(),
            DecisionReason = viewer.Name(
                Loc.Current("ordered by hand")),
        };

        // Roles with an undefined role value or a blank company name are dropped without a report,
        // and the kept company names are trimmed.
        foreach (var role in input.CompanyRoles.Where(
            c => Enum.IsDefined(typeof(CompanyRole), (int)c.Role)
                && !string.IsNullOrWhiteSpace(c.CompanyName)))
        {
            person.CompanyRoles.Add(new BulkIntakePersonCompanyRole
            {
                BulkIntakePerson = person,
                Role = (int)role.Role,
                RawCompanyName = role.CompanyName!.Trim(),
            });
        }

        // Role problems are returned before the person is added to the context, so a rejected
        // request stores nothing.
        var report = BulkReports.RoleProblems(person.CompanyRoles);
        if (report != null)
        {
            return report;
        }

        person.Decision = (int)BulkPersonDecision.Approved;
        person.DecidedAt = DateTime.UtcNow;
        person.DecidedByUserId = userId;
        _db.BulkIntakePersons.Add(person);
        // The person is saved in its own call before the row points at it and the action is
        // logged, so each assignment makes two saves.
        await _db.SaveChangesAsync(ct);

        item.PersonId = person.Id;
        // The note joins first and last name with a space and treats a missing part as empty. The
        // snapshot holds the date of birth as yyyy-MM-dd, or null when none is given.
        _db.BulkIntakeActions.Add(new BulkIntakeAction
        {
            BulkIntakeId = intakeId,
            ActorUserId = userId,
            Action = (int)BulkAction.OwnerAssigned,
            Note = (person.FirstName ?? string.Empty) + " " + (person.LastName ?? string.Empty),
            Snapshot = input.DateOfBirth?.ToString("yyyy-MM-dd"),
        });
        await _db.SaveChangesAsync(ct);

        _repairLoop.Forget(intakeId);
        return null;
    }

}
