/*
 * Drives the client side of self-service and the reviewer's approval. ConnectedAsync builds the
 * people a company user sees. ProposeAsync and ProposeNewPersonAsync check submitted values with
 * Normalize and CheckDatesAsync and drop values equal to what is stored or already waiting. They
 * store pending PersonProposal rows, audit them and queue a notification before one save.
 * ApproveAsync takes the viewer's pending selection, grows new-person groups to all their fields,
 * and applies changes per existing person, per company and per new-person key, closing only the
 * groups that applied cleanly before a single save. CompletenessAsync counts filled, waiting and
 * missing fields for the editable people.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Security.Claims;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Persons;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.SelfService;

// The orchestration half of PersonProposals: asking, normalising, and the
// reviewer's apply.
#pragma warning disable LOC001

public partial class PersonProposals
{
    /// <summary>
    /// Audit action names written with each submission, approval and rejection.
    /// </summary>
    public const string Submitted = "selfservice.proposal_submitted";
    public const string Approved = "selfservice.proposal_approved";
    public const string Rejected = "selfservice.proposal_rejected";

    /// <summary>
    /// Pseudo-fields stored in PersonProposal.Field next to real Person property names. With and
    /// Current have no case for them, so they leave the input unchanged and read as null.
    /// </summary>
    public const string RelationSince = "RelationSince";
    public const string RelationKindField = "RelationKind";
    public const string OtherParentField = "OtherParent";
    /// <summary>
    /// Used both as a localisation key and, after the person's name, as the error shown when a
    /// proposal targets someone who fills in their own details.
    /// </summary>
    public const string OwnLoginNote = "Fills this in with their own login";
    public const string CompanyRolesField = "CompanyRoles";
    public const string CompanyShareField = "CompanyShare";

    /// <summary>
    /// Returns an actor only when the NameIdentifier claim parses as a GUID and that user is one of
    /// the company's users; otherwise null. The name falls back from the stored display name to the
    /// identity name to an empty string, which ProposeFromFilesAsync treats as having no name.
    /// </summary>
    public async Task<ProposalActor?> ActorAsync(ClaimsPrincipal user, Guid customerId, CancellationToken ct = default)
    {
        if (!Guid.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var id)) return null;
        var u = await _db.CompanyUsers(customerId).AsNoTracking().Where(x => x.Id == id)
            .Select(x => new { x.DisplayName, x.PersonId }).SingleOrDefaultAsync(ct);
        return u == null ? null : new ProposalActor(id, u.DisplayName ?? user.Identity?.Name ?? "", u.PersonId);
    }

    /// <summary>
    /// Current stored value of a person field, in the same string form Normalize produces, so the
    /// two can be compared ordinally. An empty first name, last name or country and Gender.Unknown
    /// read as null, and so does any unknown field.
    /// </summary>
    public static string? Current(Person p, string field) => field switch
    {
        nameof(Person.Initials) => p.Initials,
        nameof(Person.FirstName) => NullIfEmpty(p.FirstName),
        nameof(Person.CallName) => p.CallName,
        nameof(Person.NamePrefix) => p.NamePrefix,
        nameof(Person.LastName) => NullIfEmpty(p.LastName),
        nameof(Person.Gender) => p.Gender == Gender.Unknown ? null : p.Gender.ToString(),
        nameof(Person.DateOfBirth) => p.DateOfBirth?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        nameof(Person.PlaceOfBirth) => p.PlaceOfBirth,
        nameof(Person.Nationality) => p.Nationality,
        nameof(Person.Email) => p.Email,
        nameof(Person.Phone) => p.Phone,
        nameof(Person.Street) => p.Street,
        nameof(Person.HouseNumber) => p.HouseNumber,
        nameof(Person.Postcode) => p.Postcode,
        nameof(Person.City) => p.City,
        nameof(Person.Country) => NullIfEmpty(p.Country),
        _ => null,
    };

    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    // Without a recorded date of birth only a child counts as under 18.
    public bool IsAdult(ConnectedPerson c) => c.Person.DateOfBirth is { } dob
        ? dob.AddYears(18) <= Today() : c.Kind != ConnectedKind.Child;

    // An adult child with their own login fills in their own details.
    public bool MayEdit(ConnectedPerson c, bool hasOwnLogin) => c.Kind switch
    {
        ConnectedKind.Self or ConnectedKind.Partner => true,
        ConnectedKind.Child => !hasOwnLogin || !IsAdult(c),
        _ => false,
    };

    /// <summary>
    /// Fields flagged AdultsOnly (contact and address details) are offered only when IsAdult holds;
    /// the name, gender, birth and nationality fields always are.
    /// </summary>
    public IEnumerable<ProposalField> FieldsFor(ConnectedPerson c) => Fields.Where(f => !f.AdultsOnly || IsAdult(c));

    /// <summary>
    /// Builds a localised hint for one missing field. It names the person when there is one, and
    /// otherwise gives a count, as children when all of them are children and as persons when not.
    /// Example: Email missing for two children gives "email of 2 children".
    /// </summary>
    private string Hint(string field, List<ConnectedPerson> people)
    {
        var label = _L[Label(field)].Value;
        // Only the label's first character is lowercased, so it reads inside the sentence.
        label = label.Length != 0 ? char.ToLower(label[0], CultureInfo.CurrentCulture) + label[1..] : label;
        if (people.Count == 1) return _L["{0} of {1}", label, ShortName(people[0].Person)];
        return people.All(p => p.Kind == ConnectedKind.Child)
            ? _L["{0} of {1} children", label, people.Count]
            : _L["{0} of {1} persons", label, people.Count];
    }

    /// <summary>
    /// Prefers the call name, then the first word of the first names, then the display name.
    /// </summary>
    public static string ShortName(Person p) =>
        p.CallName ?? (!string.IsNullOrWhiteSpace(p.FirstName) ? p.FirstName.Split(' ')[0] : p.DisplayName);

    /// <summary>
    /// Returns localised errors with a count of 0 on any failure, and otherwise the number of
    /// fields newly proposed or changed. The target must be among the actor's connected people. A
    /// person who isn't editable may only be given an email, and only when inviteEmail is set and
    /// no email is stored.
    /// </summary>
    public async Task<(List<string> Errors, int Count)> ProposeAsync(Customer customer, ProposalActor actor, Guid personId,
        IReadOnlyDictionary<string, string> values, CancellationToken ct = default, bool inviteEmail = false)
    {
        var connected = await ConnectedAsync(customer.Id, actor.PersonId, ct);
        var target = connected.FirstOrDefault(c => c.Person.Id == personId);
        if (target == null) return ([_L["This person is not part of your details."]], 0);

        List<string> allowed;
        if (target.Editable) allowed = FieldsFor(target).Select(f => f.Name).ToList();
        else if (inviteEmail && string.IsNullOrWhiteSpace(target.Person.Email)) allowed = [nameof(Person.Email)];
        else return ([$"{target.Person.DisplayName}: {_L[OwnLoginNote].Value}."], 0);
        // Only a partner gets the relation start date as an extra allowed field.
        if (target.Kind == ConnectedKind.Partner) allowed.Add(RelationSince);

        // Old value used for the comparison and stored as OldValue. The relation date comes from
        // the partner relation; every other field comes from Current.
        string? Was(string field) => field == RelationSince
            ? target.Relation?.Since?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : Current(target.Person, field);

        var cleaned = new Dictionary<string, string>();
        var errors = new List<string>();
        var input = values.ToDictionary(v => v.Key, v => v.Value);
        // The merge runs on a mutable copy of the submitted values before any field is checked.
        PersonFormLayout.MergeAddition(input, nameof(Person.HouseNumber), "HouseNumberAddition");
        foreach (var (field, raw) in input)
        {
            // Fields outside the allowed list and blank values are ignored without an error, so
            // clearing a stored value can't be proposed here.
            if (!allowed.Contains(field) || string.IsNullOrWhiteSpace(raw)) continue;
            var (value, problem) = Normalize(field, raw);
            // A normalised value that equals the stored one ordinally is dropped without an error.
            if (problem != null) errors.Add($"{_L[Label(field)]}: {problem}");
            else if (!string.Equals(Was(field), value, StringComparison.Ordinal)) cleaned[field] = value!;
        }
        // Cross-field checks run on the cleaned values. For a partner the anchor is passed as the
        // other partner, so a relation start is checked against both birth dates.
        errors.AddRange(await CheckDatesAsync(target.Person.Id, target.Person, cleaned,
            target.Kind == ConnectedKind.Partner ? target.AnchorId : null, ct));
        // Nothing is stored when any field has a problem; the submission is accepted whole or not
        // at all.
        if (errors.Count > 0) return (errors, 0);

        var now = _clock.GetUtcNow();
        // Tracked, because a waiting proposal for the same field is updated in place and not
        // duplicated.
        var pending = await _db.PersonProposals
            .Where(p => p.CustomerId == customer.Id && p.PersonId == personId && p.Status == ProposalStatus.Pending)
            .ToListAsync(ct);
        // The same change, already waiting through another company.
        var elsewhere = await _db.PersonProposals.AsNoTracking()
            .Where(p => p.CustomerId != customer.Id && p.PersonId == personId && p.Status == ProposalStatus.Pending)
            .Select(p => new { p.Field, p.NewValue }).ToListAsync(ct);

        var changed = new List<string>();
        var count = 0;
        foreach (var (field, value) in cleaned)
        {
            // At most one pending row per person and field is kept here. A new value overwrites
            // the waiting one and refreshes proposer and time, and an identical value is skipped.
            // A value already pending through another company is skipped only when this company
            // has nothing waiting for that field.
            var proposal = pending.FirstOrDefault(w => w.Field == field);
            if (proposal != null && proposal.NewValue == value) continue;
            if (proposal == null && elsewhere.Any(e => e.Field == field && e.NewValue == value)) continue;
            if (proposal == null)
            {
                // For a relation date the anchor goes into RelatedToPersonId, which
                // ApplyExistingAsync uses to find the partner relation.
                proposal = new PersonProposal
                {
                    Id = Guid.NewGuid(), CustomerId = customer.Id, PersonId = personId, Field = field,
                    RelatedToPersonId = field == RelationSince ? target.AnchorId : null,
                };
                _db.PersonProposals.Add(proposal);
            }
            proposal.OldValue = Was(field);
            proposal.NewValue = value;
            proposal.ProposedAt = now;
            proposal.ProposedByUserId = actor.UserId;
            proposal.ProposedByName = actor.Name;
            count++;
            changed.Add($"{target.Person.DisplayName}: {_L[Label(field)]}");
        }
        // Nothing new was stored, so there is no audit entry, notification or save.
        if (count == 0) return ([], 0);

        // The audit lists every cleaned field, including ones skipped above as already waiting.
        _audit.Add(Submitted, customer.Id, nameof(Person), personId.ToString(),
            new { target.Person.DisplayName, Fields = cleaned.Keys.ToList() });
        await _notify.QueueProposalsAsync(customer, changed, ReviewPath(customer.Id), ct);
        await _db.SaveChangesAsync(ct);
        return ([], count);
    }

    /// <summary>
    /// Proposes a new partner or child tied to the actor's own record, storing one pending row per
    /// field under a fresh NewPersonKey. Returns an empty list on success. Otherwise it returns
    /// localised messages, including when the person is already among the connected people or in a
    /// waiting group.
    /// </summary>
    public async Task<List<string>> ProposeNewPersonAsync(Customer customer, ProposalActor actor, RelationKind kind,
        IReadOnlyDictionary<string, string> values, CancellationToken ct = default)
    {
        var connected = await ConnectedAsync(customer.Id, actor.PersonId, ct);
        var anchor = connected.FirstOrDefault(c => c.Kind == ConnectedKind.Self);
        if (anchor == null)
            return [_L["Your advisor has not linked your own person record yet, so you can't add family members here. Please ask them."]];
        if (!NewPersonKinds.Contains(kind)) return [_L["Choose a relation."]];

        var errors = new List<string>();
        var cleaned = new Dictionary<string, string>();
        // ParentOf means the actor proposes a child; any other allowed kind is a partner.
        var isChild = kind == RelationKind.ParentOf;
        // A child gets only the fields not flagged AdultsOnly; a partner gets every field plus the
        // relation start.
        var allowed = Fields.Where(f => !f.AdultsOnly || !isChild).Select(f => f.Name).ToHashSet();
        if (!isChild) allowed.Add(RelationSince);

        var input = values.ToDictionary(v => v.Key, v => v.Value);
        PersonFormLayout.MergeAddition(input, nameof(Person.HouseNumber), "HouseNumberAddition");
        // OtherParent is removed from the input so the field loop never sees it. It is used only
        // if it equals the id of the anchor's current partner.
        input.Remove(OtherParentField, out var otherParent);
        var other = connected.FirstOrDefault(c => c.Kind == ConnectedKind.Partner && c.AnchorId == anchor.Person.Id
            && c.Person.Id.ToString() == otherParent?.Trim());

        foreach (var (field, raw) in input)
        {
            if (!allowed.Contains(field) || string.IsNullOrWhiteSpace(raw)) continue;
            var (value, problem) = Normalize(field, raw);
            if (problem != null) errors.Add($"{_L[Label(field)]}: {problem}");
            else cleaned[field] = value!;
        }
        // The other parent is stored by display name; ApplyNewAsync later matches that name
        // against the anchor's partners.
        if (isChild && other != null) cleaned[OtherParentField] = other.Person.DisplayName;
        if (!cleaned.ContainsKey(nameof(Person.FirstName)) || !cleaned.ContainsKey(nameof(Person.LastName)))
            errors.Add(_L["Fill in at least the first names and the last name."]);
        if (isChild && !cleaned.ContainsKey(nameof(Person.DateOfBirth)))
            errors.Add(_L["Fill in the child's date of birth."]);
        // Only one current partner is allowed; a known partner has to be edited in their own
        // block.
        if (!isChild && connected.Any(c => c.Kind == ConnectedKind.Partner && c.AnchorId == anchor.Person.Id))
            errors.Add(_L["A partner is already known. Fill in their details in their own block."]);
        // For a partner, the anchor bounds the relation start. For a child, the anchor is passed
        // as parent, so the child's date of birth must come after the anchor's.
        errors.AddRange(await CheckDatesAsync(null, null, cleaned, isChild ? null : anchor.Person.Id, ct, isChild ? anchor.Person.Id : null));
        if (errors.Count > 0) return errors;

        DateOnly? born = cleaned.TryGetValue(nameof(Person.DateOfBirth), out var dob)
            ? DateOnly.ParseExact(dob, "yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
        var first = cleaned[nameof(Person.FirstName)];
        var last = cleaned[nameof(Person.LastName)];
        // A match among the connected people needs the same last name and a matching first name,
        // first given name or call name. When a birth date was given, it must be the same as well.
        if (connected.Any(c => SameName(c.Person, first, last) && (!born.HasValue || c.Person.DateOfBirth == born)))
            return [_L["{0} is already part of your details. Fill in what is missing in their own block.", first + " " + last]];

        var pending = await _db.PersonProposals.AsNoTracking()
            .Where(p => p.CustomerId == customer.Id && p.NewPersonKey != null && p.Status == ProposalStatus.Pending)
            .ToListAsync(ct);
        // Checks this company's waiting new-person groups, ignoring company-person groups; names
        // are compared trimmed and without regard to case.
        if (pending.GroupBy(p => p.NewPersonKey).Where(g => !IsCompanyPerson(g)).Any(g =>
                g.Any(p => p.Field == nameof(Person.FirstName) && Same(p.NewValue, first))
                && g.Any(p => p.Field == nameof(Person.LastName) && Same(p.NewValue, last))))
            return [_L["{0} is already waiting for your advisor.", first + " " + last]];

        // A record anywhere in the table with the same birth date and a matching name is linked,
        // so approval fills that record instead of creating one. Without a birth date no link is
        // tried.
        Guid? link = null;
        if (born.HasValue)
            link = (await _db.Persons.AsNoTracking().Where(p => p.DateOfBirth == born).ToListAsync(ct))
                .FirstOrDefault(p => SameName(p, first, last))?.Id;

        var key = Guid.NewGuid();
        var now = _clock.GetUtcNow();
        // The relation kind is stored as its own row, so the group carries everything
        // ApplyNewAsync reads.
        cleaned[RelationKindField] = kind.ToString();
        // Every row of the group shares the key, the anchor and the link.
        foreach (var (field, value) in cleaned)
            _db.PersonProposals.Add(new PersonProposal
            {
                Id = Guid.NewGuid(), CustomerId = customer.Id, NewPersonKey = key,
                RelatedToPersonId = anchor.Person.Id, LinkPersonId = link,
                Field = field, NewValue = value, ProposedAt = now,
                ProposedByUserId = actor.UserId, ProposedByName = actor.Name,
            });
        _audit.Add(Submitted, customer.Id, nameof(PersonProposal), key.ToString(),
            new { Person = first + " " + last, Kind = kind.ToString(), Anchor = anchor.Person.DisplayName, LinkedTo = link, Fields = cleaned.Keys.ToList() });
        var what = isChild ? _L["new child"].Value : _L["new partner"].Value;
        await _notify.QueueProposalsAsync(customer, [$"{first} {last}: {what}"], ReviewPath(customer.Id), ct);
        await _db.SaveChangesAsync(ct);
        return [];
    }

    /// <summary>
    /// Two nulls count as equal; surrounding whitespace and case are ignored.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Last names must match. The first name then matches in full, by first word (e.g. "Jan Pieter"
    /// against "Jan"), or against the call name.
    /// </summary>
    private static bool SameName(Person p, string first, string last) =>
        Same(p.LastName, last) && (Same(p.FirstName, first) || Same(p.FirstName.Split(' ')[0], first.Split(' ')[0]) || Same(p.CallName, first));

    /// <summary>
    /// Returns an untranslated label, used as localisation key, falling back to the field name
    /// itself. For a company field the local list is checked first; when nothing matches,
    /// FirstOrDefault yields a default tuple whose Label is null, and the catalogue is tried next.
    /// </summary>
    public static string Label(string field) => field switch
    {
        RelationSince => "Together since (married or partner since)",
        RelationKindField => "Relation",
        OtherParentField => "Other parent",
        CompanyRolesField => "Roles in the company",
        CompanyShareField => "Share (%)",
        _ when IsCompanyField(field) => CompanyFields.FirstOrDefault(f => f.Field == field).Label
            ?? Companies.CompanyFields.FromProposal(field)?.Label ?? field,
        _ => Fields.FirstOrDefault(f => f.Name == field)?.Label ?? field,
    };

    /// <summary>
    /// Today's date in UTC from the injected clock, used for age, date plausibility and role-end
    /// checks.
    /// </summary>
    private DateOnly Today() => DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);
    /// <summary>
    /// Nine digits, each optionally followed by one space or dot, with no digit directly before or
    /// after; the third argument is a 1000 ms match timeout.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9])(?:[0-9][ .]?){8}[0-9](?![0-9])", RegexOptions.None, 1000)]
    private static partial Regex NineDigits();
    /// <summary>
    /// Any run of eight digits or more anywhere in the value, since the pattern has no anchors.
    /// </summary>
    [GeneratedRegex(@"\d{8,9}")]
    private static partial Regex LooksLikeBsn();
    /// <summary>
    /// Four digits, one optional whitespace character, then two capitals; applied to the
    /// upper-cased value.
    /// </summary>
    [GeneratedRegex(@"^\d{4}\s?[A-Z]{2}$")]
    private static partial Regex DutchPostcode();
    /// <summary>
    /// Exactly two capital letters.
    /// </summary>
    [GeneratedRegex(@"^[A-Z]{2}$")]
    private static partial Regex CountryCode();

    /// <summary>
    /// Checks one person field and returns either its canonical string or a localised error, never
    /// both. Every value is trimmed and capped at 200 characters first, and fields outside the
    /// switch, the pseudo-fields included, are refused.
    /// </summary>
    public (string? Value, string? Error) Normalize(string field, string raw)
    {
        var trimmed = raw.Trim();
        if (trimmed.Length > 200) return (null, _L["This is too long."]);
        // Outside phone and dates, a value containing eight or more consecutive digits is refused;
        // e.g. a house number "12345678" fails here before its own length check.
        if (field is not (nameof(Person.Phone) or nameof(Person.DateOfBirth) or RelationSince) && LooksLikeBsn().IsMatch(trimmed))
            return (null, _L["Please don't enter a citizen service number (BSN) here; we never ask for it in this form."]);
        switch (field)
        {
            case nameof(Person.FirstName) or nameof(Person.LastName) or nameof(Person.CallName) or nameof(Person.PlaceOfBirth) or nameof(Person.City):
                if (!trimmed.Any(char.IsLetter) || trimmed.Length > 100) return (null, _L["Fill in a name."]);
                return (trimmed, null);
            case nameof(Person.Initials):
                if (!trimmed.Any(char.IsLetter) || trimmed.Length > 20) return (null, _L["Fill in the initials, like J.P."]);
                // Initials are stored upper-case, e.g. "j.p." becomes "J.P.".
                return (trimmed.ToUpperInvariant(), null);
            case nameof(Person.NamePrefix):
                // Letters, spaces and apostrophes only, stored lower-case, e.g. "Van Der" becomes
                // "van der".
                if (trimmed.Length > 20 || !trimmed.All(c => char.IsLetter(c) || c is ' ' or '\'')) return (null, _L["Fill in a prefix like van der."]);
                return (trimmed.ToLowerInvariant(), null);
            case nameof(Person.Gender):
                // Only the exact names Male and Female pass, so Unknown can't be proposed.
                if (trimmed is not ("Male" or "Female")) return (null, _L["Choose man or woman."]);
                return (trimmed, null);
            case nameof(Person.DateOfBirth) or RelationSince:
                if (!DateOnly.TryParseExact(trimmed, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    return (null, _L["Fill in a valid date."]);
                // Dates from 1900-01-01 up to today (UTC) pass, and are written back as
                // yyyy-MM-dd.
                if (date < new DateOnly(1900, 1, 1) || date > Today())
                    return (null, _L["This date is not plausible."]);
                return (date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), null);
            case nameof(Person.Nationality):
                trimmed = trimmed.ToUpperInvariant();
                if (!CountryCode().IsMatch(trimmed)) return (null, _L["Choose a nationality."]);
                return (trimmed, null);
            case nameof(Person.Country):
                trimmed = trimmed.ToUpperInvariant();
                if (!CountryCode().IsMatch(trimmed)) return (null, _L["Choose a country."]);
                return (trimmed, null);
            case nameof(Person.Email):
                // Email is stored lower-case.
                if (!new EmailAddressAttribute().IsValid(trimmed) || trimmed.Length > 320) return (null, _L["Fill in a valid email address."]);
                return (trimmed.ToLowerInvariant(), null);
            case nameof(Person.Phone):
                // Needs 8 to 15 digits, with only spaces, brackets, plus and hyphen besides; e.g.
                // "+31 (0)20-1234567" has 12 digits and passes. The stored value keeps the
                // separators.
                var digits = trimmed.Count(char.IsDigit);
                if (digits < 8 || digits > 15 || !trimmed.All(c => char.IsDigit(c) || c is ' ' or '(' or ')' or '+' or '-'))
                    return (null, _L["Fill in a valid phone number."]);
                return (trimmed, null);
            case nameof(Person.Postcode):
                trimmed = trimmed.ToUpperInvariant();
                // Only the length is checked here; CheckDatesAsync checks the Dutch format once
                // the country is known.
                if (trimmed.Length > 12) return (null, _L["Fill in a valid postcode."]);
                return (trimmed, null);
            case nameof(Person.Street) or nameof(Person.HouseNumber):
                if (trimmed.Length > 100) return (null, _L["This is too long."]);
                return (trimmed, null);
            default:
                return (null, _L["This field can't be changed here."]);
        }
    }

    /// <summary>
    /// Cross-field checks on already normalised values: Dutch postcode format, birth order against
    /// parents and children, and a relation start after both partners' births. personId selects
    /// stored relations to check, parentId adds a parent not yet related, and partnerOf is the
    /// other partner.
    /// </summary>
    private async Task<List<string>> CheckDatesAsync(Guid? personId, Person? person, Dictionary<string, string> values, Guid? partnerOf, CancellationToken ct, Guid? parentId = null)
    {
        var errors = new List<string>();
        if (values.TryGetValue(nameof(Person.Postcode), out var postcode))
        {
            // The country comes from the submitted values, then the stored person, then defaults
            // to NL.
            var country = (values.GetValueOrDefault(nameof(Person.Country)) ?? person?.Country) ?? "NL";
            if (country == "NL" && !DutchPostcode().IsMatch(postcode))
                errors.Add(_L[nameof(Person.Postcode)] + ": " + _L["Fill in a valid postcode."]);
        }
        // Falls back to the stored date of birth, which the relation check below can still use.
        var born = values.TryGetValue(nameof(Person.DateOfBirth), out var d) ? DateOnly.ParseExact(d, "yyyy-MM-dd",
            CultureInfo.InvariantCulture) : person?.DateOfBirth;
        // Birth order is only checked when a date of birth was submitted.
        if (!values.ContainsKey(nameof(Person.DateOfBirth)) || born == null) { }
        else
        {
            var dob = born.Value;
            var parentIds = new List<Guid>();
            if (parentId is { } parent) parentIds.Add(parent);
            if (personId is { } id)
            {
                // Parents are those with a ParentOf relation to this person, and its ParentOf
                // relations give its children. A child with no birth date compares false and
                // raises nothing.
                parentIds.AddRange(await _db.PersonRelations.AsNoTracking().Where(r => r.RelatedPersonId == id && r.Kind == RelationKind.ParentOf).Select(r => r.PersonId).ToListAsync(ct));
                if (await _db.PersonRelations.AsNoTracking().Where(r => r.PersonId == id && r.Kind == RelationKind.ParentOf).Select(r => r.RelatedPerson!.DateOfBirth).ToListAsync(ct) is { } children && children.Any(c => c <= dob))
                    errors.Add(_L["A parent is born before their children; please check the date of birth."]);
            }
            // Any parent born on or after the date is an error; the same day counts.
            if (await _db.Persons.AsNoTracking().Where(p => parentIds.Contains(p.Id)).Select(p => p.DateOfBirth).ToListAsync(ct) is { } parents && parents.Any(p => p >= dob))
                errors.Add(_L["A child is born after their parents; please check the date of birth."]);
        }
        if (values.TryGetValue(RelationSince, out var since) && partnerOf is { } other)
        {
            var others = DateOnly.ParseExact(since, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var otherBorn = await _db.Persons.AsNoTracking().Where(p => p.Id == other).Select(p => p.DateOfBirth).SingleOrDefaultAsync(ct);
            // The relation must start strictly after each known birth date; a start on the birth
            // day itself is refused.
            if ((born != null && born >= others) || (otherBorn is { } o && o >= others))
                errors.Add(_L["The relation can't start before both partners were born."]);
        }
        return errors;
    }

    // Viewers who see neither everything nor an account manager's clients get an empty set.
    public IQueryable<PersonProposal> Visible(DocumentRequestViewer viewer) =>
        viewer.SeesAll ? _db.PersonProposals
            : _db.PersonProposals.Where(p => viewer.AccountManagerId != null && p.Customer.AccountManagerId == viewer.AccountManagerId);

    // The area's menu item: how many proposals are waiting for the reviewer.
    public static async Task<int> MenuCountAsync(HttpContext http)
    {
        // Such a viewer gets an empty set from Visible, so no query is run.
        var viewer = await http.RequestServices.GetRequiredService<DocumentRequestService>().ViewerAsync(http.User, http.RequestAborted);
        if (!viewer.SeesAll && viewer.AccountManagerId == null) return 0;
        // Pending rows are counted one by one, so each field of a proposed person adds one.
        return await http.RequestServices.GetRequiredService<PersonProposals>().Visible(viewer)
            .CountAsync(p => p.Status == ProposalStatus.Pending, http.RequestAborted);
    }

    /// <summary>
    /// Returns how many proposals were closed and one message per group that failed. It applies in
    /// three passes: field changes per existing person, company settings per customer, and
    /// new-person groups (family members or company people). A failing group stays pending while
    /// the others go on.
    /// </summary>
    public async Task<(int Approved, List<string> Errors)> ApproveAsync(DocumentRequestViewer viewer, IReadOnlyCollection<Guid> ids, string? note, string reviewer, CancellationToken ct = default)
    {
        var selected = await Visible(viewer)
            .Where(p => ids.Contains(p.Id) && p.Status == ProposalStatus.Pending)
            .ToListAsync(ct);
        // A new person's fields share a key and are taken together.
        var groups = selected.Select(p => p.NewPersonKey).Where(k => k != null).Distinct().ToList();
        if (groups.Count > 0)
        {
            // Siblings are read without the Visible filter, so a group is applied as a whole.
            var extra = await _db.PersonProposals.Where(p => groups.Contains(p.NewPersonKey) && p.Status == ProposalStatus.Pending).ToListAsync(ct);
            selected = selected.UnionBy(extra, p => p.Id).ToList();
        }

        var errors = new List<string>();
        var approved = 0;
        foreach (var by in selected.Where(p => p.PersonId != null).GroupBy(p => p.PersonId!.Value))
        {
            // Only when ApplyExistingAsync returns null are this person's proposals closed.
            if (await ApplyExistingAsync(by.Key, [.. by], ct) is { } problem) errors.Add(problem);
            else approved += Close(by, ProposalStatus.Approved, note, reviewer);
        }
        var companyEdits = new List<CompanyEdit>();
        foreach (var by in selected.Where(IsCompanyProposal).GroupBy(p => p.CustomerId))
        {
            var (problem, edit) = await ApplyCompanyAsync(by.Key, [.. by], reviewer, ct);
            if (problem != null) errors.Add(problem);
            else
            {
                // The company edit is kept so it can be finished after the save.
                if (edit is { }) companyEdits.Add(edit);
                approved += Close(by, ProposalStatus.Approved, note, reviewer);
            }
        }
        foreach (var g in selected.Where(p => p.NewPersonKey != null).GroupBy(p => p.NewPersonKey!.Value))
        {
            string? problem;
            // A group holding a CompanyRoles row is a company person; any other group is a partner
            // or child.
            if (IsCompanyPerson(g)) problem = await ApplyCompanyPersonAsync([.. g], ct);
            else problem = await ApplyNewAsync([.. g], ct);
            if (problem != null) { errors.Add(problem); continue; }
            approved += Close(g, ProposalStatus.Approved, note, reviewer);
        }
        // One save for all closed proposals and any tracked changes the apply methods left.
        await _db.SaveChangesAsync(ct);
        // After the save, so other systems read what has now been written.
        foreach (var edit in companyEdits) await _companyData.AfterSaveAsync(edit, ct, true);
        return (approved, errors);
    }

    /// <summary>
    /// Admin review link sent with notifications; the GUID is appended in its default format.
    /// </summary>
    public static string ReviewPath(Guid customerId) => "/Admin/Proposals?customerId=" + customerId;

    /// <summary>
    /// The people a member of the company sees on their details: their own record, its current
    /// partner, the children of either, and, named with their roles only, the company's people.
    /// Without an own record only the company's people are listed.
    /// </summary>
    public async Task<List<ConnectedPerson>> ConnectedAsync(Guid customerId, Guid? personId, CancellationToken ct = default)
    {
        var today = Today();
        var list = new List<ConnectedPerson>();
        // Roles still current today (no end date, or one today or later), grouped by person with
        // the Person loaded.
        var roles = (await _db.PersonCompanyRoles.AsNoTracking().Include(r => r.Person)
                .Where(r => r.CustomerId == customerId && (r.EndDate == null || r.EndDate >= today)).ToListAsync(ct))
            .GroupBy(r => r.PersonId).ToDictionary(g => g.Key, g => g.ToList());
        // Each person's distinct roles in enum order, or an empty list.
        List<CompanyRole> RolesOf(Guid id) => roles.TryGetValue(id, out var rs) ? [.. rs.Select(r => r.Role).Distinct().Order()] : [];

        // With no personId, or when that record is gone, only company people are returned.
        if (personId is { } own && await _db.Persons.AsNoTracking().SingleOrDefaultAsync(p => p.Id == own, ct) is { } self)
        {
            list.Add(new ConnectedPerson(self, ConnectedKind.Self, null, null, RolesOf(self.Id)));
            // Current partner relations in either direction, not suppressed and not ended before
            // today.
            var partners = await _db.PersonRelations.AsNoTracking().Include(r => r.Person).Include(r => r.RelatedPerson)
                .Where(r => PartnerKinds.Contains(r.Kind) && !r.Suppressed && (r.Until == null || r.Until >= today)
                    && (r.PersonId == own || r.RelatedPersonId == own)).ToListAsync(ct);
            // One entry per partner even when relations exist in both directions; the partner is
            // whichever side isn't the own record.
            foreach (var r in partners.DistinctBy(r => r.PersonId == own ? r.RelatedPersonId : r.PersonId))
            {
                var partner = r.PersonId == own ? r.RelatedPerson : r.Person;
                list.Add(new ConnectedPerson(partner, ConnectedKind.Partner, own, r, RolesOf(partner.Id)));
            }
            // The own record and its partners are the parents whose children are listed.
            var parents = list.Select(c => c.Person.Id).ToList();
            var children = await _db.PersonRelations.AsNoTracking().Include(r => r.RelatedPerson)
                .Where(r => ParentKinds.Contains(r.Kind) && !r.Suppressed && parents.Contains(r.PersonId))
                .OrderBy(r => r.RelatedPerson.DateOfBirth).ToListAsync(ct);
            var childIds = children.Select(r => r.RelatedPersonId).ToList();
            // Children whose person record has a linked user account; MayEdit uses this to decide
            // who edits their own details.
            var withLogin = (await _db.Users.AsNoTracking().Where(u => u.PersonId != null && childIds.Contains(u.PersonId.Value))
                .Select(u => u.PersonId!.Value).ToListAsync(ct)).ToHashSet();
            // A child already listed as self or partner is skipped, and a child of both parents
            // appears once, with the first relation found in birth-date order.
            foreach (var r in children.Where(r => !parents.Contains(r.RelatedPersonId)).DistinctBy(r => r.RelatedPersonId))
            {
                var child = new ConnectedPerson(r.RelatedPerson, ConnectedKind.Child, r.PersonId, r, RolesOf(r.RelatedPersonId));
                // A child's Editable comes from MayEdit, based on age and own login.
                list.Add(child with { Editable = MayEdit(child, withLogin.Contains(r.RelatedPersonId)) });
            }
        }

        // Company people already shown above are not repeated; the rest are sorted by last then
        // first name and marked as not editable.
        var shown = list.Select(c => c.Person.Id).ToHashSet();
        list.AddRange(roles.Values.Where(rs => !shown.Contains(rs[0].PersonId)).Select(rs => rs[0].Person)
            .OrderBy(p => p.LastName).ThenBy(p => p.FirstName)
            .Select(p => new ConnectedPerson(p, ConnectedKind.Company, null, null, RolesOf(p.Id), false)));
        return list;
    }

    /// <summary>
    /// How complete the details of the editable people are: each field that counts is filled in,
    /// waiting as a proposal (of this company, or sent by this user elsewhere), or missing, with a
    /// hint per missing field.
    /// </summary>
    public async Task<Completeness> CompletenessAsync(Guid customerId, Guid? personId, CancellationToken ct = default, Guid? userId = null)
    {
        // Only editable people count.
        var people = (await ConnectedAsync(customerId, personId, ct)).Where(c => c.Editable).ToList();
        var ids = people.Select(c => c.Person.Id).ToList();
        // A field counts as waiting when a pending proposal exists for it from this company, or
        // from this user at any company.
        var waiting = (await _db.PersonProposals.AsNoTracking()
                .Where(p => p.Status == ProposalStatus.Pending && p.PersonId != null && ids.Contains(p.PersonId.Value)
                    && (p.CustomerId == customerId || (userId != null && p.ProposedByUserId == userId)))
                .Select(p => new { PersonId = p.PersonId!.Value, p.Field }).ToListAsync(ct))
            .Select(p => (p.PersonId, p.Field)).ToHashSet();
        int total = 0, done = 0, pending = 0;
        var missing = new Dictionary<string, List<ConnectedPerson>>();
        foreach (var c in people)
        {
            // Only fields marked as counting, and offered for this person's age.
            foreach (var field in FieldsFor(c).Where(f => f.CountsForCompleteness))
            {
                total++;
                // Filled wins over waiting, and waiting wins over missing.
                if (Current(c.Person, field.Name) != null) done++;
                else if (waiting.Contains((c.Person.Id, field.Name))) pending++;
                else (missing.TryGetValue(field.Name, out var who) ? who : missing[field.Name] = []).Add(c);
            }
        }
        var hints = missing.Select(m => Hint(m.Key, m.Value)).ToList();
        // The percentage rounds down by integer division, e.g. 7 of 9 filled gives 77; with no
        // fields it is 100, and the total passed on is at least 1.
        return new Completeness(total == 0 ? 100 : done * 100 / total, missing.Values.Sum(v => v.Count), pending, hints, Math.Max(total, 1));
    }

    /// <summary>
    /// Takes the proposed fields over onto an existing person; a proposed start of the relation goes
    /// onto the partner relation. Returns a problem message or null.
    /// </summary>
    private async Task<string?> ApplyExistingAsync(Guid personId, List<PersonProposal> fields, CancellationToken ct)
    {
        // Read untracked; the change goes through the person service.
        var person = await _db.Persons.AsNoTracking().SingleOrDefaultAsync(p => p.Id == personId, ct);
        if (person == null) return _L["This person no longer exists."];
        var input = ToInput(person);
        // Proposals are overlaid in list order; the relation date is handled on its own below.
        foreach (var f in fields.Where(f => f.NewValue != null && f.Field != RelationSince))
            input = With(input, f.Field, f.NewValue!);
        if (fields.FirstOrDefault(f => f.Field == RelationSince && f.NewValue != null) is { } since)
        {
            var other = since.RelatedToPersonId;
            // The partner relation is looked up in either direction among the partner kinds. It is
            // tracked, so the new Since is written by the caller's save.
            var relation = await _db.PersonRelations.FirstOrDefaultAsync(r => PartnerKinds.Contains(r.Kind)
                && ((r.PersonId == personId && r.RelatedPersonId == other) || (r.PersonId == other && r.RelatedPersonId == personId)), ct);
            if (relation == null) return _L["This relation no longer exists."];
            relation.Since = DateOnly.ParseExact(since.NewValue!, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        // A false result from the person service is reported as the person being gone.
        if (!await _persons.UpdateAsync(personId, input, ct)) return _L["This person no longer exists."];
        return null;
    }

    /// <summary>
    /// Adds a proposed partner or child: the person (or the existing record it was linked to, with
    /// only its empty fields filled in), the relation to the proposer's own record, the other parent
    /// named for a child, and the families of the proposer. Returns a problem message or null.
    /// </summary>
    private async Task<string?> ApplyNewAsync(List<PersonProposal> fields, CancellationToken ct)
    {
        // Saves first, so the queries below see what earlier groups in this approval changed.
        await _db.SaveChangesAsync(ct);
        var values = fields.Where(f => f.NewValue != null).ToDictionary(f => f.Field, f => f.NewValue!);
        // The anchor is the first non-null RelatedToPersonId in the group; the group fails if
        // there is none or the record is gone.
        if (fields.Select(f => f.RelatedToPersonId).FirstOrDefault(a => a != null) is not { } anchorId
            || await _db.Persons.AsNoTracking().SingleOrDefaultAsync(p => p.Id == anchorId, ct) is not { } anchor)
            return _L["This person no longer exists."];
        // The stored relation kind must parse and be one a new person may have.
        if (!Enum.TryParse<RelationKind>(values.GetValueOrDefault(RelationKindField), out var kind) || !NewPersonKinds.Contains(kind))
            return _L["Choose a relation."];

        // Only real person fields; RelationSince, RelationKind and OtherParent are left out.
        var personal = values.Where(v => Fields.Any(f => f.Name == v.Key)).ToList();
        var link = fields.Select(f => f.LinkPersonId).FirstOrDefault(l => l != null);
        var existing = link == null ? null : await _db.Persons.AsNoTracking().SingleOrDefaultAsync(p => p.Id == link, ct);
        Guid personId;
        if (existing != null)
        {
            var input = ToInput(existing);
            // A linked record keeps what it has; only its empty fields are filled.
            foreach (var (field, v) in personal.Where(v => Current(existing, v.Key) == null)) input = With(input, field, v);
            await _persons.UpdateAsync(existing.Id, input, ct);
            personId = existing.Id;
        }
        else
        {
            // A new record starts with empty names, unknown gender and the anchor's account
            // manager, then gets every proposed field.
            var input = new PersonInput(null, "", null, "", null, null, null, null, null, null, null, null, null, null,
                anchor.AccountManagerId, null, null, null, Gender.Unknown);
            foreach (var (field, v) in personal) input = With(input, field, v);
            personId = (await _persons.CreateAsync(input, ct)).Id;
        }
        // Every row of the group now points at the resulting person.
        foreach (var f in fields) f.LinkPersonId = personId;

        DateOnly? since = values.TryGetValue(RelationSince, out var s) ? DateOnly.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
        var parents = new List<Guid> { anchor.Id };
        // The other parent is the anchor's current partner whose display name equals the stored
        // name. At most one is taken, and none when the name no longer matches.
        if (kind == RelationKind.ParentOf && values.GetValueOrDefault(OtherParentField) is { } otherName)
            parents.AddRange((await ConnectedAsync(fields[0].CustomerId, anchor.Id, ct))
                .Where(c => c.Kind == ConnectedKind.Partner && c.Person.DisplayName == otherName).Select(c => c.Person.Id).Take(1));
        foreach (var parent in parents)
        {
            // A relation of the same kind that already exists is left alone, so approving again
            // adds no duplicate.
            if (await _db.PersonRelations.AnyAsync(r => r.PersonId == parent && r.RelatedPersonId == personId && r.Kind == kind, ct)) continue;
            // The first relation that fails ends the apply with its message.
            if (await _families.AddRelationAsync(new RelationInput(parent, kind, personId, since, null, null), ct) is { } problem)
                return problem;
        }
        // The new person joins every family the anchor belongs to, unless already a member.
        foreach (var familyId in await _db.FamilyMembers.AsNoTracking().Where(m => m.PersonId == anchor.Id).Select(m => m.FamilyId).ToListAsync(ct))
            if (!await _db.FamilyMembers.AnyAsync(m => m.FamilyId == familyId && m.PersonId == personId, ct))
                await _families.AddMemberAsync(familyId, personId, ct);
        return null;
    }
}
