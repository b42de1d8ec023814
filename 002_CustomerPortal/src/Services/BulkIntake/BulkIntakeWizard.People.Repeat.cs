/*
 * Places bulk-intake files with the people they belong to, builds one card per person, and records
 * a chosen person's bank-account confirmation. SetAsideAsync loads the intake's files and person
 * rows, places each file whose people can all be found, and saves and wakes the signal only when
 * something changed. OwnerCardsAsync reads the same context and pairs each person with the files
 * named in their sources. ConfirmOwnerAsync checks the input, takes a holder and IBAN from a
 * caption, a resolved file or the file's evidence, and either hands the row over to another chosen
 * person, found or created, or marks it as having no account, saving once at the end.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.BulkIntake;

// Moved aside from BulkIntakeWizard.People.cs: placing files into people files and a bank pile, and owner cards that confirm
// bank accounts, written for another design of the intake (placements, owners lists, account holders) that the
// wizard page and the data model do not have. Left out of the build.
public partial class BulkIntakeWizard
{
    // The files that waited for their people are placed again once all their people are known.
    public async Task<int> SetAsideAsync(Guid intakeId, CancellationToken ct = default)
    {
        // SingleAsync throws when the intake id matches no intake.
        var intake = await db.BulkIntakes.SingleAsync(b => b.Id == intakeId, ct);
        // Tracking is asked for so the placement and status changes made below are written by
        // SaveChangesAsync.
        var (items, rows, name, kvk) = await PeopleContextAsync(intake, ct, track: true);
        var (byKey, byFile) = PersonIndex(rows, items);
        var moved = 0;
        foreach (var item in items)
        {
            // Only files that staff did not bucket by hand and whose reason is the persons reason
            // or the not-chosen reason are placed here.
            if (item.BucketByStaff || item.Reason is not (BulkIntakeRules.PersonsReason or NotChosenReason))
                continue;
            var owners = PeopleOf(item, byKey, byFile, name, kvk);
            // A null result leaves the file untouched, so a later call can place it.
            if (owners is null)
                continue;
            item.Placement = BulkPlacement.PeopleFiles;
            item.Owners = BulkIntakeItemOwners.Join(owners);
            // Only a Ready file is approved, and DecisionBy is cleared with it; any other status
            // is kept.
            if (item.Status == BulkItemStatus.Ready)
            {
                item.Status = BulkItemStatus.Approved;
                item.DecisionBy = null;
            }
            // A NotNeeded file with the not-chosen reason is placed but not counted: three placed
            // files, one of them like that, return 2.
            if (!(item.Bucket == BulkBucket.NotNeeded && item.Reason == NotChosenReason))
                moved++;
        }
        // A call that places nothing writes nothing and wakes nothing.
        if (await db.ChangeTracker.HasChangesAsync(ct))
        {
            intake.UpdatedAt = clock.GetUtcNow();
            await db.SaveChangesAsync(ct);
            // Wakes the background worker so it runs a round now instead of waiting out its
            // minute.
            signal.Wake();
        }
        return moved;
    }

    // One card per person, with the files that can answer for that person.
    public async Task<List<BulkOwnerCard>> OwnerCardsAsync(CustomerPortal.Data.BulkIntake intake, CancellationToken ct = default)
    {
        var (items, rows, _, _) = await PeopleContextAsync(intake, ct);
        // Chosen people come first, because false sorts before true, then by name.
        return [.. rows.OrderBy(r => r.Decision != BulkPersonDecision.Chosen).ThenBy(r => r.Name)
            .Select(r =>
            {
                var owned = SourcesOf(r.Sources).Select(s => s.Source).ToHashSet();
                // A file without a name never appears on a card.
                var card = items.Where(i => i.CanAnswer(r.Id) && i.FileName is not null && owned.Contains(i.FileName)).ToList();
                var pinned = items.FirstOrDefault(i => i.DeclaringPersonId == r.Id);
                // The second list holds every file that cannot answer for the person, ready ones
                // first. The last value is the row's id when the pinned item's id equals it,
                // otherwise that item's other partner id, or null when nothing is pinned.
                return new BulkOwnerCard(r.Name, r.IsHouseholderHint, r.Decision == BulkPersonDecision.Chosen, r.LastReadingRemark, r.Id,
                    [.. card], [.. items.Where(i => !i.CanAnswer(r.Id)).OrderByDescending(i => i.Ready).ThenBy(i => i.FileName)],
                    pinned is null ? null : pinned.Id == r.Id ? r.Id : pinned.OtherPartnerId);
            })];
    }

    // A chosen person's own bank account: a holder named on a file or the file's own account moves
    // the row over to that holder; without either the row is confirmed as having no account.
    public async Task<string> ConfirmOwnerAsync(DocumentRequestViewer viewer, Guid userId, Guid intakeId, Guid rowId,
        BulkOwnerInput input, CancellationToken ct = default)
    {
        var intake = await ReviewableAsync(viewer, userId, intakeId, ct);
        // Only a chosen person of this same intake can be confirmed.
        var row = await db.BulkIntakePersons
            .SingleOrDefaultAsync(p => p.Id == rowId && p.BulkIntakeId == intakeId && p.Decision == BulkPersonDecision.Chosen, ct)
            ?? throw new BulkIntakeException(L["Person not found."]);
        if (input.HolderOnCaption is not null && input.HasIban)
            throw new BulkIntakeException(L["Pick one, not both: a holder on the file or the file's own account."]);
        // A resumed file must belong to this intake, or the call stops here.
        var file = input.ResumedId is { } resumedId
            ? await db.BulkIntakeItems.SingleOrDefaultAsync(i => i.Id == resumedId && i.BulkIntakeId == intakeId, ct)
                ?? throw new BulkIntakeException(L["File not found."])
            : null;
        if (file is not null && !file.CanAnswer(rowId))
            throw new BulkIntakeException(L["This file cannot be someone's sign-off: the reader's choice stands."]);
        // These four document types are refused as the file behind an account.
        if (file is not null && file.DocumentType is "lonstrook-jaaropgave" or "pensioenstrook" or "inkomensbijlagen" or "pensioenopgave")
            throw new BulkIntakeException(L["Name the eigenrekeningen file as the companion, and hang up what else you notice."]);
        // A caption wins over a resolved file. Its IBAN is the token on the caption's page that
        // passes ValidIban, or null when none does.
        var (holder, iban) = input.HolderOnCaption is { } kept
            ? (kept.ResolvedLabel, BulkIntakeRules.Tokens(kept.Page).SingleOrDefault(t => BankReader.ValidIban(t.Grid)))
            : input.ResolvedFile is { } picked ? (picked.HolderLabel, picked.IBAN)
            : (null, null);
        // Without an IBAN from the input, the file's evidence supplies its first IBAN, and its
        // account holder replaces any holder already taken.
        if (iban is null && file is not null)
        {
            iban = BulkEvidence.Parse(file.Evidence).Ibans.FirstOrDefault();
            holder = BulkEvidence.Parse(file.Evidence).AccountHolder;
        }
        // Stamped on every path, also when no account is found.
        row.IbanCompletedAt = clock.GetUtcNow();
        // The customer's open task names what is still to confirm.
        if (row.Task is { SubmittedAt: null })
        {
            // Only the intake's persons-panel person is also asked about the KvK extract.
            var elder = row.Id == intake.PersonsPanelPersonId;
            row.Task.Request = elder
                ? L["Confirm your own bank account and what your KvK extract says."]
                : L["Confirm your own bank account and your income."];
        }
        // The file moves to the bank pile whatever happens to its row.
        if (file is not null)
        {
            // This happens first, so the file can still move to the people files further down.
            file.Placement = BulkPlacement.BankPile;
            if (file.Status == BulkItemStatus.Ready)
            {
                file.Status = BulkItemStatus.Approved;
                file.DecisionBy = null;
            }
        }
        if (holder is not null || iban is not null)
        {
            // The match is another chosen person of the intake with the same account or a fitting
            // name. SingleOrDefault throws when two people match.
            var target = await db.BulkIntakePersons
                .SingleOrDefaultAsync(p => p.Id != rowId && p.BulkIntakeId == intakeId && p.Decision == BulkPersonDecision.Chosen
                    && ((iban != null && p.BankAccount == iban) || (holder != null && BulkIntakeWizard.NameFits(p.Name, holder))), ct);
            // A person is created only from a holder name. An IBAN that matches nobody changes
            // neither the row's decision nor its no-account flag.
            if (target is null && holder is not null)
            {
                target = new BulkIntakePerson
                {
                    Id = Guid.NewGuid(), BulkIntakeId = intakeId, Key = BulkIntakeRules.NameKey(holder),
                    Name = holder, Sources = file is null ? null : $"{holder} ({file.FileName})",
                    Decision = BulkPersonDecision.Chosen,
                };
                db.BulkIntakePersons.Add(target);
            }
            if (target is not null)
            {
                // An account or added time already set on the target is kept.
                target.BankAccount ??= iban;
                target.AddedAt ??= clock.GetUtcNow();
                // The row leaves the chosen list and points to the person who now holds the
                // account.
                row.Decision = BulkPersonDecision.NotNeeded;
                row.AddedIbanCompanion = target.Id;
                // When the target can answer for the file, the file goes back to the people files,
                // owned by both, and a Stopped file is approved again.
                if (file is not null && file.CanAnswer(target.Id))
                {
                    file.Placement = BulkPlacement.PeopleFiles;
                    file.Owners = BulkIntakeItemOwners.Join([target.Id, row.Id]);
                    if (file.Status == BulkItemStatus.Stopped)
                    {
                        file.Status = BulkItemStatus.Approved;
                        file.DecisionBy = null;
                    }
                }
            }
        }
        else
            row.NoIbanConfirmed = true;
        await db.SaveChangesAsync(ct);
        // For example, an IBAN found in the evidence with no account holder gives the first
        // message. Any holder gives the second, and neither gives the third.
        return (holder, iban) switch
        {
            (null, not null) => L["The account {0} is added as {1}'s.", iban, row.Name],
            (not null, _) => L["{0} is added to the list; the file's account {1} is his.", holder, iban],
            _ => L["{0}'s account is confirmed. Upload a signed sign-off with the account on it at any time.", row.Name],
        };
    }

}
