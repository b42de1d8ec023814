/*
 * Confirms one person row of a bulk intake. It either fills gaps on the chosen existing person or
 * creates a new person from the row's name, then adds the selected roles at the intake's customer
 * and updates the row with the decision. It also attaches unlinked intake items whose subject
 * matches the row's key and creates partner relations. Partner links to rows that are not
 * confirmed yet are parked in PartnerKey and resolved when the other row is confirmed. Role and
 * relation ids are captured before any change, so only links added by this call are recorded at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Woz;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// Wizard-stap 2 + 3: een bestaand <see cref="Person"/> koppelen zonder te dupliceren,
/// of een nieuwe aanmaken — in beide gevallen met de extra waardes (rol, aandeel, partner).
/// </summary>
public partial class BulkIntakeWizard
{
    /// <summary>
    /// Koppelt een regel uit de intake aan een bestaande <see cref="Person"/> (een ontbrekende
    /// geboortedatum of een ontbrekend adres wordt aangevuld) of maakt een nieuwe aan, en legt
    /// daarna de gekozen rollen, het aandeel en de partnerrelatie vast.
    /// Terug: een melding voor de gebruiker, aangevuld met de meldingen uit rollen en relaties.
    /// </summary>
    public async Task<string> ConfirmOwnerAsync(DocumentRequestViewer viewer, Guid userId, Guid intakeId, Guid rowId,
                                              BulkOwnerInput input, CancellationToken ct = default)
    {
        var intake = await ReviewableAsync(viewer, userId, intakeId, ct);
        // Step 1 must have set the customer, because roles and the account manager are taken from
        // it.
        if (intake.CustomerId is not { } customerId)
            throw new BulkIntakeException(L["Choose the company first (step 1)."]);

        // The row lookup is limited to this intake, so a row id from another intake gives "Person
        // not found".
        var tracked = await db.BulkIntakePersons.SingleOrDefaultAsync(p => p.Id == rowId && p.BulkIntakeId == intakeId, ct)
            ?? throw new BulkIntakeException(L["Person not found."]);
        // A null share passes. Bounds are inclusive: 100 is accepted and 100.5 is rejected.
        if (input.Share is < 0 or > 100)
            throw new BulkIntakeException(L["A share is between 0 and 100 %."]);
        var customer = await db.Customers.AsNoTracking().SingleAsync(c => c.Id == customerId, ct);
        var normPostcode = WozAddresses.NormalizePostcode(input.Postcode) ?? Blank(input.Postcode);

        Person person;
        bool modified = false;
        if (input.PersonId is { } pid)
        {
            // This untracked copy is only an existence check and becomes the person used below.
            // Edits go to the tracked copy loaded next.
            person = await db.Persons.AsNoTracking().SingleOrDefaultAsync(p => p.Id == pid, ct)
                     ?? throw new BulkIntakeException(L["Person not found."]);
            var trackedPerson = await db.Persons.SingleAsync(p => p.Id == pid, ct);
            bool changed = false;

            // A date of birth is only filled in when missing. A stored date is never overwritten.
            if (trackedPerson.DateOfBirth == null && input.DateOfBirth != null)
            {
                trackedPerson.DateOfBirth = input.DateOfBirth;
                changed = true;
                await BulkIntakeChanges.RecordAsync(db, intakeId, "person_details", pid,
                    trackedPerson.DisplayName, clock, "DateOfBirth", null,
                    input.DateOfBirth.Value.ToString("yyyy-MM-dd"), ct);
            }

            // The address is only filled when the person has neither postcode nor street, and the
            // input has a postcode or a street. All four fields are then replaced together, so
            // input with only a street still sets the postcode to normPostcode.
            if (string.IsNullOrWhiteSpace(trackedPerson.Postcode) && string.IsNullOrWhiteSpace(trackedPerson.Street)
                && (normPostcode != null || !string.IsNullOrWhiteSpace(input.Street)))
            {
                trackedPerson.Street = Blank(input.Street);
                trackedPerson.HouseNumber = Blank(input.HouseNumber);
                trackedPerson.Postcode = normPostcode;
                trackedPerson.City = Blank(input.City);
                changed = true;
                // The new address is logged as Street|HouseNumber|Postcode|City, with null as the
                // old value.
                await BulkIntakeChanges.RecordAsync(db, intakeId, "person_details", pid,
                    trackedPerson.DisplayName, clock, "Address",
                    null,
                    string.Join("|", trackedPerson.Street, trackedPerson.HouseNumber, trackedPerson.Postcode, trackedPerson.City), ct);
            }

            // The save happens only when a gap was filled. modified stays false, so the row is
            // marked Existing.
            if (changed)
            {
                trackedPerson.UpdatedAt = clock.GetUtcNow();
                audit.Add("person.updated", null, nameof(Person), trackedPerson.Id.ToString(),
                    new { trackedPerson.DisplayName, Source = "ZIP intake wizard" }, null, null);
                await db.SaveChangesAsync(ct);
            }
        }
        else
        {
            // A new person's name parts come from the row's name, and the account manager is
            // copied from the customer.
            var (first, letters, prefix, last) = KvkExtractParser.SplitName(tracked.Name);
            person = await persons.CreateAsync(new PersonInput(
                FirstName: first, NamePrefix: prefix, LastName: last, Initials: letters,
                DateOfBirth: input.DateOfBirth, PlaceOfBirth: null, Nationality: null,
                Gender: Gender.Unknown, Email: null, Phone: null,
                Street: Blank(input.Street), HouseNumber: Blank(input.HouseNumber),
                Postcode: normPostcode, City: Blank(input.City), Country: null,
                AccountManagerId: customer.AccountManagerId, DateOfDeath: null, Notes: null), ct);
            modified = true;
            await BulkIntakeChanges.RecordAsync(db, intakeId, "person", person.Id, person.DisplayName,
                clock, null, null, null, ct);
        }

        // These are snapshots taken before roles and relations are added, so RecordNewLinksAsync
        // can log only the new ones.
        var beforeRoles = await BulkIntakeChanges.RoleIdsAsync(db, [person.Id], ct);
        var beforeRels = await BulkIntakeChanges.RelationIdsAsync(db, [person.Id], ct);

        var notes = new List<string>();
        foreach (var r in RolesOf(input.RoleCode))
        {
            // A role this person already holds at this customer is skipped, so confirming again
            // adds no duplicates.
            bool exists = await db.PersonCompanyRoles.AnyAsync(x =>
                x.PersonId == person.Id && x.CustomerId == customerId && x.Role == r, ct);
            if (exists)
                continue;
            // Only Director and Shareholder carry the share. For example, Director with 40 stores
            // 40, while any other role stores null.
            decimal? share = r is CompanyRole.Director or CompanyRole.Shareholder
                ? input.Share : null;
            var (notice, error) = await persons.AddRoleWithNoticeAsync(
                new RoleInput(person.Id, customerId, r, share, false, null, null, null), ct);
            // A notice is preferred over an error, and either one is passed back to the user as a
            // note.
            if ((notice ?? error) is { } message)
                notes.Add(message);
        }

        var tracked2 = await db.BulkIntakePersons.SingleAsync(p => p.Id == rowId, ct);
        tracked2.Decision = modified ? BulkPersonDecision.New : BulkPersonDecision.Existing;
        tracked2.PersonId = person.Id;
        tracked2.DateOfBirth ??= input.DateOfBirth;
        // The row stores only the first of the selected roles.
        tracked2.Role = RolesOf(input.RoleCode)[0];
        tracked2.SharePercent = input.Share;
        tracked2.PartnerKind = input.PartnerKind;
        // This clears any earlier parked partner key. It is set again below only when the partner
        // row has no person yet.
        tracked2.PartnerKey = null;

        Guid? partnerPersonId = null;
        // Partner tokens are "person:<guid>" or "row:<guid>". The slice drops the prefix, and a
        // token that does not parse gives no partner.
        if (input.Partner is { } raw && raw.StartsWith("person:", StringComparison.Ordinal)
            && Guid.TryParse(raw[7..], out var explicitPersonId))
            partnerPersonId = explicitPersonId;
        else if (input.Partner is { } token && token.StartsWith("row:", StringComparison.Ordinal)
                 && Guid.TryParse(token[4..], out var siblingRowId))
        {
            var sibling = await db.BulkIntakePersons.AsNoTracking()
                .SingleOrDefaultAsync(r => r.Id == siblingRowId && r.BulkIntakeId == intakeId, ct);
            if (sibling is not null)
            {
                // A confirmed sibling gives its person directly. Otherwise the sibling's key is
                // parked on this row, so the lookup on partner keys finds this row when the
                // sibling is confirmed.
                if (sibling.PersonId is { } sibPerson)
                    partnerPersonId = sibPerson;
                else
                    tracked2.PartnerKey = sibling.Key;
            }
        }

        // The items are filtered in SQL, then matched in memory by comparing the subject's NameKey
        // with this row's key.
        var unlinked = await db.BulkIntakeItems.Where(i => i.BulkIntakeId == intakeId && i.Subject != null
            && i.PersonId == null && i.DocumentType != "kvk-extract").ToListAsync(ct);
        foreach (var l in unlinked.Where(i => BulkIntakeRules.NameKey(i.Subject) == tracked2.Key))
            l.PersonId = person.Id;
        await db.SaveChangesAsync(ct);

        // These are the other rows that parked this row's key earlier. Each one yields a relation
        // with its own kind, defaulting to Spouse, and its key is cleared so the link is made only
        // once.
        var others = await db.BulkIntakePersons.Where(r => r.BulkIntakeId == intakeId
            && r.PartnerKey == tracked2.Key && r.PersonId != null).ToListAsync(ct);
        var newRels = others.Select(w => (PartnerPersonId: w.PersonId!.Value,
            PartnerKind: w.PartnerKind ?? RelationKind.Spouse)).ToList();
        foreach (var w in others)
            w.PartnerKey = null;
        await db.SaveChangesAsync(ct);

        // An explicit partner uses the kind from the input.
        if (partnerPersonId is { } other)
            newRels.Add((other, input.PartnerKind));
        // Links to the person itself are skipped.
        foreach (var link in newRels.Where(n => n.PartnerPersonId != person.Id))
        {
            // An existing relation is checked in both directions, so a pair is never linked twice.
            var exists = await db.PersonRelations.AnyAsync(r =>
                (r.PersonId == person.Id && r.RelatedPersonId == link.PartnerPersonId)
                || (r.PersonId == link.PartnerPersonId && r.RelatedPersonId == person.Id), ct);
            if (!exists)
            {
                // Any kind other than spouse, registered partner or partner is stored as Spouse.
                var partnerRelationKind = link.PartnerKind is RelationKind.Spouse or RelationKind.RegisteredPartner or RelationKind.Partner
                    ? link.PartnerKind : RelationKind.Spouse;
                var error = await families.AddRelationAsync(
                    new RelationInput(person.Id, partnerRelationKind, link.PartnerPersonId, null, null, null,
                        CohabitationConditions.None), ct);
                if (error is not null)
                    notes.Add(error);
            }
        }

        await BulkIntakeChanges.RecordNewLinksAsync(db, intakeId, [person.Id], beforeRoles, beforeRels, clock, ct);
        var note = modified ? L["{0} is added.", person.DisplayName].Value : L["{0} is linked.", person.DisplayName].Value;
        // For example: "{name} is added." followed by each role or relation note, joined by
        // spaces.
        return notes.Count == 0 ? note
            : note + " " + string.Join(" ", notes);
    }
}
