using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// The review after processing: moving items between buckets and approving them.
/// </summary>
public partial class BulkIntakeWizard
{
    /// <summary>
    /// Who a document is for, if it can be worked out. `sure` is false when a personal
    /// document could belong to any of several people.
    /// </summary>
    public static Guid? OwnerOf(BulkIntakeItem item,
        IReadOnlyList<(Guid PersonId, string Key, IReadOnlySet<string> Hashes)> owners, out bool sure)
    {
        sure = true;
        // Company-level document types never get a personal owner, so they return null while
        // `sure` stays true and are never treated as doubtful.
        if (item.DocumentType is "kvk-extract" or "ubo-extract" or "annual-accounts" or "vat-return" or "corporate-tax" or "shareholder-register" or "articles")
            return null;
        // Names are tried in order, the subject first and then each partner-hint name, so the
        // first name that matches an owner's key decides the owner.
        foreach (var key in NamesOf(item.Subject, item.PartnerHint).Select(BulkIntakeRules.NameKey))
        {
            // The tuple default has a null Key, so a null `found` means no owner had this key.
            var (id, found, _) = owners.FirstOrDefault(o => o.Key == key);
            if (found != null) return id;
        }
        // The employee hash is only consulted when no name matched; the first owner whose
        // name-variant hashes contain it wins.
        if (item.EmployeeKey is { } hash) { var (id, found, _) = owners.FirstOrDefault(o => o.Hashes.Contains(hash)); if (found != null) return id; }
        if (item.DocumentType != null && PersonalKinds.Contains(item.DocumentType))
        {
            // With exactly one owner a personal document can only be that person's, so it is
            // assigned without any name evidence.
            if (owners.Count == 1) return owners[0].PersonId;
            // With no owners at all there is nobody to doubt between, so `sure` stays true; with
            // two or more owners the document is uncertain.
            sure = owners.Count == 0;
        }
        return null;
    }

    /// <summary>
    /// Approves every important item of one person's group, apart from those whose
    /// owner is still in doubt.
    /// </summary>
    public async Task<string?> ApproveGroupAsync(DocumentRequestViewer viewer, Guid userId, Guid intakeId,
        Guid? personId, CancellationToken ct = default)
    {
        var intake = await ReviewableAsync(viewer, userId, intakeId, ct);
        var doubtful = await DoubtfulIdsAsync(intake, ct);
        // Items still in doubt are subtracted after the query, so the group approval skips them
        // even when they sit in this person's group.
        var ids = (await db.BulkIntakeItems.AsNoTracking()
            .Where(i => i.BulkIntakeId == intakeId && i.Bucket == BulkBucket.Important
                && i.PersonId == personId && (i.Status == BulkItemStatus.Read || i.Status == BulkItemStatus.Failed))
            .Select(i => i.Id).ToListAsync(ct)).Except(doubtful).ToList();
        // Only the staff flag is set here; the bucket and owner already stored on the item are
        // kept as they are.
        await db.BulkIntakeItems.Where(i => ids.Contains(i.Id)).ExecuteUpdateAsync(s =>
            s.SetProperty(i => i.BucketByStaff, true), ct);
        return L["{0} document(s) approved.", ids.Count];
    }

    /// <summary>
    /// Only important items that staff have not decided and that have neither a person nor a
    /// customer are checked, so an assignment already made is never reopened.
    /// </summary>
    private async Task<HashSet<Guid>> DoubtfulIdsAsync(CustomerPortal.Data.BulkIntake intake, CancellationToken ct)
    {
        var owners = (await OwnersAsync(intake.Id, ct)).Select(o => (o.PersonId, o.Key, o.Hashes)).ToList();
        return (await db.BulkIntakeItems.AsNoTracking()
            .Where(i => i.BulkIntakeId == intake.Id && i.Bucket == BulkBucket.Important && !i.BucketByStaff && i.PersonId == null && i.CustomerId == null)
            .ToListAsync(ct)).Where(i => { OwnerOf(i, owners, out var sure); return !sure; }).Select(i => i.Id).ToHashSet();
    }

