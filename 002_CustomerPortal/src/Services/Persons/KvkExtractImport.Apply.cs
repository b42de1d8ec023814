/*
 * Applies a customer's selections from an extract payload protected earlier, inside one database
 * transaction. First it validates the payload and the choices. Then it resolves each chosen row to
 * an existing or newly created person, adds roles, links a parent company and may mark that parent
 * as director. It finishes by writing an audit entry and queuing a notification. Field groups go
 * through details.ApplyAsync twice, once before the people and once after, and both passes share
 * an ExtractApplyContext holding the actor and the row-to-person map. The company after-save step
 * and folder creation run only after commit, and the result carries either one error message or a
 * summary of notes.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.M365;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Takes over what was chosen from a stored KVK extract for a customer: the
/// persons and their roles, the parent company and the parent company as
/// director. Roles that are not there are added, persons that are not there
/// are created.
/// </summary>
public partial class KvkExtractImport
{
    /// <summary>
    /// Takes over the chosen groups, fields, persons and parent company of an
    /// extract that was read and signed earlier.
    /// </summary>
    public async Task<ApplyResult> ApplyAsync(Guid customerId, string payload, ExtractChoices choices, ProfileActor actor, CancellationToken ct = default)
    {
        // A null result ends the call before any database work; the message covers both an expired
        // payload and one belonging to another company.
        var extract = Unprotect(customerId, payload);
        if (extract == null)
        {
            return new ApplyResult(L["The extract was read too long ago or belongs to another company. Upload it again."]);
        }
        // Rows, groups, options and default choices used below all come from this preview; the
        // choices only select among them by row index, group and field.
        var preview = await PreviewAsync(customerId, extract, payload, ct);
        if (preview.NeedsConfirmation && !choices.Confirmed)
        {
            return new ApplyResult(L["The extract may be about another company. Tick that you checked it before taking anything over."]);
        }
        var takePersons = choices.Groups.Contains("persons");
        // Without the persons group both row lists stay empty and no owner row is taken, so only
        // field groups can still apply.
        var rows = takePersons ? [.. preview.Rows.Where(choices.IncludesRow)] : new List<ExtractRow>();
        var parents = takePersons ? [.. preview.Rows.Where(choices.IncludesParent)] : new List<ExtractRow>();
        // Only one parent can be linked, so ticking two holdings fails before anything is written.
        if (parents.Count > 1)
        {
            return new ApplyResult(L["A company has one parent company. Tick one holding at most."]);
        }
        var ownerRow = !takePersons ? null : preview.Rows.FirstOrDefault(choices.OwnerChecked);
        var takeOwner = ownerRow != null;
        var parent = parents.FirstOrDefault();
        // The licence check runs only when a holding would be created as a client; a known parent
        // or a structure-only holding skips it.
        if (parent is { OfferCreate: true } && choices.HoldingAsClient)
        {
            if (await creation.CheckLicenseAsync(ct) is { } licenceProblem)
            {
                return new ApplyResult(licenceProblem);
            }
        }
        // Counts ticked fields inside ticked groups; two ticked groups with three and one ticked
        // fields give 4.
        var fieldCount = preview.Groups.Where(choices.IncludesGroup).SelectMany(g => g.Fields).Count(choices.IncludesField);
        // Rejects an empty request early; the same test repeats after the loop because skipped
        // rows are removed from rows there.
        if (rows.Count == 0 && parents.Count == 0 && !takeOwner && fieldCount == 0)
        {
            return new ApplyResult(L["Tick at least one thing to take over."]);
        }
        var groupSelection = choices.Groups;
        var fieldSelection = choices.Fields;
        var personIds = new Dictionary<int, Guid?>();
        var matchedRows = new HashSet<int>();
        // Iterates over a copy because skipped rows are removed from rows inside the loop.
        foreach (var row in rows.ToList())
        {
            // A non-blank choice sent for this row index wins, trimmed; otherwise the preview's
            // default applies. A value starting with ChoiceReplace carries the person id after the
            // prefix and marks the row for replacing that person's details.
            var decision = choices.Persons.TryGetValue(row.Index, out var chosen) && !string.IsNullOrWhiteSpace(chosen)
                ? chosen.Trim()
                : row.Choice;
            var replace = decision.StartsWith(ChoiceReplace, StringComparison.Ordinal);
            var value = replace ? decision[ChoiceReplace.Length..] : decision;
            if (decision == ChoiceSkip)
            {
                rows.Remove(row);
                continue;
            }
            if (decision == ChoiceNew)
            {
                // A null id means the second loop creates a new person for this row.
                personIds[row.Index] = null;
                continue;
            }
            // The id must be one of the row's offered options, so any other person id is rejected
            // even when it parses as a Guid.
            if (!Guid.TryParse(value, out var matchId) || !row.Options.Any(o => o.PersonId == matchId))
            {
                return new ApplyResult(L["Choose an existing person from the list, or a new person."]);
            }
            personIds[row.Index] = matchId;
            if (replace)
            {
                matchedRows.Add(row.Index);
            }
        }
        // Needed again: if every ticked row was skipped and nothing else is ticked, nothing is
        // left to do.
        if (rows.Count == 0 && parents.Count == 0 && !takeOwner && fieldCount == 0)
        {
            return new ApplyResult(L["Tick at least one thing to take over."]);
        }
        var context = new ExtractApplyContext { Actor = actor };
        // Everything from the first details pass to SaveChangesAsync runs in this transaction; if
        // an exception comes before CommitAsync, disposal rolls it back.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        // First pass with groupsBeforePeople true; its dictionary of changed lines per group later
        // also receives the persons lines and the second pass's groups.
        var groupsTouched = await details.ApplyAsync(customerId, extract, preview.Rows, preview.NeedsConfirmation, groupSelection, fieldSelection, groupsBeforePeople: true, context, ct);
        // Read untracked; this copy only supplies values such as ParentSharePercent, DisplayName
        // and AccountManagerId, while ParentIsDirector is set on a tracked copy loaded below.
        var customer = await db.Customers.AsNoTracking().SingleAsync(c => c.Id == customerId, ct);
        var created = new List<string>();
        var roles = new List<string>();
        var noted = new List<string>();
        var updated = new List<string>();
        var updatedIds = new HashSet<Guid>();
        var auditDetails = new List<object>();
        var soleOwners = new List<Guid>();
        // Maps a name and birth-date key to a person created in this run, so two rows for the same
        // new person, such as two roles, create only one person.
        var lists = new Dictionary<string, Guid>();
        foreach (var row in rows)
        {
            var entry = row.Entry;
            var enriched = false;
            Guid personId;
            if (personIds[row.Index] is { } chosenId)
            {
                personId = chosenId;
                if (matchedRows.Contains(row.Index))
                {
                    // updatedIds.Add returns false for a second row with the same person, so
                    // ReplaceAsync runs at most once per person and adds at most one updated line.
                    if (updatedIds.Add(personId) && await ReplaceAsync(customerId, personId, entry, ct) is { } message)
                    {
                        updated.Add(message);
                    }
                }
                else
                {
                    // A row matched without the replace prefix goes to FillMissingAsync and adds
                    // nothing to updated.
                    await FillMissingAsync(personId, entry, ct);
                }
            }
            else
            {
                // The key joins NameKey of prefix plus last name, NameKey of first name and the
                // birth date with '|'; a null prefix or last name concatenates as empty.
                var key = $"{NameKey(entry.NamePrefix + entry.LastName)}|{NameKey(entry.FirstName)}|{entry.DateOfBirth}";
                if (lists.TryGetValue(key, out var id))
                {
                    personId = id;
                }
                else
                {
                    // LastName falls back to entry.Name and FirstName to an empty string; contact
                    // and address fields start empty.
                    var created2 = await persons.CreateAsync(new PersonInput(
                        Initials: entry.Initials, FirstName: entry.FirstName ?? "", NamePrefix: entry.NamePrefix,
                        LastName: entry.LastName ?? entry.Name, DateOfBirth: entry.DateOfBirth, PlaceOfBirth: entry.PlaceOfBirth,
                        Nationality: null, Email: null, Phone: null, Street: null, HouseNumber: null, Postcode: null, City: null,
                        Country: null, AccountManagerId: null, DateOfDeath: null, Notes: null), ct);
                    personId = created2.Id;
                    lists[key] = personId;
                    created.Add(created2.DisplayName);
                    // enriched is true only for a person created here, who cannot hold the role
                    // yet, so the duplicate query below is skipped for them.
                    enriched = true;
                }
            }
            // Filled before the second details pass, which receives the same context.
            context.Persons[row.Index] = personId;
            var name = await db.Persons.Where(p => p.Id == personId).Select(p => p.DisplayName).SingleAsync(ct);
            // A role the person already holds for this customer is not added again but is still
            // audited, with added and updated both false.
            var duplicate = !enriched && await db.PersonCompanyRoles.AnyAsync(r => r.PersonId == personId && r.CustomerId == customerId && r.Role == row.Role, ct);
            if (duplicate)
            {
                auditDetails.Add(new
                {
                    name,
                    personId,
                    role = row.Role.ToString(),
                    added = false,
                    updated = false,
                    replaced = matchedRows.Contains(row.Index),
                    since = entry.Since,
                    title = entry.Heading
                });
                continue;
            }
            // A non-null return is a problem message: the role is not counted and the message goes
            // into the final notes.
            var problem = await persons.AddRoleAsync(new RoleInput(personId, customerId, row.Role, row.Share, false, row.Title, StartDate: entry.Since), ct);
            if (problem == null)
            {
                roles.Add($"{EnumNames.Name(row.Role)}: {name}");
                // Only a shareholder row with Share exactly 100 counts as sole owner; a null or
                // lower share does not.
                if (row.Role == CompanyRole.Shareholder && row.Share == 100)
                {
                    soleOwners.Add(personId);
                }
            }
            else
            {
                noted.Add(problem);
            }
            auditDetails.Add(new
            {
                name,
                personId,
                role = row.Role.ToString(),
                added = enriched,
                updated = problem == null,
                replaced = matchedRows.Contains(row.Index),
                since = entry.Since,
                title = entry.Heading
            });
        }
        // A person who owns the whole company really is its director too.
        var newDirectors = new List<string>();
        // Distinct keeps a person with two 100 % rows from being processed twice; a null return
        // adds nothing.
        foreach (var personId in soleOwners.Distinct())
        {
            if (await persons.AddDirectorForSoleShareholderAsync(personId, customerId, ct) is { } link)
            {
                newDirectors.Add(link.Person.DisplayName);
                roles.Add(string.Concat(EnumNames.Name(CompanyRole.Director), ": ", link.Person.DisplayName));
            }
        }
        GroupMoveResult? parentResult = null;
        string? newParentName = null;
        Guid? newParentId = null;
        if (parents.Count > 0)
        {
            var row = parents[0];
            var knownId = row.CompanyId;
            // A parent without a company id is created only when the row offers it; otherwise no
            // link is made.
            if (!knownId.HasValue && row.OfferCreate)
            {
                knownId = await CreateHoldingAsync(customer, row.Entry!, choices.HoldingAsClient, ct);
                newParentId = knownId;
            }
            if (knownId is { } parentId)
            {
                // The share comes from the row, falling back to the customer's current parent
                // share. A failed move also cancels the director step below, which compares
                // against the current parent.
                parentResult = await groups.MoveAsync(customerId, parentId, row.Share ?? customer.ParentSharePercent, ct);
                if (parentResult.Ok)
                {
                    newParentName = row.CompanyName;
                }
                else
                {
                    takeOwner = false;
                }
            }
        }
        var directorAdded = false;
        if (takeOwner)
        {
            var tracked = await db.Customers.SingleAsync(c => c.Id == customerId, ct);
            var ownerParentId = ownerRow!.CompanyId;
            if (!ownerParentId.HasValue)
            {
                // Uses the owner row's company id, else the company id of the row named by
                // SameAsRow, else the holding created above when that row has none.
                ownerParentId = ownerRow.SameAsRow is int same
                    ? preview.Rows.First(r => r.Index == same).CompanyId ?? newParentId
                    : null;
            }
            // Director is set only when the current parent equals the owner's company, it is not
            // director yet, and the guard reports no problem for a Director link.
            if (tracked.ParentCustomerId is { } currentParentId
                && currentParentId == ownerParentId
                && !tracked.ParentIsDirector
                && await guard.CheckCompanyLinkAsync(currentParentId, customerId, CompanyRole.Director, null, null, ct) == null)
            {
                // Set on the tracked entity so SaveChangesAsync below stores it.
                tracked.ParentIsDirector = true;
                directorAdded = true;
            }
        }
        // The audit entry needs rows, a parent or a new director flag; a field-only apply writes
        // none here.
        if (rows.Count > 0 || parents.Count > 0 || directorAdded)
        {
            audit.Add("persons.imported_from_kvk_extract", customerId, "Customer", customerId.ToString(), new
            {
                kvkNumber = extract.KvkNumber,
                companyName = extract.CompanyName,
                confirmedOtherCompany = preview.NeedsConfirmation ? true : (bool?)null,
                persons = auditDetails,
                newDirectors,
                parentCompany = newParentName,
                newParentId,
                parentIsDirector = directorAdded ? true : (bool?)null
            });
        }
        // Summary lines for the persons group: roles first, then new persons, updated persons and
        // parent lines.
        var lines = new List<string>(roles);
        lines.AddRange(created.Select(n => "New person: " + n));
        lines.AddRange(updated);
        if (newParentName != null)
        {
            lines.Add("Parent company: " + newParentName);
        }
        if (newParentId.HasValue)
        {
            lines.Add("New company (holding): " + newParentName);
        }
        if (directorAdded)
        {
            lines.Add("Parent company is director");
        }
        if (lines.Count > 0)
        {
            groupsTouched["persons"] = lines;
        }
        // Second pass, after people exist; a group it reports replaces any entry of the same name
        // from the first pass.
        foreach (var (group, changed) in await details.ApplyAsync(customerId, extract, preview.Rows, preview.NeedsConfirmation, groupSelection, fieldSelection, groupsBeforePeople: false, context, ct))
        {
            groupsTouched[group] = changed;
        }
        if (groupsTouched.Count > 0)
        {
            var sections = new List<string>();
            if (extract.KvkNumber != null)
            {
                sections.Add("KvK number: " + extract.KvkNumber);
            }
            // Sections follow this fixed group order after the KvK number; any other group key is
            // left out of the notification.
            foreach (var group in new[] { "company", "sbi", "locations", "persons", "wwft" })
            {
                sections.AddRange(groupsTouched.GetValueOrDefault(group) ?? []);
            }
            // The subject says persons only when no other group changed.
            var personsOnly = groupsTouched.Keys.All(k => k == "persons");
            await notifier.QueueAsync(customer, customer.AccountManagerId,
                personsOnly ? "persons imported from KVK extract" : "details taken over from KVK extract", sections, ct);
        }
        // Saving before commit stores the tracked customer change together with the changes from
        // both passes.
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        // Runs after commit, with the company edit the passes left in the context, if any.
        if (context.CompanyEdit is { } edit)
        {
            await companyData.AfterSaveAsync(edit, ct, true);
        }
        string? folderProblem = null;
        // Folder creation follows commit, so its failure does not undo the import and becomes a
        // note instead.
        if (newParentId is { } holdingId && choices.HoldingAsClient)
        {
            var folder = await creation.EnsureFolderAsync(holdingId, ct);
            if (folder != null && !folder.Ok)
            {
                folderProblem = L["The SharePoint folder was not created yet: {0}", folder.Message];
            }
        }
        var notes = new List<string>();
        // Titles of non-persons groups in fixed order; a key missing from the array gets index -1
        // and sorts first.
        var takenOver = groupsTouched.Keys
            .Where(k => k != "persons")
            .OrderBy(k => Array.IndexOf(new[] { "company", "sbi", "locations", "wwft" }, k))
            .Select(k => KvkExtractDetails.GroupTitle(k))
            .ToList();
        if (takenOver.Count > 0)
        {
            notes.Add(string.Format(L["Taken over from the KVK extract: {0}."].Value, string.Join(", ", takenOver)));
        }
        // Reports counts whenever rows or a parent were ticked, even when both counts are 0
        // because every role already existed.
        if (rows.Count > 0 || parents.Count > 0)
        {
            notes.Add(string.Format(
                L["From the KVK extract: {0} role(s) added, {1} new person(s)."].Value,
                roles.Count,
                created.Count));
        }
        if (updated.Count > 0)
        {
            notes.Add(string.Format(L["{0} existing person(s) updated with the details on the KVK extract."].Value, updated.Count));
        }
        if (newDirectors.Count > 0)
        {
            notes.Add(string.Format(
                L["{0} owns 100 % of {1} and has been made director as well."].Value,
                string.Join(", ", newDirectors),
                customer.DisplayName));
        }
        if (newParentId != null)
        {
            notes.Add(choices.HoldingAsClient
                ? string.Format(L["{0} was added as a company (holding) and linked as parent company. Its own directors and shareholders are on its own KVK extract: read that extract on its page."].Value, newParentName ?? "")
                : string.Format(L["{0} was added to the structure only (not a client) and linked as parent company."].Value, newParentName ?? ""));
        }
        if (parentResult?.Message != null)
        {
            notes.Add(parentResult.Message);
        }
        if (directorAdded)
        {
            notes.Add(L["The parent company is recorded as director."]);
        }
        if (folderProblem != null)
        {
            notes.Add(folderProblem);
        }
        // An empty dictionary means neither pass nor the person steps reported any changed line.
        if (groupsTouched.Count == 0)
        {
            notes.Add(L["Nothing needed changing."]);
        }
        // Role problems come last; a null error with these notes signals success to the caller.
        notes.AddRange(noted);
        return new ApplyResult(null, string.Join(" ", notes));
    }
}
