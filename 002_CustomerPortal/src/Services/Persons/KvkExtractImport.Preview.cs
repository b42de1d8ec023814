/*
 * Builds a read-only preview of an uploaded register extract for one customer. It loads the
 * customer, the candidate persons, the roles already recorded on this customer and the companies
 * the extract names by register number, then turns each extract entry into a row. Organisation
 * entries get rows that offer an existing or new company as parent, and person entries get ranked
 * match options plus a chosen match when the evidence allows only one. A second pass links
 * director companies to their shareholder row. Company checks and the details preview are then
 * combined with the rows into the result.
 */
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Persons;

public partial class KvkExtractImport
{
    /// <summary>
    /// Reads an uploaded extract against what is recorded for the customer and returns what it would
    /// change, for the user to decide on. Nothing is written here.
    /// </summary>
    public async Task<ExtractPreview?> PreviewAsync(Guid customerId, KvkExtract extract, string payload,
        CancellationToken ct)
    {
        // SingleAsync throws when no customer has this id, so the caller must pass an existing
        // one.
        var customer = await db.Customers.AsNoTracking().Include(c => c.Profile)
            .SingleAsync(c => c.Id == customerId, ct);

        // Only persons whose surname could be one of the extract's are considered.
        var surnames = extract.Entries.Where(e => !e.IsOrganisation)
            .Select(e => NameKey(e.NamePrefix + e.LastName)).ToHashSet();
        // A person can be kept on either a whole-surname key or one of these separate surname
        // parts.
        var parts = extract.Entries.Where(e => !e.IsOrganisation)
            .SelectMany(e => SurnameParts(e.NamePrefix, e.LastName)).ToHashSet();
        // Every person is loaded and projected, and the surname filter then runs in memory on the
        // projected values.
        var all = await db.Persons.AsNoTracking()
            .Select(p => new Known(p.Id, p.FirstName, p.Initials, p.NamePrefix, p.LastName, p.DisplayName,
                p.DateOfBirth, p.PlaceOfBirth, p.CallName))
            .ToListAsync(ct);
        var kept = all.Where(p => p.ShownBy(surnames, parts)).ToList();

        // Whose roles on this company are recorded already, and what each was.
        var held = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.CustomerId == customerId)
            .Select(r => new { r.PersonId, r.Role })
            .ToListAsync(ct);
        // Person ids holding any role on this customer, used to rank and prefer matches.
        var here = held.Select(r => r.PersonId).ToHashSet();

        // The recorded companies the extract names by register number.
        var kvkNumbers = extract.Entries.Where(e => e.KvkNumber != null).Select(e => e.KvkNumber).ToList();
        // These matches can include the customer's own company when the extract lists its own
        // number.
        var children = await db.CompanyProfiles.AsNoTracking()
            .Where(p => kvkNumbers.Contains(p.KvkNumber))
            .Select(p => new { p.CustomerId, p.KvkNumber, p.Customer.DisplayName })
            .ToListAsync(ct);

        // The extract's legal form wins, then the recorded profile's form, then Unknown.
        var form = KvkExtractDetails.FormOf(extract) ?? customer.Profile?.LegalForm ?? LegalForm.Unknown;

