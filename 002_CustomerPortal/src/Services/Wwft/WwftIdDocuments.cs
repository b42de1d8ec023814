using System.Globalization;
using System.Text;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Persons;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// The proof of identity a person shows by handing in an identity document (<see cref="WwftVerificationMethod.IdDocumentCopy"/>).
///
/// The copy of the document answers two separate questions: <em>who is this</em> (the reader finds a document holder, matched against the company's people)
/// and <em>until when</em> (the reader finds the expiry date; only a document that still covers the day of confirmation records the identity check).
/// </summary>
public class WwftIdDocuments(AppDbContext db, WwftService wwft, AuditLog audit, TimeProvider clock, MrzLearning learning, WwftIdAutoVerify autoVerify)
{
    /// <summary>
    /// Proposes a copy for an upload that reads as an identity document, with the best matching person of the company, and records it
    /// automatically when the copy and the match allow it (see <see cref="MayAutoApply"/>). Nothing is proposed when the upload already has a copy.
    /// </summary>
    public async Task<WwftIdDocument?> ProposeAsync(Upload upload, MrzData? mrz, string? text, CancellationToken ct = default, IReadOnlyList<PageBoxes>? boxes = null)
    {
        // Looks in both the database and the context's unsaved additions, so a copy added earlier
        // in the same unit of work also counts. Copies marked Deleted are skipped, so RereadAsync
        // can remove an upload's proposed copies and propose a fresh one before anything is saved.
        if ((await db.WwftIdDocuments.Where(d => d.UploadId == upload.Id).ToListAsync(ct))
            .Concat(db.WwftIdDocuments.Local.Where(d => d.UploadId == upload.Id))
            .Any(d => db.Entry(d).State != EntityState.Deleted))
        {
            return null;
        }

        var doc = new WwftIdDocument
        {
            Id = Guid.NewGuid(),
            CustomerId = upload.CustomerId,
            UploadId = upload.Id,
            FileName = upload.FileName,
            DocumentKind = IdDocumentKind.Classify(mrz, text) ?? mrz?.Kind ?? "other",
            Status = WwftIdDocumentStatus.Proposed,
            CreatedAt = clock.GetUtcNow(),
        };
        if (mrz is not null)
        {
            doc.IssuingCountry = Cut(mrz.IssuingCountry, 3);
            doc.Nationality = Cut(mrz.Nationality, 3);
            doc.NumberMasked = Cut(mrz.MaskedNumber, 20);
            doc.ExpiryDate = mrz.ExpiryDate;
            doc.MrzValid = mrz.ChecksValid;
            doc.Surname = Cut(mrz.Surname, 100);
            doc.GivenNames = Cut(mrz.GivenNames, 100);
            doc.BirthDate = mrz.BirthDate;
            // Only M and F map to a Gender. Any other value is left empty, so the printed sex can
            // still fill it below.
            doc.Sex = mrz.Sex is "M" or "F" ? mrz.Sex : null;
            // Null means every check passed. FullyValid relies on this.
            doc.FailedChecks = mrz.FailedChecks.Count == 0 ? null : Cut(string.Join(",", mrz.FailedChecks), 100);
        }

        var fromRegions = await ApplyLearnedRegionsAsync(doc, mrz, boxes, ct);
        // The person is chosen from the MRZ values and the learned regions only. The field rules
        // and the printed sex below are applied after the choice and do not affect it.
        doc.ProposedPersonId = (await CandidatesAsync(upload.CustomerId, doc, ct)).FirstOrDefault(c => c.Proposed)?.PersonId;

        var fromPrint = new List<string>();
        if (doc.Sex is null)
        {
            // Falls back to the words of the boxes when no text was given.
            var printed = PrintedSexReader.Read(text ?? (boxes is null ? null : string.Join("\n", boxes.SelectMany(b => b.Words).Select(w => w.Text))));
            if (printed is not null)
            {
                doc.Sex = printed;
                fromPrint.Add("printed:sex");
            }
        }

        // Any learned field makes LearnedFields non-null, and FullyValid then fails. A copy that
        // needed learned help is therefore never recorded automatically or offered for one click.
        var learned = (await learning.ApplyFieldRulesAsync(doc, ct)).Concat(fromRegions).Concat(fromPrint).ToList();
        doc.LearnedFields = learned.Count == 0 ? null : Cut(string.Join(",", learned), 200);
        db.WwftIdDocuments.Add(doc);
        audit.Add("wwft.id_document_proposed", upload.CustomerId, nameof(WwftIdDocument), doc.Id.ToString(), new
        {
            Kind = doc.DocumentKind,
            Number = doc.NumberMasked,
            Expiry = Date(doc.ExpiryDate),
            doc.MrzValid,
            UploadId = upload.Id,
            doc.ProposedPersonId,
        }, actor: "system");
        // Runs after the copy is added and its proposal is audited, so an automatic confirmation
        // is logged after the proposal.
        await TryAutoApplyAsync(doc, mrz, ct);
        return doc;
    }

    /// <summary>What an automatic or one-click confirmation wrote into the person, or null when there is nothing left to review.</summary>
    public static AutoApplied? AutoAppliedOf(WwftIdDocument doc) =>
        doc.AutoAppliedJson is null ? null : JsonSerializer.Deserialize<AutoApplied>(doc.AutoAppliedJson);

    private static void Save(WwftIdDocument doc, AutoApplied? state) =>
        doc.AutoAppliedJson = state is null ? null : JsonSerializer.Serialize(state);

    /// <summary>
    /// The one-click offer is for a proposed person with no date of birth on file yet: a person whose date of birth agrees with the copy
    /// is recorded automatically instead (see <see cref="MayAutoApply"/>).
    /// </summary>
    public static bool MayOfferTakeOver(WwftIdDocument doc, WwftIdCandidate? match, DateOnly today) =>
        doc.Status is WwftIdDocumentStatus.Proposed &&
        FullyValid(doc, today) &&
        doc.BirthDate is not null &&
        match is { Proposed: true, DateOfBirth: null } &&
        doc.ProposedPersonId == match.PersonId;

