/*
 * Ends pending proposals and turns field-level proposals into person input. RejectAsync takes the
 * pending proposals the viewer may see from the given ids. It widens that set to every pending
 * field that shares a new-person key with any of them, and hands it to Close. Close stamps status,
 * reviewer, time and a trimmed note on each proposal and writes one audit entry per proposal, for
 * the caller's save to persist. ToInput and With let the approve path copy a stored person into a
 * PersonInput and overlay proposed string values one field at a time. ProposeFromFilesAsync turns
 * extracted company values into pending company proposals, skipping values equal to the stored
 * data or to an identical pending proposal.
 */
using System.Globalization;
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Persons;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.SelfService;

// The decision part of PersonProposals: reject, closing, and the mapping onto
// a person's input.
#pragma warning disable LOC001

public partial class PersonProposals
{
    /// <summary>
    /// Returns how many proposals were closed, which can exceed ids.Count because picking one field
    /// of a proposed new person pulls in all its pending siblings. Ids the viewer can't see, or
    /// that are no longer pending, are ignored without an error, so a stale selection yields 0.
    /// </summary>
    public async Task<int> RejectAsync(DocumentRequestViewer viewer, IReadOnlyCollection<Guid> ids, string? note, string reviewer, CancellationToken ct = default)
    {
        var selected = await Visible(viewer)
            .Where(p => ids.Contains(p.Id) && p.Status == ProposalStatus.Pending)
            .ToListAsync(ct);
        var groups = selected.Select(p => p.NewPersonKey).Where(k => k != null).Distinct().ToList();
        // The sibling lookup reads _db.PersonProposals directly, not through Visible, so the whole
        // group is closed. UnionBy on Id keeps rows that are already selected from appearing
        // twice. Example: selecting the FirstName row of a new child whose key also has LastName
        // and DateOfBirth rows closes all three.
        if (groups.Count > 0) selected = selected.UnionBy(await _db.PersonProposals.Where(p => groups.Contains(p.NewPersonKey) && p.Status == ProposalStatus.Pending).ToListAsync(ct), p => p.Id).ToList();
        var count = Close(selected, ProposalStatus.Rejected, note, reviewer);
        // Close only changes tracked entities and adds audit entries; nothing is written until
        // this save.
        await _db.SaveChangesAsync(ct);
        return count;
    }

    // Recorded against each field, not the person.
    private int Close(IEnumerable<PersonProposal> proposals, ProposalStatus status, string? note, string reviewer)
    {
        // One timestamp for the whole batch, so every proposal closed in this call shares the same
        // ReviewedAt.
        var now = _clock.GetUtcNow();
        // Materialised once so the loop and the returned count see the same set, also when a
        // GroupBy grouping is passed in.
        var list = proposals.ToList();
        
        // A whitespace-only note becomes null. Otherwise the note is trimmed and cut to
        // StructureNoteMaxLength characters, e.g. a 1,500-character note keeps its first 1,000.
        note = string.IsNullOrWhiteSpace(note) ? null : note.Trim()[..Math.Min(note.Trim().Length, StructureNoteMaxLength)];
        foreach (var p in list)
        {
            p.Status = status;
            p.ReviewedAt = now;
            p.ReviewedByName = reviewer;
            p.ReviewNote = note;
            // The audit action is Approved for an approval and Rejected for any other status. The
            // payload snapshots field, old and new value alongside the note.
            _audit.Add(status == ProposalStatus.Approved ? Approved : Rejected, p.CustomerId, nameof(PersonProposal), p.Id.ToString(), new { p.PersonId, p.NewPersonKey, p.Field, p.OldValue, p.NewValue, Note = note });
        }
        return list.Count;
    }

    /// <summary>
    /// Copies every field PersonInput carries, including ones no proposal sets (account manager,
    /// date of death, notes), so an update built from it keeps them as stored.
    /// </summary>
    private static PersonInput ToInput(Person p) => new(
        p.Initials, p.FirstName, p.NamePrefix, p.LastName, p.DateOfBirth, p.PlaceOfBirth, p.Nationality,
        p.Email, p.Phone, p.Street, p.HouseNumber, p.Postcode, p.City, p.Country,
        p.AccountManagerId, p.DateOfDeath, p.Notes, p.CallName, p.Gender);