    public async Task<string?> DecideItemAsync(DocumentRequestViewer viewer, Guid userId, Guid intakeId, Guid itemId, BulkBucket to, string owner, CancellationToken ct = default)
    {
        await ReviewableAsync(viewer, userId, intakeId, ct);
        var item = await db.BulkIntakeItems.SingleOrDefaultAsync(i => i.Id == itemId && i.BulkIntakeId == intakeId
            && (i.Status == BulkItemStatus.Read || i.Status == BulkItemStatus.Failed), ct)
            ?? throw new BulkIntakeException(L["File not found."]);
        // An item with an empty hash cannot be kept as important, so it is moved to not needed
        // whatever bucket was asked for.
        if (to == BulkBucket.Important && item.Sha256 == "") to = BulkBucket.NotNeeded;
        Guid? person = null;
        // An owner that is not a Guid leaves the item without a person, and so does a move to any
        // other bucket.
        if (to == BulkBucket.Important && Guid.TryParse(owner, out var pid))
        {
            var owners = await OwnersAsync(intakeId, ct);
            // The person must be one of this intake's confirmed owners, which keeps items from
            // being tied to people outside the intake.
            if (!owners.Any(o => o.PersonId == pid))
                throw new BulkIntakeException(L["Person not found."]);
            person = pid;
        }
        item.Bucket = to;
        item.BucketByStaff = true;
        // Reasons that came from the type or from a rule are kept, so the item still shows why it
        // was first sorted; any other reason becomes "staff".
        item.Reason = item.Reason is "type" or "rule_sender" or "rule_documenttype" or "rule_person" ? item.Reason : "staff";
        item.PersonId = person;
        await db.SaveChangesAsync(ct);
        return L["{0} file(s) moved to {1}.", 1, BulkClassifier.BucketName(to, L)];
    }

    /// <summary>
    /// Everything still in doubt, and every important item whose owner is uncertain,
    /// becomes not needed.
    /// </summary>
    public async Task<string?> RestNotNeededAsync(DocumentRequestViewer viewer, Guid userId, Guid intakeId, CancellationToken ct = default)
    {
        var intake = await ReviewableAsync(viewer, userId, intakeId, ct);
        // The two sets can overlap, so an id may appear twice; the update matches each row once,
        // so the count is not inflated.
        var doubtful = (await db.BulkIntakeItems.AsNoTracking()
            .Where(i => i.BulkIntakeId == intakeId && i.Bucket == BulkBucket.Doubt)
            .Select(i => i.Id).ToListAsync(ct)).Concat(await DoubtfulIdsAsync(intake, ct)).ToList();
        // The status filter leaves items that are neither read nor failed where they are, and the
        // returned count covers only the rows actually moved.
        var count = await db.BulkIntakeItems.Where(i => doubtful.Contains(i.Id)
            && (i.Status == BulkItemStatus.Read || i.Status == BulkItemStatus.Failed)).ExecuteUpdateAsync(s =>
            s.SetProperty(i => i.Bucket, BulkBucket.NotNeeded).SetProperty(i => i.BucketByStaff, true), ct);
        return L["{0} file(s) moved to {1}.", count, BulkClassifier.BucketName(BulkBucket.NotNeeded, L)];
    }

    public async Task<string?> DecideSenderAsync(DocumentRequestViewer viewer, Guid userId, string actor, Guid intakeId, string sender, BulkBucket bucket, CancellationToken ct = default)
    {
        await ReviewableAsync(viewer, userId, intakeId, ct);
        var rule = await rules.SaveAsync(BulkRuleKind.Sender, sender, bucket, null, actor, ct);
        // The rule is saved before it is applied, so it also affects later intakes and not only
        // this one.
        var count = await rules.ApplyToIntakeAsync(intakeId, rule, ct);
        return L["{0} file(s) moved to {1}.", count, BulkClassifier.BucketName(bucket, L)];
    }