    /// <summary>A genuine copy: check digits all valid, no failed check, a passport or identity card, no learned field, and an expiry date not yet passed.</summary>
    public static bool FullyValid(WwftIdDocument doc, DateOnly today) =>
        doc.MrzValid && doc.FailedChecks is null &&
        doc.DocumentKind is "passport" or "id-card" &&
        doc.LearnedFields is null &&
        doc.ExpiryDate is { } expiry && expiry >= today;

    /// <summary>A fully valid copy whose MRZ passed every check, proposed for a person whose date of birth on file agrees with it.</summary>
    public static bool MayAutoApply(WwftIdDocument doc, MrzData? mrz, WwftIdCandidate? match, DateOnly today) =>
        mrz is { ChecksValid: true, FailedChecks.Count: 0 } &&
        FullyValid(doc, today) &&
        doc.BirthDate is { } birth &&
        match is { Proposed: true } &&
        match.DateOfBirth == birth;

    /// <summary>
    /// The one-click offer for a copy waiting on the company page: a proposed person, a fully read copy, and no date of birth
    /// recorded for the person yet. The page takes offers in bulk; see <see cref="TakeOverOffersAsync"/>.
    /// </summary>
    public async Task<WwftIdCandidate?> TakeOverOfferAsync(WwftIdDocument doc, CancellationToken ct = default)
    {
        // These cheap tests come first, so a copy that cannot qualify never triggers the candidate
        // query.
        if (doc.Status is not WwftIdDocumentStatus.Proposed || doc.ProposedPersonId is null || !FullyValid(doc, wwft.Today()))
        {
            return null;
        }

        var candidates = await CandidatesAsync(doc.CustomerId, doc, ct);
        var match = candidates.FirstOrDefault(c => c.Proposed);
        return MayOfferTakeOver(doc, match, wwft.Today()) ? match : null;
    }

    /// <summary>
    /// Which of these copies the company page may still offer to take over in a page load: one query for all of them, then as
    /// <see cref="TakeOverOfferAsync"/> decides for each.
    /// </summary>
    public async Task<HashSet<Guid>> TakeOverOffersAsync(IEnumerable<Guid> docs, CancellationToken ct = default)
    {
        // The query below only narrows the candidates. Each remaining copy still goes through the
        // full TakeOverOfferAsync decision, including its own candidate query.
        var ids = docs.Distinct().ToList();
        var found = await db.WwftIdDocuments.AsNoTracking()
            .Where(d => ids.Contains(d.Id) && d.Status == WwftIdDocumentStatus.Proposed && d.ProposedPersonId != null)
            .ToListAsync(ct);

        var result = new HashSet<Guid>();
        foreach (var doc in found)
        {
            if (await TakeOverOfferAsync(doc, ct) is not null)
            {
                result.Add(doc.Id);
            }
        }

        return result;
    }

    /// <summary>
    /// The in-file candidates of a company: everybody with a role at it or served through its file (see <see cref="ServedThroughFileAsync"/>),
    /// each with the date of birth on file and a score against the names and the date of birth read off the copy. The last name has to
    /// agree before a person counts at all. A copy read without a surname proposes only the person its document request was for.
    /// </summary>
    public async Task<List<WwftIdCandidate>> CandidatesAsync(Guid customerId, WwftIdDocument doc, CancellationToken ct = default)
    {
        var served = (await ServedThroughFileAsync(customerId, ct)).ToList();
        var people = await db.Persons.AsNoTracking()
            .Where(p => db.PersonCompanyRoles.Any(r => r.CustomerId == customerId && r.PersonId == p.Id) || served.Contains(p.Id))
            .Select(p => new { p.Id, p.DisplayName, p.FirstName, p.NamePrefix, p.LastName, p.Initials, p.DateOfBirth })
            .ToListAsync(ct);
        var forPerson = doc.UploadId is { } uploadId
            ? await RequestPersonAsync(customerId, uploadId, ct)
            : null;

        // the sort runs here, on .NET's string compare: one order whatever the database has for the column
        var list = people
            .Select(p => (p, Score: Score(doc, p.FirstName, p.NamePrefix, p.LastName, p.Initials, p.DateOfBirth)))
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.p.Id == forPerson)
            .ThenBy(x => x.p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var best = list.FirstOrDefault();
        // The best person is proposed only if no one else has the same score. Two people scoring 3
        // each leaves nobody proposed. In a tie at 2, the person the document request was for is
        // sorted first and is proposed anyway.
        var unique = list.Count(x => x.Score == best.Score) == 1;
        // When the list is empty, best is the default tuple and best.p is null, so no one is
        // proposed.
        return list.Select(x => new WwftIdCandidate(x.p.Id, x.p.DisplayName, x.p.DateOfBirth,
            x.Score >= 2
                ? x.p.Id == best.p?.Id && (unique || (x.Score == 2 && x.p.Id == forPerson))
                : doc.Surname is null && x.p.Id == forPerson)).ToList();
    }

    /// <summary>
    /// The people served through a company's file: everybody a document request of the company names, and those
    /// <see cref="Entrepreneurs.ServedThroughAsync"/> finds for the company's roles and clients.
    /// </summary>
    public async Task<HashSet<Guid>> ServedThroughFileAsync(Guid customerId, CancellationToken ct = default)
    {
        var requested = await db.DocumentRequests.AsNoTracking()
            .Where(r => r.CustomerId == customerId && r.PersonId != null)
            .Select(r => r.PersonId!.Value).Distinct().ToListAsync(ct);
        var own = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.CustomerId == customerId).Select(r => r.PersonId)
            .Concat(db.Persons.AsNoTracking().Where(p => p.ClientCustomerId == customerId).Select(p => p.Id))
            .Distinct().ToListAsync(ct);
        // ServedThroughAsync is called only when the company has its own people to start from.
        var through = own.Count == 0
            ? new Dictionary<Guid, Entrepreneurs.ViaPartner>()
            : await Entrepreneurs.ServedThroughAsync(db, own, wwft.Today(), ct);