    /// <summary>
    /// Returns a copy of the input with one field replaced by a proposal's stored string. Gender
    /// and DateOfBirth are parsed back from the forms Normalize produces, an enum name and
    /// yyyy-MM-dd. Any other name, such as RelationSince or OtherParent, returns the input
    /// unchanged.
    /// </summary>
    private static PersonInput With(PersonInput i, string field, string v) => field switch
    {
        nameof(Person.Initials) => i with { Initials = v },
        nameof(Person.FirstName) => i with { FirstName = v },
        nameof(Person.CallName) => i with { CallName = v },
        nameof(Person.NamePrefix) => i with { NamePrefix = v },
        nameof(Person.LastName) => i with { LastName = v },
        nameof(Person.Gender) => i with { Gender = Enum.Parse<Gender>(v) },
        nameof(Person.DateOfBirth) => i with { DateOfBirth = DateOnly.ParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture) },
        nameof(Person.PlaceOfBirth) => i with { PlaceOfBirth = v },
        nameof(Person.Nationality) => i with { Nationality = v },
        nameof(Person.Email) => i with { Email = v },
        nameof(Person.Phone) => i with { Phone = v },
        nameof(Person.Street) => i with { Street = v },
        nameof(Person.HouseNumber) => i with { HouseNumber = v },
        nameof(Person.Postcode) => i with { Postcode = v },
        nameof(Person.City) => i with { City = v },
        nameof(Person.Country) => i with { Country = v },
        _ => i,
    };

    /// <summary>
    /// Ordinal prefix test, so a field starting with a lowercase "company." does not count.
    /// </summary>
    public static bool IsCompanyField(string field) => field.StartsWith(CompanyPrefix, StringComparison.Ordinal);

    // Company details read from uploaded files become pending proposals for
    // every value that differs from what is stored.
    public async Task<List<PersonProposal>> ProposeFromFilesAsync(Guid customerId, ProposalActor actor, IReadOnlyDictionary<string, string> values, string source, CancellationToken ct = default)
    {
        // An unknown customer or an empty dictionary yields an empty list before the proposal
        // table is read.
        var customer = await _db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == customerId, ct);
        if (customer == null || values.Count == 0) return [];
        var profile = await _db.CompanyProfiles.AsNoTracking().SingleOrDefaultAsync(p => p.CustomerId == customerId, ct);
        // Only company-level proposals (no person, no new-person key) that are still pending; used
        // below to skip values already waiting.
        var pending = await _db.PersonProposals
            .Where(p => p.CustomerId == customerId && p.PersonId == null && p.NewPersonKey == null && p.Status == ProposalStatus.Pending)
            .ToListAsync(ct);
        var now = _clock.GetUtcNow();
        List<PersonProposal> stored = [];
        foreach (var (key, raw) in values)
        {
            // Keys unknown to the company field catalogue, the display name and blank values are
            // skipped.
            if (Companies.CompanyFields.Find(key) is null || key == nameof(Customer.DisplayName) || string.IsNullOrWhiteSpace(raw)) continue;
            // The country passed is NL. A value with a problem is dropped, not reported; the
            // method returns only what it stored.
            var (value, problem) = _companyData.Normalize(key, raw, "NL", null, false);
            var old = Companies.CompanyFields.Get(key, customer, profile);
            var field = CompanyPrefix + key;
            // The stored value is compared ignoring case, so "acme bv" against a stored "ACME BV"
            // proposes nothing.
            if (problem != null || value == null || string.Equals(value, old, StringComparison.OrdinalIgnoreCase)) continue;
            // Only an exact match on the prefixed field and value is skipped; a different pending
            // value for the same field still adds another proposal.
            if (pending.Any(w => w.Field == field && w.NewValue == value)) continue;
            // ProposedByName falls back to the source label when the actor's name is empty.
            var proposal = new PersonProposal
            {
                Id = Guid.NewGuid(), CustomerId = customerId, Field = field, OldValue = old,
                NewValue = value, Status = ProposalStatus.Pending,
                ProposedAt = now, ProposedByUserId = actor.UserId,
                ProposedByName = actor.Name.Length > 0 ? actor.Name : source,
            };
            _db.PersonProposals.Add(proposal);
            stored.Add(proposal);
        }
        // Audit and save happen only when something was proposed; otherwise nothing is written.
        if (stored.Count > 0)
        {
            _audit.Add(Submitted, customerId, nameof(Customer), customerId.ToString(),
                new { customer.DisplayName, Fields = stored.Select(p => p.Field).ToList(), Source = source });
            await _db.SaveChangesAsync(ct);
        }
        return stored;
    }
}