        var rows = new List<ExtractRow>();
        var parentTicked = false;
        // Exactly one shareholder entry means that shareholder owns everything. With two
        // shareholders this is false and each keeps the share RoleFor gave it.
        var soleShareholder = extract.Entries.Count(e => IsShareholder(e.Role)) == 1;
        for (var i = 0; i < extract.Entries.Count; i++)
        {
            var e = extract.Entries[i];
            var (role, share) = RoleFor(e.Role);
            if (IsShareholder(e.Role) && soleShareholder) share = 100m;
            // Only the normalized role is kept from the tuple.
            role = LegalFormRoles.Normalize(role, form).Item1;

            if (e.IsOrganisation)
            {
                // An entry without a register number never matches a recorded company.
                var company = e.KvkNumber == null ? null : children.FirstOrDefault(p => p.KvkNumber == e.KvkNumber);
                // True when the matched company is already recorded as this customer's parent.
                var isParent = company != null && customer.ParentCustomerId == company.CustomerId;
                // Creation is offered only for an unrecorded shareholder company whose number
                // differs from the extract's own company.
                var create = company == null && e.KvkNumber != null && IsShareholder(e.Role)
                    && e.KvkNumber != extract.KvkNumber;

                // A company that is also listed as shareholder is offered on its shareholder row.
                var asShareholder = e.Role is not (ExtractRole.SoleShareholder or ExtractRole.Shareholder)
                    && e.KvkNumber != null
                    && extract.Entries.Any(o => IsShareholder(o.Role) && o.KvkNumber == e.KvkNumber);
                // Offered when the company is recorded but not yet the parent, or can be created,
                // unless its shareholder row already offers it.
                var offer = (company != null && !isParent || create) && !asShareholder;
                // At most one row is ticked as parent: the first offered 100% shareholder, and
                // only while the customer has no parent.
                var ticked = offer && !parentTicked && IsShareholder(e.Role) && share == 100m
                    && customer.ParentCustomerId == null;
                parentTicked |= ticked;

                rows.Add(new ExtractRow
                {
                    Index = i,
                    Entry = e,
                    Role = role,
                    Share = share,
                    CompanyId = company?.CustomerId,
                    CompanyName = company?.DisplayName ?? (create ? e.Name : null),
                    CompanyIsParent = isParent,
                    OfferParent = offer,
                    ParentTicked = ticked,
                    OfferCreate = create && offer
                });
                // Organisation rows skip person matching.
                continue;
            }

            // Persons whose whole surname key equals the entry's.
            var same = kept.Where(p => NameKey(p.NamePrefix + p.LastName) == NameKey(e.NamePrefix + e.LastName))
                .ToList();
            // Same surname with an equal recorded birth date counts as certain. A same-surname
            // person with no recorded birth date counts only as possible.
            var certain = same.Where(p => p.DateOfBirth != null && p.DateOfBirth == e.DateOfBirth).ToList();
            var possible = same.Where(p => p.DateOfBirth == null).ToList();

            // Persons with a similar name: those already linked here first, then a matching birth date.
            var similar = kept.Where(p => !same.Contains(p) && SimilarName(p.FirstName, p.Initials, p.NamePrefix, p.LastName, e))
                .OrderByDescending(p => here.Contains(p.Id))
                .ThenByDescending(p => p.DateOfBirth == e.DateOfBirth)
                .ThenBy(p => p.DisplayName)
                .ToList();
            // Similar persons already linked here are marked Strong below.
            var similarHere = similar.Where(p => here.Contains(p.Id)).ToList();

            // The ordering is stable, so linked-here persons come first within the
            // certain-then-possible list. The similar persons follow in their own order.
            var options = certain.Select(p => new ExtractMatch(p.Id, p.DisplayName, p.DateOfBirth, true)
                    { LinkedHere = here.Contains(p.Id) })
                .Concat(possible.Select(p => new ExtractMatch(p.Id, p.DisplayName, p.DateOfBirth, false)
                    { LinkedHere = here.Contains(p.Id) }))
                .OrderByDescending(o => o.LinkedHere)
                .Concat(similar.Select(p => new ExtractMatch(p.Id, p.DisplayName, p.DateOfBirth, false)
                {
                    LinkedHere = here.Contains(p.Id),
                    Similar = true,
                    Strong = similarHere.Contains(p)
                }))
                .ToList();
            var strong = options.Where(o => o.Strong).ToList();

            // The match is the one certain person. Failing that, it is the single possible person,
            // but only when already linked here. Failing that, it is the single strong similar
            // person, when nobody shares the surname. For example, two certain persons leave the
            // match null for the user to pick.
            var match = certain.Count == 1 ? options.First(m => m.PersonId == certain[0].Id)
                : certain.Count == 0 && possible.Count == 1 && here.Contains(possible[0].Id)
                    ? options.First(m => m.PersonId == possible[0].Id)
                : same.Count == 0 && strong.Count == 1 ? strong[0] : null;

            // Matching on a similar name means the recorded person would be replaced.
            var proposeReplace = match != null && match.Similar;
            // Compared against the normalized role, so a recorded role equal after normalization
            // counts.
            var alreadyRecorded = match != null && held.Any(r => r.PersonId == match.PersonId && r.Role == role);

            // Rows start ticked unless the role is already recorded, but a replacement stays
            // ticked.
            rows.Add(new ExtractRow
            {
                Index = i,
                Entry = e,
                Role = role,
                Share = share,
                Title = TitleFor(e),
                Match = match,
                Options = options,
                ProposeReplace = proposeReplace,
                SameNameOtherBirthDate = same.Any(p => p.DateOfBirth != null && p.DateOfBirth != e.DateOfBirth),
                AlreadyRecorded = alreadyRecorded,
                Ticked = !alreadyRecorded || proposeReplace
            });
        }

        // A company listed as director that is also the shareholder, or the recorded parent, may be
        // recorded as the parent that directs.
        foreach (var row in rows.Where(r => r.Entry.IsOrganisation && r.Entry.Role == ExtractRole.Director
                     && r.Entry.KvkNumber != null))
        {
            // The shareholder row for the same register number, if any.
            var shareholder = rows.FirstOrDefault(r => r.Entry.IsOrganisation && IsShareholder(r.Entry.Role)
                && r.Entry.KvkNumber == row.Entry.KvkNumber);
            var parent = shareholder?.CompanyIsParent == true || row.CompanyIsParent;
            if (shareholder != null || parent)
            {
                row.SameAsRow = shareholder?.Index;
                // Treated as recorded only when the company is the parent and the customer already
                // marks the parent as director.
                row.ParentDirectorRecorded = parent && customer.ParentIsDirector;
                // When parent is false, the enclosing check means shareholder is set, so the row
                // inherits the shareholder row's offer and tick.
                row.OfferParentDirector = !row.ParentDirectorRecorded && (parent || shareholder!.OfferParent);
                row.ParentDirectorTicked = row.OfferParentDirector && (parent || shareholder!.ParentTicked);
            }
        }

        var (departments, confirmed) = CheckCompany(customer, extract);
        // Runs after the director pass, so it sees the final row flags.
        var registerGroups = await details.PreviewAsync(customerId, extract, rows, confirmed, ct);

        // The payload is handed back with the preview as given.
        return new ExtractPreview(customerId, customer.DisplayName, form, extract, rows, registerGroups,
            departments, confirmed, payload);
    }
}