    /// <summary>
    /// The date of birth only rules a candidate out when both dates are known and differ. A match
    /// is certain only when both dates are equal. At most five matches are returned: certain ones
    /// first, then people already linked here, then by name.
    /// </summary>
    public static List<BulkPersonMatch> Matches(BulkIntakePerson row, IEnumerable<Person> candidates, IReadOnlyCollection<Guid> linkedHere)
        => candidates.Where(p => BulkIntakeRules.NameKey(p.DisplayName) == row.Key || BulkIntakeRules.NameKey(FullName(p)) == row.Key)
            .Where(p => row.DateOfBirth == null || p.DateOfBirth == null || p.DateOfBirth == row.DateOfBirth).DistinctBy(p => p.Id)
            .Select(p => new BulkPersonMatch(p.Id, p.DisplayName, p.DateOfBirth, row.DateOfBirth is { } d && p.DateOfBirth == d, linkedHere.Contains(p.Id)))
            .OrderByDescending(m => m.Certain).ThenByDescending(m => m.LinkedHere).ThenBy(m => m.Name).Take(5).ToList();

    /// <summary>
    /// Initials stand in for an empty first name, and empty parts are dropped, so "Jan" "de"
    /// "Vries" becomes "Jan de Vries".
    /// </summary>
    private static string FullName(Person p) => string.Join(' ', new[] { p.FirstName.Length > 0 ? p.FirstName : p.Initials, p.NamePrefix, p.LastName }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// The names a document gives for its owner: the subject and each name in the
    /// partner hint, split on " / ".
    /// </summary>
    public static IEnumerable<string> NamesOf(string? subject, string? partnerHint)
    {
        if (!string.IsNullOrWhiteSpace(subject)) yield return subject;
        foreach (var s in (partnerHint ?? "").Split(" / ", System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)) yield return s;
    }

    /// <summary>
    /// The ways a person's name may be written: the display name, the first name with
    /// the last name, the first initial with and without a dot, and the initials.
    /// </summary>
    public static IEnumerable<string> NameVariants(Person p)
    {
        var last = string.Join(' ', new[] { p.NamePrefix, p.LastName }.Where(s => !string.IsNullOrWhiteSpace(s)));
        yield return p.DisplayName;
        if (p.FirstName.Length > 0)
        {
            yield return p.FirstName + " " + last;
            // For "Jan" and "de Vries" this gives "J. de Vries" and "J de Vries".
            yield return p.FirstName[0] + ". " + last;
            yield return p.FirstName[0] + " " + last;
        }
        if (!string.IsNullOrWhiteSpace(p.Initials)) yield return p.Initials + " " + last;
    }

    /// <summary>
    /// Statements waiting for their owners to be known: one whose employee matches an
    /// owner becomes important for that person, the rest not needed.
    /// </summary>
    private async Task SortStatementsAsync(Guid intakeId, List<Owner> owners, CancellationToken ct)
    {
        var hashes = owners.SelectMany(o => o.Hashes).ToHashSet();
        foreach (var item in await db.BulkIntakeItems.Where(i => i.BulkIntakeId == intakeId && i.Bucket == BulkBucket.Doubt
            && i.Reason == "employee_owners_unknown").ToListAsync(ct))
        {
            // A statement gets an owner only when its employee hash matches one of the owners'
            // name variants; every other statement becomes not needed.
            var determined = item.EmployeeKey != null && hashes.Contains(item.EmployeeKey);
            item.Bucket = determined ? BulkBucket.Important : BulkBucket.NotNeeded;
            item.Reason = determined ? "type" : "employee_annual_statement";
            if (determined) item.PersonId = owners.First(o => o.Hashes.Contains(item.EmployeeKey!)).PersonId;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Gives each important file whose owner is certain to that owner, then sorts the statements
    /// that waited for the owners to be known.
    /// </summary>
    private async Task AutoAssignAsync(CustomerPortal.Data.BulkIntake intake, List<Owner> owners, CancellationToken ct)
    {
        var keyed = owners.Select(o => (o.PersonId, o.Key ?? "", o.Hashes)).ToList();
        foreach (var item in await db.BulkIntakeItems.Where(i => i.BulkIntakeId == intake.Id && i.Bucket == BulkBucket.Important
            && !i.BucketByStaff && i.PersonId == null && i.CustomerId == null).ToListAsync(ct))
            if (OwnerOf(item, keyed, out _) is { } person)
                item.PersonId = person;
        await db.SaveChangesAsync(ct);
        if (owners.Count > 0)
            await SortStatementsAsync(intake.Id, owners, ct);
    }

    /// <summary>A file still to decide: in doubt, or important with more than one possible owner.</summary>
    private static bool IsUnassigned(BulkIntakeItem item, IReadOnlyList<(Guid PersonId, string? Key, IReadOnlySet<string> Hashes)> owners)
    {
        if (item.Bucket == BulkBucket.Doubt) return true;
        if (item.Bucket != BulkBucket.Important || item.BucketByStaff || item.PersonId is not null || item.CustomerId is not null) return false;
        OwnerOf(item, owners.Select(o => (o.PersonId, o.Key ?? "", o.Hashes)).ToList(), out var sure);
        return !sure;
    }

    /// <summary>An important file whose owner (a person, or the company) is settled.</summary>
    private static bool IsAssigned(BulkIntakeItem item, IReadOnlyList<(Guid PersonId, string? Key, IReadOnlySet<string> Hashes)> owners) =>
        item.Bucket == BulkBucket.Important && !IsUnassigned(item, owners);

    /// <summary>The person an important file goes to; null for the company's own papers.</summary>
    private static Guid? OwnerOf(BulkIntakeItem item, IReadOnlyList<(Guid PersonId, string? Key, IReadOnlySet<string> Hashes)> owners) =>
        item.PersonId ?? OwnerOf(item, owners.Select(o => (o.PersonId, o.Key ?? "", o.Hashes)).ToList(), out _);

    /// <summary>One owner's files: counts per kind, and whether staff approved them all.</summary>
    private BulkOwnerGroup ToOwnerGroup(IGrouping<Guid?, BulkIntakeItem> files, IReadOnlyDictionary<Guid, string> names) =>
        new(files.Key, files.Key is { } id && names.TryGetValue(id, out var name) ? name : L["The company"].Value,
            files.GroupBy(f => f.DocumentType ?? "other").Select(k => new BulkKindCount(k.Key, k.Count()))
                .OrderByDescending(k => k.Count).ToList(),
            files.Count(), files.All(f => f.BucketByStaff));

    private async Task<List<Owner>> OwnersAsync(Guid intakeId, CancellationToken ct)
    {
        var rows = await db.BulkIntakePersons.AsNoTracking()
            .Where(p => p.BulkIntakeId == intakeId && p.PersonId != null
                && (p.Decision == BulkPersonDecision.Existing || p.Decision == BulkPersonDecision.New))
            .ToListAsync(ct);
        var ids = rows.Select(r => r.PersonId!.Value).ToList();
        var people = await db.Persons.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        // People that could not be loaded are skipped, and each person is kept once even when
        // several rows link to them.
        return rows.Where(r => people.ContainsKey(r.PersonId!.Value)).DistinctBy(r => r.PersonId)
            .Select(r => new Owner(r.PersonId!.Value, people[r.PersonId!.Value].DisplayName, r.Key,
                NameVariants(people[r.PersonId!.Value]).Select(BulkClassifier.NameHash).ToHashSet())).ToList();
    }
}