        var result = new HashSet<Guid>();
        foreach (var id in requested)
        {
            result.Add(id);
        }

        foreach (var id in through.Keys)
        {
            result.Add(id);
        }

        return result;
    }

    /// <summary>
    /// The person of the first request linked to this upload, or null when no linked request of
    /// this company names anyone.
    /// </summary>
    private Task<Guid?> RequestPersonAsync(Guid customerId, Guid uploadId, CancellationToken ct) =>
        db.DocumentRequestUploads.AsNoTracking()
            .Where(l => l.UploadId == uploadId && l.Request.CustomerId == customerId && l.Request.PersonId != null)
            .Select(l => l.Request.PersonId)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Records the copy for the offered person with one click (see <see cref="TakeOverOfferAsync"/>) and fills the person's empty fields from it.
    /// </summary>
    public async Task<string?> TakeOverFromIdAsync(WwftIdDocument doc, string byName, CancellationToken ct = default)
    {
        var candidate = await TakeOverOfferAsync(doc, ct);
        if (candidate is null)
        {
            return "This ID document cannot be taken over with one click. Check it field by field.";
        }

        return await RecordAndFillAsync(doc, candidate.PersonId, byName, manual: true, ct);
    }

    private async Task TryAutoApplyAsync(WwftIdDocument doc, MrzData? mrz, CancellationToken ct)
    {
        if (doc.ProposedPersonId is null)
        {
            return;
        }

        var candidates = await CandidatesAsync(doc.CustomerId, doc, ct);
        var match = candidates.FirstOrDefault(c => c.Proposed);
        if (!MayAutoApply(doc, mrz, match, wwft.Today()))
        {
            return;
        }

        await RecordAndFillAsync(doc, match!.PersonId, "system", manual: false, ct);
    }

    /// <summary>
    /// Confirms the copy for the person, fills the person's empty fields from it, and keeps what was filled and what differs in
    /// <see cref="WwftIdDocument.AutoAppliedJson"/> until somebody reviews it (see <see cref="MarkAutoReviewed"/>) or undoes it (see <see cref="UndoAutoAsync"/>).
    /// </summary>
    private async Task<string?> RecordAndFillAsync(WwftIdDocument doc, Guid personId, string byName, bool manual, CancellationToken ct)
    {
        var person = await db.Persons.SingleAsync(p => p.Id == personId, ct);
        var fields = MrzFields.Of(doc);
        var diffs = DiffFor(person, fields);
        var empty = diffs.Where(d => d.Current is null).Select(d => d.Field).ToHashSet();
        // The differing values are only kept for review. The PersonUpdate below asks only for
        // fields that are empty on the person, so an existing value is never overwritten here.
        var differs = diffs.Where(d => d.Current is not null).ToDictionary(d => d.Field, d => DocValue(d.Field, fields));
        // The check is read before ConfirmAsync changes it, so the undo can restore the earlier
        // method and date.
        var before = await wwft.PersonCheckAsync(doc.CustomerId, personId, ct);
        // A snapshot of what was read off the copy. ConfirmAsync ends with Forget, which clears
        // these fields. UndoAutoAsync puts them back from this snapshot.
        var readAt = new Dictionary<string, string?>
        {
            ["surname"] = doc.Surname,
            ["given"] = doc.GivenNames,
            ["birth"] = Date(doc.BirthDate),
            ["sex"] = doc.Sex,
        };
        // Taken before the confirmation changes the check.
        var methodBefore = before.IdentityMethod;
        var verifiedBefore = before.IdentityVerifiedOn;
        // Taken before the confirmation, because ApplyToPersonAsync fills empty initials from the
        // given names when it writes the first name.
        var initialsEmpty = string.IsNullOrWhiteSpace(person.Initials);
        var error = await ConfirmAsync(doc, personId, fields, null, byName, new PersonUpdate(
            BirthDate: empty.Contains("birth"),
            FirstName: empty.Contains("first-name"),
            LastName: empty.Contains("last-name"),
            Gender: empty.Contains("gender"),
            Nationality: empty.Contains("nationality")), ct: ct,
            mode: manual ? ConfirmMode.OneClick : ConfirmMode.Auto);
        if (error is not null)
        {
            return error;
        }

        // The values are in the DocValue form. UndoAutoAsync compares them with GetField, which
        // yields the same form, to see whether a field still holds what was written.
        var filled = empty.ToDictionary(f => f, f => DocValue(f, fields));
        if (initialsEmpty && filled.ContainsKey("first-name") && person.Initials is { } initials)
        {
            filled["initials"] = initials;   // written just now, when the first name was
        }

        doc.AutoAppliedAt = clock.GetUtcNow();
        if (!manual)
        {
            // The confirmation is the system's; the reviewer's name is recorded in DecidedByName once it is reviewed.
            doc.DecidedByName = null;
        }

        Save(doc, new AutoApplied(personId, filled, differs, methodBefore, verifiedBefore,
            readAt, manual));
        var autoDetail = new
        {
            PersonId = personId,
            Filled = filled.Keys.Order().ToList(),
            Differs = differs.Keys.Order().ToList(),
            Method = "IdDocumentCopy",
            Manual = manual,
        };
        if (manual)
        {
            audit.Add("wwft.id_document_one_click_applied", doc.CustomerId, nameof(WwftIdDocument), doc.Id.ToString(),
                autoDetail, actor: byName);
        }
        else
        {
            audit.Add("wwft.id_document_auto_applied", doc.CustomerId, nameof(WwftIdDocument), doc.Id.ToString(), autoDetail, actor: "system");
        }

        return null;
    }

    /// <summary>What was written into a person, what already stood there differently, and what the person's check and the copy held before.</summary>
    public sealed record AutoApplied(Guid PersonId, Dictionary<string, string?> Filled, Dictionary<string, string?> Differs,
        WwftVerificationMethod MethodBefore, DateOnly? VerifiedOnBefore, Dictionary<string, string?> Read, bool Manual = false);

    // The document's value of a field, in the form SetField takes it
    private static string? DocValue(string field, MrzFields f) => field switch
    {
        "birth" => Date(f.BirthDate),
        "first-name" => FirstNameOf(f.GivenNames),
        "last-name" => SurnameOf(f.Surname) is { } s ? s.Prefix + "|" + s.LastName : null,
        "gender" => GenderOf(f.Sex)?.ToString(),
        "nationality" => MrzCountries.Alpha2(f.Nationality),
        _ => null,
    };

    // A document's own values only: an arbitrary string would not parse as a gender.
    private static void SetField(Person person, string field, string? value)
    {
        switch (field)
        {
            case "birth":
                person.DateOfBirth = value is null ? null : DateOnly.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                break;
            case "first-name":
                person.FirstName = value ?? "";
                break;
            case "initials":
                person.Initials = value;
                break;
            case "last-name":
                // The value has the form "prefix|last". A null value becomes "|", which clears
                // both the prefix and the last name.
                var parts = (value ?? "|").Split('|', 2);
                person.NamePrefix = parts[0].Length == 0 ? null : parts[0];
                person.LastName = parts.Length > 1 ? parts[1] : "";
                break;
            case "gender":
                // Enum.Parse throws on anything that is not a Gender name, so only DocValue output
                // or null may arrive here.
                person.Gender = value is null ? Gender.Unknown : Enum.Parse<Gender>(value);
                break;
            case "nationality":
                person.Nationality = value;
                break;
        }
    }

    /// <summary>
    /// Must return the same form DocValue produces: "yyyy-MM-dd" for the date, and "prefix|last"
    /// for the name. Otherwise an undo would not recognise its own values.
    /// </summary>
    public static string? GetField(Person person, string field) => field switch
    {
        "birth" => Date(person.DateOfBirth),
        "first-name" => NullIfEmpty(person.FirstName),
        "initials" => NullIfEmpty(person.Initials),
        "last-name" => string.IsNullOrWhiteSpace(person.LastName) ? null : person.NamePrefix + "|" + person.LastName,
        "gender" => person.Gender is Gender.Unknown ? null : person.Gender.ToString(),
        "nationality" => person.Nationality,
        _ => null,
    };

    /// <summary>Writes the document's value of a field that differed into the person after all.</summary>
    public async Task<string?> TakeOverAsync(WwftIdDocument doc, string field, string byName, CancellationToken ct = default)
    {
        // Only fields listed as differing at confirmation can be taken over. Each field is taken
        // over once, because it is removed from the list afterwards.
        var state = AutoAppliedOf(doc);
        if (state is null || !state.Differs.TryGetValue(field, out var value))
        {
            return "Nothing to take over.";
        }

        var person = await db.Persons.SingleOrDefaultAsync(p => p.Id == state.PersonId, ct);
        if (person is null)
        {
            return "Nothing to take over.";
        }

        SetField(person, field, value);
        PersonNames.Apply(person);
        person.UpdatedAt = clock.GetUtcNow();
        state.Differs.Remove(field);
        Save(doc, state);
        audit.Add("wwft.id_document_taken_over", doc.CustomerId, nameof(Person), person.Id.ToString(),
            new { Fields = new[] { field }, IdDocument = doc.Id }, actor: byName);
        return null;
    }

    /// <summary>
    /// Undoes an automatic or one-click confirmation: clears the fields it filled that still hold its values, restores the identity check
    /// when it is still the one this copy recorded, and puts the copy back as a proposal with what was read off it.
    /// </summary>
    public async Task<string?> UndoAutoAsync(WwftIdDocument doc, string byName, CancellationToken ct = default)
    {
        var state = AutoAppliedOf(doc);
        if (state is null || doc.Status != WwftIdDocumentStatus.Confirmed)
        {
            return "This ID document was not recorded automatically.";
        }

        var person = await db.Persons.SingleOrDefaultAsync(p => p.Id == state.PersonId, ct);
        var reverted = new List<string>();
        if (person is not null)
        {
            foreach (var (field, value) in state.Filled)
            {
                // Only a field that still holds the written value is cleared. A field edited since
                // the confirmation keeps the edit.
                if (GetField(person, field) == value)
                {
                    SetField(person, field, null);
                    reverted.Add(field);
                }
            }

            if (reverted.Count > 0)
            {
                PersonNames.Apply(person);
                person.UpdatedAt = clock.GetUtcNow();
            }
        }

        var check = await wwft.PersonCheckAsync(doc.CustomerId, state.PersonId, ct);
        // The check is restored only when it is still the copy-based check from this copy's
        // CheckedOn date. A later check of any kind stays in place.
        if (check.IdentityMethod == WwftVerificationMethod.IdDocumentCopy && check.IdentityVerifiedOn == doc.CheckedOn)
        {
            check.IdentityMethod = state.MethodBefore;
            check.IdentityVerifiedOn = state.VerifiedOnBefore;
            wwft.PersonCheckChanged(check, byName);
        }

        doc.Status = WwftIdDocumentStatus.Proposed;
        doc.ProposedPersonId = state.PersonId;
        doc.PersonId = null;
        doc.CheckedOn = null;
        doc.DecidedAt = null;
        doc.DecidedByName = null;
        // The personal data comes back from the snapshot taken before the confirmation. Staff
        // corrections made during the confirmation are not restored.
        doc.Surname = state.Read.GetValueOrDefault("surname");
        doc.GivenNames = state.Read.GetValueOrDefault("given");
        doc.BirthDate = state.Read.GetValueOrDefault("birth") is { } birth
            ? DateOnly.ParseExact(birth, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            : null;
        doc.Sex = state.Read.GetValueOrDefault("sex");
        doc.AutoAppliedAt = null;
        doc.AutoAppliedJson = null;
        audit.Add("wwft.id_document_auto_undone", doc.CustomerId, nameof(WwftIdDocument), doc.Id.ToString(),
            new { state.PersonId, Reverted = reverted.Order().ToList() }, actor: byName);
        await autoVerify.RecalculateAsync(doc.CustomerId, ct);
        return null;
    }

    /// <summary>Marks an automatic or one-click confirmation as reviewed by the given staff member.</summary>
    public void MarkAutoReviewed(WwftIdDocument doc, string byName)
    {
        if (doc.AutoAppliedJson is null)
        {
            return;
        }

        // Clearing the JSON ends the review. AutoAppliedOf then returns null, and neither
        // take-over nor undo is possible any more.
        doc.AutoAppliedJson = null;
        doc.DecidedByName = byName;
        audit.Add("wwft.id_document_auto_reviewed", doc.CustomerId, nameof(WwftIdDocument), doc.Id.ToString(),
            new { doc.PersonId }, actor: byName);
    }

    /// <summary>
    /// The copies whose upload was read again with a changed identity-document reading, since the copy was decided on.
    /// </summary>
    public async Task<HashSet<Guid>> RereadChangedAsync(IEnumerable<WwftIdDocument> docs, CancellationToken ct = default)
    {
        var withUpload = docs.Where(d => d.UploadId != null).ToList();
        var uploadIds = withUpload.Select(d => d.UploadId).ToList();
        if (uploadIds.Count == 0)
        {
            return [];
        }

        var changed = (await db.DocumentRecognitions.AsNoTracking()
                .Where(r => uploadIds.Contains(r.UploadId) && r.RereadChangedAt != null)
                .Select(r => new { r.UploadId, r.RereadChangedAt, r.RereadChangesJson }).ToListAsync(ct))
            .Where(r => RecognitionWorker.ReadChanges(r.RereadChangesJson).Contains("id-document"))
            .ToList();
        // An undecided copy counts for any changed reread. A decided copy counts only for a reread
        // that changed after its decision.
        return withUpload
            .Where(d => changed.Any(r => r.UploadId == d.UploadId && (d.DecidedAt is null || r.RereadChangedAt > d.DecidedAt)))
            .Select(d => d.Id)
            .ToHashSet();
    }

    private static int Score(WwftIdDocument doc, string? firstName, string? prefix, string? lastName, string? initials, DateOnly? birth)
    {
        if (doc.Surname is null)
        {
            // Without a surname every person scores 0. Only the request-person fallback in
            // CandidatesAsync can then propose someone.
            return 0;   // the last name agreeing is the whole point of a candidate
        }

        var surname = Plain(doc.Surname);
        var recorded = Plain(prefix + " " + lastName);
        var bare = Plain(lastName ?? "");
        // The surname on the copy must equal the prefix plus last name, or the bare last name, or
        // end in the last name as a separate word. For example, a copy reading "VAN DER BERG"
        // matches a person with prefix "van der" and last name "Berg", and also a person with last
        // name "Berg" and no prefix.
        if (bare.Length is 0 || (surname != recorded && surname != bare && !surname.EndsWith(" " + bare, StringComparison.Ordinal)))
        {
            return 0;
        }

        var given = Plain(doc.GivenNames ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var file = Plain(firstName ?? "");
        var letter = Plain(initials ?? "").FirstOrDefault();
        // The given names pass when the copy has none. Otherwise they pass when the first name on
        // file is one of the given names, when no first name is on file but the first initial
        // matches the first letter of the first given name, or when the first name on file is a
        // single letter that matches that first letter.
        if (given.Length is not 0 && !(file.Length > 0 && given.Contains(file)) && !(file.Length is 0 && letter != default && given[0][0] == letter)
            && !(file.Length > 0 && given[0][0] == file[0] && file.Length == 1))
        {
            return 0;
        }

        // Both dates known and equal gives 3, and both known but different gives 0. Because 2
        // ranks below 3, a confirmed date of birth always beats a missing one.
        return doc.BirthDate is { } copyBirth && birth is { } fileBirth ? (copyBirth == fileBirth ? 3 : 0) : 2;  // 2 = no date of birth on one side to compare
    }

    /// <summary>
    /// Folds to uppercase letters without diacritics, every other character a single space, so three transliterations of the same name
    /// ("'t Wild", "T Wild", "t wild") compare equal.
    /// </summary>
    private static string Plain(string value)
    {
        var builder = new StringBuilder();
        foreach (var c in value.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                // Diacritics are dropped by decomposing first (FormD) and skipping the combining
                // marks. Any non-letter, an apostrophe included, becomes a separator. For example,
                // "'t Wild" becomes "T WILD".
                builder.Append(char.IsLetter(c) ? char.ToUpperInvariant(c) : ' ');
            }
        }

        return string.Join(" ", builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Confirms the copy for a person with the document as read, optionally with a corrected expiry date and the gender taken over.</summary>
    public Task<string?> ConfirmAsync(WwftIdDocument doc, Guid personId, DateOnly? expiry, string byName, CancellationToken ct = default, bool takeGender = false) =>
        ConfirmAsync(doc, personId, MrzFields.Of(doc) with { ExpiryDate = expiry ?? doc.ExpiryDate }, null, byName, new PersonUpdate(Gender: takeGender), ct);

    public Task<IReadOnlyCollection<(char, char)>> LearnedPairsAsync(CancellationToken ct = default) => learning.CharPairsAsync(ct);

    /// <summary>The fields where the document reads differently from what the person has on file.</summary>
    public static List<PersonDiff> DiffFor(Person p, MrzFields f)
    {
        var diffs = new List<PersonDiff>();
        if (f.BirthDate is { } birth && p.DateOfBirth != birth)
        {
            diffs.Add(new PersonDiff("birth", Date(p.DateOfBirth), Date(birth)));
        }

        if (FirstNameOf(f.GivenNames) is { } first && !string.Equals(Plain(first), Plain(p.FirstName ?? ""), StringComparison.Ordinal))
        {
            diffs.Add(new PersonDiff("first-name", NullIfEmpty(p.FirstName), first));
        }

        if (SurnameOf(f.Surname) is { } surname
            && !string.Equals(Plain(surname.Prefix + " " + surname.LastName), Plain(p.NamePrefix + " " + p.LastName), StringComparison.Ordinal))
        {
            diffs.Add(new PersonDiff("last-name", NullIfEmpty((p.NamePrefix + " " + p.LastName).Trim()), (surname.Prefix + " " + surname.LastName).Trim()));
        }

        if (GenderOf(f.Sex) is { } gender && p.Gender != gender)
        {
            diffs.Add(new PersonDiff("gender", p.Gender is Gender.Unknown ? null : p.Gender.ToString(), gender.ToString()));
        }

        if (MrzCountries.Alpha2(f.Nationality) is { } nationality && !string.Equals(p.Nationality, nationality, StringComparison.OrdinalIgnoreCase))
        {
            diffs.Add(new PersonDiff("nationality", p.Nationality, nationality));
        }

        return diffs;
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    private static string? FirstNameOf(string? given) =>
        (given ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() is { } first ? Title(first) : null;

    private static string? InitialsOf(string? given)
    {
        var names = (given ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // One initial per given name. For example, "JAN PIET" gives "J.P.".
        return names.Length == 0 ? null : string.Concat(names.Select(w => char.ToUpperInvariant(w[0]) + "."));
    }

    private static (string? Prefix, string LastName)? SurnameOf(string? surname)
    {
        var words = (surname ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return null;
        }

        // Leading prefix words are split off, but the last word always stays as the last name. For
        // example, "VAN DER BERG" gives ("van der", "Berg"), while "VAN" on its own stays the last
        // name "Van".
        var count = 0;
        while (count < words.Length - 1 && Prefixes.Contains(words[count].ToUpperInvariant()))
        {
            count++;
        }

        return (count == 0 ? null : string.Join(" ", words[..count]).ToLowerInvariant(),
            string.Join(" ", words[count..].Select(Title)));
    }

    /// <summary>
    /// Each hyphen-separated part gets an initial capital, so "JAN-PIET" becomes "Jan-Piet".
    /// </summary>
    private static string Title(string word) =>
        string.Join("-", word.ToLowerInvariant().Split('-').Select(p => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..]));

    /// <summary>Confirms the copy for a person as a staff member corrected it, and updates the chosen fields of the person.</summary>
    public async Task<string?> ConfirmAsync(WwftIdDocument doc, Guid personId, MrzFields corrected, string? typedNumber, string byName, PersonUpdate apply, CancellationToken ct = default) =>
        await ConfirmAsync(doc, personId, corrected, typedNumber, byName, apply, ct, ConfirmMode.Staff);

    private async Task<string?> ConfirmAsync(WwftIdDocument doc, Guid personId, MrzFields corrected, string? typedNumber, string byName, PersonUpdate apply, CancellationToken ct, ConfirmMode mode)
    {
        var auto = mode == ConfirmMode.Auto;
        var unattended = mode != ConfirmMode.Staff;
        if (doc.Status is not WwftIdDocumentStatus.Proposed)
        {
            return "This ID document was already handled.";
        }

        if (!await db.PersonCompanyRoles.AnyAsync(r => r.CustomerId == doc.CustomerId && r.PersonId == personId, ct)
            && !(await ServedThroughFileAsync(doc.CustomerId, ct)).Contains(personId))
        {
            return "Choose a person of this company.";
        }

        var today = wwft.Today();
        var read = MrzFields.Of(doc);
        // A typed number is uppercased and its spaces removed before it is checked. It must be 1
        // to 20 ASCII letters or digits.
        var number = Clean(typedNumber)?.Replace(" ", "", StringComparison.Ordinal);
        if (number is not null && (number.Length > 20 || !number.All(char.IsAsciiLetterOrDigit)))
        {
            return "The document number may only hold letters and digits.";
        }

        var final = new MrzFields(
            corrected.Kind is "passport" or "id-card" or "residence-permit" or "visa" or "driving-licence" or "other" ? corrected.Kind : read.Kind,
            Clean(corrected.IssuingCountry) is { Length: <= 3 } issuing ? issuing : read.IssuingCountry,
            Clean(corrected.Nationality) is { Length: <= 3 } nationality ? nationality : read.Nationality,
            number is null ? read.NumberMasked : MrzReader.Mask(number),
            Clean(corrected.Surname) is { Length: <= 100 } surname ? surname : read.Surname,
            Clean(corrected.GivenNames) is { Length: <= 100 } given ? given : read.GivenNames,
            corrected.BirthDate ?? read.BirthDate,
            corrected.Sex is "M" or "F" ? corrected.Sex : corrected.Sex == "X" ? null : read.Sex,
            corrected.ExpiryDate ?? read.ExpiryDate);
        // The expiry date is required even for a staff confirmation, because it decides below
        // whether the check is recorded.
        if (final.ExpiryDate is null)
        {
            return "Enter the expiry date shown on the document.";
        }

        // Learning happens only when staff correct a copy that had something read off it.
        // Automatic and one-click confirmations never teach the reader.
        var correctedFields = unattended || (read.NumberMasked is null && read.Surname is null)
            ? new List<string>()
            : learning.Learn(read, final);
        doc.CorrectedFields = correctedFields.Count == 0 ? null : Cut(string.Join(",", correctedFields), 200);
        (doc.DocumentKind, doc.IssuingCountry, doc.Nationality, doc.NumberMasked, doc.ExpiryDate) =
            (final.Kind ?? doc.DocumentKind, final.IssuingCountry, final.Nationality, final.NumberMasked, final.ExpiryDate);
        (doc.Surname, doc.GivenNames, doc.BirthDate, doc.Sex) = (final.Surname, final.GivenNames, final.BirthDate, final.Sex);
        // Runs before Forget clears the copy's personal data, because it works from final.
        await ApplyToPersonAsync(doc, personId, final, apply, ct, unattended, auto ? "system" : byName);

        doc.Status = WwftIdDocumentStatus.Confirmed;
        doc.PersonId = personId;
        doc.CheckedOn = today;
        doc.DecidedAt = clock.GetUtcNow();
        doc.DecidedByName = byName;
        // Clears the personal fields that were just written above. Only the document-level data,
        // such as kind, number and expiry date, stays on a decided copy.
        Forget(doc);

        // An expired copy is still confirmed and linked to the person, but it does not record the
        // identity check. The audit below marks it as expired.
        if (doc.ExpiryDate >= today)
        {
            var check = await wwft.PersonCheckAsync(doc.CustomerId, personId, ct);
            check.IdentityMethod = WwftVerificationMethod.IdDocumentCopy;
            check.IdentityVerifiedOn = today;
            wwft.PersonCheckChanged(check, byName);
        }

        audit.Add("wwft.id_document_confirmed", doc.CustomerId, nameof(WwftIdDocument), doc.Id.ToString(), new
        {
            Kind = doc.DocumentKind,
            Number = doc.NumberMasked,
            Expiry = Date(doc.ExpiryDate),
            Expired = doc.ExpiryDate < today,
            PersonId = personId,
            doc.UploadId,
            Corrected = correctedFields,
            Auto = auto,
            OneClick = mode == ConfirmMode.OneClick,
        }, actor: auto ? "system" : mode == ConfirmMode.OneClick ? byName : null);
        await autoVerify.RecalculateAsync(doc.CustomerId, ct);
        return null;
    }

    private async Task ApplyToPersonAsync(WwftIdDocument doc, Guid personId, MrzFields f, PersonUpdate apply, CancellationToken ct, bool namesOnly = false, string? actor = null)
    {
        // With nothing requested, the person is not even loaded.
        if (!apply.BirthDate && !apply.FirstName && !apply.LastName && !apply.Gender && !apply.Nationality)
        {
            return;
        }

        var person = await db.Persons.SingleAsync(p => p.Id == personId, ct);
        var differing = DiffFor(person, f).Select(d => d.Field).ToHashSet();
        var changes = new Dictionary<string, object>();
        // Every field is written only when it was both requested and actually differs, so the
        // audit lists real changes only.
        if (apply.BirthDate && differing.Contains("birth"))
        {
            changes["DateOfBirth"] = new { From = Date(person.DateOfBirth), To = Date(f.BirthDate) };
            person.DateOfBirth = f.BirthDate;
        }

        if (apply.FirstName && differing.Contains("first-name"))
        {
            var first = FirstNameOf(f.GivenNames)!;
            changes["FirstName"] = new { From = person.FirstName, To = first };
            person.FirstName = first;
            if (string.IsNullOrWhiteSpace(person.Initials))
            {
                person.Initials = InitialsOf(f.GivenNames);
            }
        }

        if (apply.LastName && differing.Contains("last-name") && SurnameOf(f.Surname) is { } surname)
        {
            changes["LastName"] = new { From = (person.NamePrefix + " " + person.LastName).Trim(), To = (surname.Prefix + " " + surname.LastName).Trim() };
            (person.NamePrefix, person.LastName) = (surname.Prefix, surname.LastName);
        }

        if (apply.Gender && differing.Contains("gender") && GenderOf(f.Sex) is { } gender)
        {
            changes["Gender"] = new { From = person.Gender.ToString(), To = gender.ToString() };
            person.Gender = gender;
        }

        if (apply.Nationality && differing.Contains("nationality"))
        {
            var nationality = MrzCountries.Alpha2(f.Nationality);
            changes["Nationality"] = new { From = person.Nationality, To = nationality };
            person.Nationality = nationality;
        }

        if (changes.Count == 0)
        {
            return;
        }

        PersonNames.Apply(person);
        person.UpdatedAt = clock.GetUtcNow();
        // Unattended confirmations log only the field names, not the values.
        if (namesOnly)
        {
            audit.Add("person.updated", doc.CustomerId, nameof(Person), person.Id.ToString(), new
            {
                Fields = changes.Keys.Order().ToList(),
                IdDocument = doc.Id,
                System = actor == "system",
            }, actor: actor);
            return;
        }

        audit.Add("person.updated", doc.CustomerId, nameof(Person), person.Id.ToString(),
            new { Person = person.DisplayName, Changes = changes, IdDocument = doc.Id });
    }

    public static Gender? GenderOf(string? sex) => sex switch
    {
        "M" => Gender.Male,
        "F" => Gender.Female,
        _ => null,
    };

    public void Dismiss(WwftIdDocument doc, string byName)
    {
        doc.Status = WwftIdDocumentStatus.Dismissed;
        doc.DecidedAt = clock.GetUtcNow();
        doc.DecidedByName = byName;
        Forget(doc);
        audit.Add("wwft.id_document_dismissed", doc.CustomerId, nameof(WwftIdDocument), doc.Id.ToString(),
            new { Kind = doc.DocumentKind, doc.UploadId });
    }

    // Personal data read off the copy is not kept once the copy is decided on.
    private static void Forget(WwftIdDocument doc)
    {
        doc.Surname = null;
        doc.GivenNames = null;
        doc.BirthDate = null;
        doc.Sex = null;
        doc.PlaceOfBirth = null;
        doc.HeightCm = null;
        doc.ProposedPersonId = null;
    }

    /// <summary>The company's copies that are not dismissed, open ones first, leaving out the sides shown together with their pair.</summary>
    public async Task<List<WwftIdDocument>> ForCompanyAsync(Guid customerId, CancellationToken ct = default)
    {
        var pairs = await IdDocumentSides.PairsAsync(db, [customerId], ct);
        return (await db.WwftIdDocuments.AsNoTracking()
                .Where(d => d.CustomerId == customerId && d.Status != WwftIdDocumentStatus.Dismissed)
                .OrderBy(d => d.Status).ThenByDescending(d => d.CreatedAt)
                .ToListAsync(ct))
            .Where(d => !pairs.Hidden.Contains(d.Id))
            .ToList();
    }

    /// <summary>
    /// The company's registry extracts read since persons were last imported from one, or read again with changes since then; newest first.
    /// </summary>
    public async Task<List<WwftKvkToDo>> KvkToDosAsync(Guid customerId, CancellationToken ct = default)
    {
        var imported = await db.AuditEvents.AsNoTracking()
            .Where(a => a.CustomerId == customerId
                && (a.EventType == "persons.imported_from_kvk_extract" || a.EventType == "persons.kvk_extract_saved"))
            .Select(a => (DateTimeOffset?)a.At)
            .OrderByDescending(a => a)
            .FirstOrDefaultAsync(ct);
        var extracts = await (from r in db.DocumentRecognitions.AsNoTracking()
                join u in db.Uploads.AsNoTracking() on r.UploadId equals u.Id
                where r.CustomerId == customerId && u.CustomerId == customerId && r.DocumentType == "kvk-extract"
                select new { u.Id, u.FileName, u.CompletedAt, r.RereadChangedAt })
            .ToListAsync(ct);
        // With no import on record, every extract is listed. The flag marks an extract that was
        // completed before the last import but read again with changes after it.
        return extracts
            .Where(e => imported is null || e.CompletedAt > imported || e.RereadChangedAt > imported)
            .OrderByDescending(e => e.CompletedAt)
            .Select(e => new WwftKvkToDo(e.Id, e.FileName, e.CompletedAt, imported is not null && e.CompletedAt <= imported))
            .ToList();
    }

    private static readonly HashSet<string> Prefixes = ["VAN", "DE", "DER", "DEN", "HET", "TER", "TEN", "TE", "IN", "OP", "AAN", "BIJ", "UIT", "VON", "LA", "LE", "DU", "DA", "DI", "DES", "DEL", "'T", "T"];

    /// <summary>One handling of the learned regions: the fields a layout learned for this kind of document filled in.</summary>
    private async Task<List<string>> ApplyLearnedRegionsAsync(WwftIdDocument doc, MrzData? mrz, IReadOnlyList<PageBoxes>? boxes, CancellationToken ct)
    {
        // Without word boxes there is nothing to read regions from, so no template is looked up.
        if (boxes is not { Count: > 0 })
        {
            return [];
        }

        var template = IdLayouts.For(await db.RecognitionTemplates.Where(t => t.DocumentType == "id-document").ToListAsync(ct),
            doc.DocumentKind, doc.IssuingCountry);
        if (template is null)
        {
            return [];   // nothing has earned this layout yet
        }

        var fields = IdLayouts.Read(LearnedLayouts.ParseJson<TemplateField>(template.FieldsJson), boxes);
        var learned = IdLayouts.Apply(doc, fields, mrz?.FailedChecks ?? []);
        // Usage is counted only when the layout actually filled a field.
        if (learned.Count > 0)
        {
            template.TimesUsed++;
            template.LastUsedAt = clock.GetUtcNow();
        }

        return learned.Select(f => "region:" + f).ToList();
    }

    /// <summary>
    /// Handles an upload read anew: drops its copies still waiting for a decision, proposes a fresh one when it still reads as an identity
    /// document, and tells whether a confirmed copy of it now reads differently.
    /// </summary>
    public async Task<bool> RereadAsync(Upload upload, bool idDocument, MrzData? mrz, string? text, CancellationToken ct = default, IReadOnlyList<PageBoxes>? boxes = null)
    {
        // Loaded before the proposal below, so the result only weighs copies that existed before
        // this reread.
        var existing = await db.WwftIdDocuments.Where(d => d.UploadId == upload.Id).ToListAsync(ct);
        foreach (var doc in existing.Where(d => d.Status == WwftIdDocumentStatus.Proposed))
        {
            // The removal only marks these copies Deleted. ProposeAsync skips Deleted copies, so
            // the fresh proposal is not blocked by the copies it replaces.
            db.WwftIdDocuments.Remove(doc);
        }

        if (idDocument)
        {
            await ProposeAsync(upload, mrz, text, ct, boxes);
        }

        // When the upload no longer reads as an identity document, any confirmed copy that had a
        // number counts as changed (see Differs).
        return existing.Any(d => d.Status == WwftIdDocumentStatus.Confirmed && Differs(d, idDocument ? mrz : null));
    }

    /// <summary>
    /// With no reading at all, a copy differs only if it had recorded a number. Otherwise the
    /// number and expiry date must match, and the surname and date of birth too where the copy
    /// still holds them, compared after the same cuts ProposeAsync applies.
    /// </summary>
    private static bool Differs(WwftIdDocument d, MrzData? mrz) => mrz is null
        ? d.NumberMasked is not null
        : !(string.Equals(Cut(mrz.MaskedNumber, 20), d.NumberMasked, StringComparison.Ordinal)
            && mrz.ExpiryDate == d.ExpiryDate
            && (d.Surname is null || string.Equals(Cut(mrz.Surname, 100), d.Surname, StringComparison.OrdinalIgnoreCase))
            && (d.BirthDate is null || mrz.BirthDate == d.BirthDate));

    private static string? Date(DateOnly? d) => d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Cuts by UTF-16 length, matching the column limits used above.
    /// </summary>
    private static string Cut(string value, int max) => value.Length > max ? value[..max] : value;

    /// <summary>
    /// Trims, uppercases and collapses runs of spaces. Blank input becomes null, so it counts as
    /// "not corrected".
    /// </summary>
    internal static string? Clean(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : string.Join(" ", s.Trim().ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));

    public sealed record PersonUpdate(bool BirthDate = false, bool FirstName = false, bool LastName = false, bool Gender = false, bool Nationality = false);

    public sealed record PersonDiff(string Field, string? Current, string? FromDocument);

    private enum ConfirmMode
    {
        Staff = 0,
        Auto = 1,
        OneClick = 2,
    }
}
