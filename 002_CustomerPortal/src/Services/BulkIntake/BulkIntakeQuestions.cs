using System.Globalization;
using Microsoft.EntityFrameworkCore;
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Wwft;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// The follow-up questions of a bulk intake review: the shareholders' percentages,
/// the contact person, the fiscal partners and the client-since date. Each answer
/// is written straight to the register and recorded on the intake.
/// </summary>
public partial class BulkIntakeQuestions(
    AppDbContext db,
    BulkIntakeService bulk,
    PersonService persons,
    FamilyService families,
    WwftService wwft,
    AuditLog audit,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L)
{
    /// <summary>Codes of the questions in <see cref="Data.BulkIntake.QuestionsDone"/>.</summary>
    public const string Shares = "ubo", Contact = "contact", Partner = "partner", Since = "since";

    /// <summary>Limit on the number of partner questions for one intake.</summary>
    public const int MaxPartnerQuestions = 4;

    /// <summary>Roles that hold a share in the company.</summary>
    static readonly CompanyRole[] ShareRoles =
        [CompanyRole.Partner, CompanyRole.Shareholder, CompanyRole.Owner, CompanyRole.LimitedPartner];

    /// <summary>Relation kinds a fiscal partner answer may have.</summary>
    static readonly RelationKind[] PartnerKinds =
        [RelationKind.Spouse, RelationKind.RegisteredPartner, RelationKind.Partner];

    /// <summary>Codes that are done with (or skipped) for this record.</summary>
    public static HashSet<string> DoneCodes(string? stored) =>
        (stored ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet();

    /// <summary>
    /// Answer "who holds which share?": an equal split, or the typed percentages,
    /// saved on the roles. The reply names the resulting UBOs.
    /// </summary>
    public async Task<string> AnswerSharesAsync(DocumentRequestViewer viewer, Guid userId, Guid intakeId,
        bool equal, IReadOnlyDictionary<Guid, decimal?> typed, CancellationToken ct = default)
    {
        var intake = await ReviewableAsync(viewer, userId, intakeId, ct);
        var owners = (await LoadAsync(intake, ct)).ShareOwners;
        if (owners.Count == 0)
        {
            // No shareholders to ask about: the question counts as answered.
            await MarkAsync(intakeId, Shares, ct);
            return L["Saved."];
        }

        var shares = new Dictionary<Guid, decimal>();
        if (equal)
        {
            // With three owners each gets 33.33, so the roles add up to 99.99 rather than 100;
            // with six, 16.67 each gives 100.02.
            var each = EqualShare(owners.Count);
            foreach (var o in owners) shares[o.RoleId] = each;
        }
        else
        {
            // Owners whose percentage is left blank are not in the dictionary and keep their
            // current share.
            foreach (var o in owners)
                if (typed.TryGetValue(o.RoleId, out var v) && v is not null)
                {
                    // A negative or over-100 value stops the whole answer before any role is
                    // written.
                    if (v < 0 || v > 100) throw new BulkIntakeException(L["A share is between 0 and 100 %."]);
                    shares[o.RoleId] = v.Value;
                }
            if (shares.Count == 0) throw new BulkIntakeException(L["Fill in the percentages, or skip this question."]);
            // The 0.01 margin lets typed splits like 33.34 + 33.33 + 33.33 pass, but the 100.02 of
            // an equal six-way split would be refused if it were typed.
            if (shares.Values.Sum() > 100.01m) throw new BulkIntakeException(L["The shares add up to more than 100 %."]);
        }

        // Smallest change first: lowered shares are saved before raised ones.
        var rows = await db.PersonCompanyRoles.AsNoTracking().Where(r => shares.Keys.Contains(r.Id))
            .ToListAsync(ct);
        // Rows are saved in order of the change in share, the largest cut first and the largest
        // raise last, so each update sees other roles already lowered; a per-role check on the
        // total would otherwise reject a swap such as 60/40 to 40/60 midway.
        foreach (var role in rows.OrderBy(r => shares[r.Id] - (r.SharePercent ?? 0)))
        {
            // The role's UBO flag, title and dates are passed back unchanged, so only the share is
            // altered.
            var error = await persons.UpdateRoleAsync(role.Id, shares[role.Id], role.IsUbo,
                role.Title, role.StartDate, role.EndDate, ct);
            if (error is not null) throw new BulkIntakeException(error);
            // Only a real change is recorded on the intake; retyping the current percentage
            // updates the role but leaves no change entry.
            if (role.SharePercent != shares[role.Id])
            {
                // Tag the change to this intake.
                var name = await db.Persons.AsNoTracking().Where(p => p.Id == role.PersonId)
                    .Select(p => p.DisplayName).SingleAsync(ct);
                await BulkIntakeChanges.RecordAsync(db, intakeId, "role_share", role.Id, name,
                    clock, role.Role.ToString(), role.SharePercent?.ToString(CultureInfo.InvariantCulture),
                    shares[role.Id].ToString(CultureInfo.InvariantCulture), ct);
            }
        }
        await db.SaveChangesAsync(ct);
        await MarkAsync(intakeId, Shares, ct);

        // The UBO list is read after the save, so it reflects the new shares; pseudo-UBOs and
        // owners with an unknown share are left out of the reply.
        var topped = (await wwft.UbosAsync(intake.CustomerId!.Value, ct))
            .Where(u => !u.IsPseudo && !u.ShareUnknown).ToList();
        // With nobody over the threshold the reply depends on the compliance regime: AMLR names
        // the senior managing officials, otherwise the directors are pseudo-UBO.
        if (topped.Count == 0)
            return await wwft.RegimeAsync(ct) == ComplianceRegime.Amlr
                ? L["Saved. Nobody has 25 % or more: the senior managing officials are recorded (see the client due diligence file)."]
                : L["Saved. Nobody has more than 25 %: the directors are pseudo-UBO (see the WWFT file)."];
        var list = string.Join(", ", topped.Select(u => u.Percent is { } p
            ? $"{u.Name} ({p:0.##} %)"
            : u.Name));
        // Several UBOs on the same ground give that ground once.
        var grounds = string.Join(", ", topped.Select(u => L[u.Basis.Name()].Value).Distinct());
        return L["Saved. UBO: {0}. Ground: {1}.", list, grounds];
    }

    /// <summary>The questions of an intake: the current owners of its company with their shares, and its people.</summary>
    public async Task<BulkQuestions> LoadAsync(Data.BulkIntake intake, CancellationToken ct = default)
    {
        if (intake.CustomerId is not { } cid) return BulkQuestions.None;
        var owners = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.CustomerId == cid && ShareRoles.Contains(r.Role) && r.EndDate == null)
            .Join(db.Persons, r => r.PersonId, p => p.Id, (r, p) => new { r.Id, r.PersonId, p.DisplayName, r.SharePercent })
            .OrderBy(o => o.DisplayName).ToListAsync(ct);
        return new BulkQuestions(owners.Select(o => (o.Id, o.PersonId, o.DisplayName, o.SharePercent)).ToList(),
            await PeopleAsync(intake.Id, ct), DoneCodes(intake.QuestionsDone));
    }

    /// <summary>A typed share as a decimal: a comma counts as the decimal point and
    /// a % sign is ignored ("33.33").</summary>
    public static decimal? ParsePercent(string? text)
    {
        // Only a decimal point is allowed, no sign or thousands separator, so "1,000" becomes
        // "1.000" and parses as 1, and "-5" gives null.
        var t = (text ?? "").Replace("%", "").Trim().Replace(',', '.');
        return t.Length > 0 && decimal.TryParse(t, NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>The equal split for <paramref name="owners"/> shareholders (100 / n
    /// on cents, <see cref="MidpointRounding.AwayFromZero"/>).</summary>
    public static decimal EqualShare(int owners) =>
        owners <= 0 ? 0m : decimal.Round(100m / owners, 2, MidpointRounding.AwayFromZero);

    /// <summary>Answer "who is the contact person?" - a contact role on the
    /// company, plus an authorised-signatory role when <paramref name="signs"/>.</summary>
    public async Task<string> AnswerContactAsync(DocumentRequestViewer viewer, Guid userId, Guid intakeId,
        Guid personId, bool signs, CancellationToken ct = default)
    {
        var intake = await ReviewableAsync(viewer, userId, intakeId, ct);
        var people = await PeopleAsync(intakeId, ct);
        var person = people.FirstOrDefault(p => p.Id == personId);
        // The person must be on this intake; FirstOrDefault on a tuple list yields an empty Guid
        // when no match is found.
        if (person.Id == Guid.Empty) throw new BulkIntakeException(L["Person not found."]);

        var wanted = signs
            ? new[] { CompanyRole.Contact, CompanyRole.AuthorisedSignatory }
            : new[] { CompanyRole.Contact };
        // Role ids taken before adding, so that only roles created here are tagged to the intake.
        var rolesBefore = await BulkIntakeChanges.RoleIdsAsync(db, [personId], ct);
        foreach (var r in wanted)
        {
            // Adding a role the person already has is left to AddRoleAsync; the snapshot keeps it
            // from being tagged twice.
            await persons.AddRoleAsync(new RoleInput(personId, intake.CustomerId!.Value, r,
                null, false, null, null, null), ct);
        }
        // Tag the new roles to this intake.
        await BulkIntakeChanges.RecordNewLinksAsync(db, intakeId, [personId], rolesBefore, null, clock, ct);
        await MarkAsync(intakeId, Contact, ct);
        return signs
            ? L["{0} is the contact person and signs for the company.", person.DisplayName]
            : L["{0} is the contact person.", person.DisplayName];
    }

    /// <summary>Answer "who are the fiscal partners?" - per person on the intake either
    /// someone already on the intake or at the company, or a new person by name, and
    /// what they are to each other. A relation that already exists is left alone.</summary>
    public async Task<string> AnswerPartnersAsync(
        DocumentRequestViewer viewer, Guid userId, Guid intakeId,
        IReadOnlyList<PartnerAnswer> answers, CancellationToken ct = default)
    {
        var intake = await ReviewableAsync(viewer, userId, intakeId, ct);
        // These are the people accepted or rejected on the intake; answers about anyone else are
        // dropped.
        var ids = (await PeopleAsync(intakeId, ct)).Select(p => p.Id).ToHashSet();
        var customerId = intake.CustomerId!.Value;

        // A partner may be anyone on this intake or anyone with a role at the company.
        var customerRoles = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.CustomerId == customerId).Select(r => r.PersonId).Distinct().ToListAsync(ct);

        // A new partner gets the company's account manager.
        var accountManagerId = await db.Customers.AsNoTracking().Where(c => c.Id == customerId)
            .Select(c => c.AccountManagerId).SingleAsync(ct);

        var linked = 0;
        var warnings = new List<string>();
        // Only answers about people on this intake count; their relations before this
        // answer are kept so that only the new links are tagged to the intake.
        var askedFor = answers.Where(a => ids.Contains(a.PersonId)).Select(a => a.PersonId).Distinct().ToList();
        var relationsBefore = await BulkIntakeChanges.RelationIdsAsync(db, askedFor, ct);

        foreach (var answer in answers.Where(a => ids.Contains(a.PersonId)))
        {
            Guid? partner = null;
            // The id after "person:" must belong to someone on this intake or with a role at the
            // company; any other id is ignored.
            if (answer.Choice?.StartsWith("person:", StringComparison.Ordinal) == true &&
                Guid.TryParse(answer.Choice[7..], out var pid) && (ids.Contains(pid) || customerRoles.Contains(pid)))
                partner = pid;
            else if (answer.Choice == "new" && !string.IsNullOrWhiteSpace(answer.NewName))
            {
                var name = answer.NewName.Trim();
                // The name key must have at least three characters, so a bare first name or
                // initial is refused.
                if (BulkIntakeRules.NameKey(name).Length < 3)
                    throw new BulkIntakeException(L["Fill in a first name (or initial) and a surname."]);
                // The name is cut to 200 characters before splitting.
                var split = KvkExtractParser.SplitName(name.Length <= 200 ? name : name[..200]);
                var created = await persons.CreateAsync(new PersonInput(split.Item2, split.Item1, split.Item3, split.Item4,
                    null, null, null, null, null, null, null, null, null, null, accountManagerId, null, null, null,
                    Gender.Unknown), ct);
                partner = created.Id;
                // The new person is tagged at once; the relation is tagged later by
                // RecordNewLinksAsync.
                await BulkIntakeChanges.RecordAsync(db, intakeId, "person", created.Id, created.DisplayName, clock,
                    null, null, null, ct);
            }
            // No partner found, or a person named as their own partner, skips the answer without
            // an error.
            if (partner is not { } partnerId || partnerId == answer.PersonId) continue;

            // Any other relation kind falls back to Partner.
            var kind = PartnerKinds.Contains(answer.Kind) ? answer.Kind : RelationKind.Partner;
            // The check goes both ways, so an existing link from either side is left as it is.
            if (await db.PersonRelations.AnyAsync(r =>
                (r.PersonId == answer.PersonId && r.RelatedPersonId == partnerId) ||
                (r.PersonId == partnerId && r.RelatedPersonId == answer.PersonId), ct)) continue;
            var warning = await families.AddRelationAsync(new RelationInput(
                answer.PersonId, kind, partnerId, null, null, null, CohabitationConditions.None), ct);
            // An answer with a warning does not count toward the linked total; the warnings are
            // added to the reply.
            if (warning is not null) warnings.Add(warning);
            else linked++;
        }
        // Relation ids before the loop are compared to those after, so only links made here are
        // tagged.
        await BulkIntakeChanges.RecordNewLinksAsync(db, intakeId, askedFor, null, relationsBefore, clock, ct);
        await MarkAsync(intakeId, Partner, ct);

        var note = L["{0} fiscal partner(s) linked.", linked].Value;
        return warnings.Count == 0 ? note : note + " " + string.Join(" ", warnings);
    }

    /// <summary>Answer "since when are they a client?" - writes the customer's
    /// client-since date and records the change on the intake.</summary>
    public async Task<string> AnswerSinceAsync(DocumentRequestViewer viewer, Guid userId, Guid intakeId,
        DateOnly? date, CancellationToken ct = default)
    {
        var intake = await ReviewableAsync(viewer, userId, intakeId, ct);
        var today = DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
        if (date is not { } since) throw new BulkIntakeException(L["Fill in a date, or skip this question."]);
        // A date in the future or before 1900 is refused; today is taken in UTC.
        if (since > today || since.Year < 1900) throw new BulkIntakeException(L["That date can't be right."]);

        var customer = await db.Customers.SingleAsync(c => c.Id == intake.CustomerId, ct);
        var old = customer.ClientSince;
        customer.ClientSince = since;
        customer.UpdatedAt = clock.GetUtcNow();
        // The audit entry holds both the old and the new date.
        audit.Add("customer.updated", customer.Id, "Customer", customer.Id.ToString(),
            new { change = new { old, new_ = since }, source = "ZIP intake wizard" }, null, null);
        await BulkIntakeChanges.RecordAsync(db, intakeId, "client_since", customer.Id,
            customer.DisplayName, clock, "ClientSince", old?.ToString("yyyy-MM-dd"), since.ToString("yyyy-MM-dd"), ct);
        await db.SaveChangesAsync(ct);
        await MarkAsync(intakeId, Since, ct);
        return L["Saved."];
    }

    /// <summary>Skip one (or, with <c>"all"</c>, all) of the questions without
    /// changing anything.</summary>
    public async Task<string> SkipAsync(DocumentRequestViewer viewer, Guid userId, Guid intakeId,
        string code, CancellationToken ct = default)
    {
        await ReviewableAsync(viewer, userId, intakeId, ct);
        // An unknown code is silently ignored and still replies "Skipped.".
        foreach (var c in code == "all" ? new[] { Shares, Contact, Partner, Since } : new[] { code })
            if (c is Shares or Contact or Partner or Since) await MarkAsync(intakeId, c, ct);
        return L["Skipped."];
    }

    async Task<List<(Guid Id, string DisplayName)>> PeopleAsync(Guid intakeId, CancellationToken ct)
    {
        var ids = await db.BulkIntakePersons.AsNoTracking()
            .Where(p => p.BulkIntakeId == intakeId && p.PersonId != null &&
                (p.Decision == BulkPersonDecision.Existing || p.Decision == BulkPersonDecision.New))
            .Select(p => p.PersonId!.Value).Distinct().ToListAsync(ct);
        var rows = await db.Persons.AsNoTracking().Where(p => ids.Contains(p.Id))
            .OrderBy(p => p.DisplayName).Select(p => new { p.Id, p.DisplayName })
            .ToListAsync(ct);
        return rows.Select(r => (r.Id, r.DisplayName)).ToList();
    }

    /// <summary>Record a question as done (answered or skipped), so the review
    /// does not ask it again.</summary>
    async Task MarkAsync(Guid intakeId, string code, CancellationToken ct)
    {
        var x = await db.BulkIntakes.SingleAsync(b => b.Id == intakeId, ct);
        var done = DoneCodes(x.QuestionsDone);
        done.Add(code);
        // The codes are sorted ordinally and deduplicated, so the stored string is stable however
        // often a question is marked.
        x.QuestionsDone = string.Join(',', done.Order(StringComparer.Ordinal));
        x.UpdatedAt = clock.GetUtcNow();
        await db.SaveChangesAsync(ct);
    }

    /// <summary>The questions can only be answered on an intake that is ready for
    /// review and has its company chosen.</summary>
    async Task<Data.BulkIntake> ReviewableAsync(DocumentRequestViewer viewer, Guid userId, Guid id, CancellationToken ct)
    {
        var x = await bulk.FindAsync(viewer, userId, id, ct)
            ?? throw new BulkIntakeException(L["This intake was not found."]);
        // Answers are only taken while the intake is ready for review; every answer method checks
        // this first.
        if (x.Status != BulkIntakeStatus.ReadyForReview)
            throw new BulkIntakeException(L["This intake can't be changed now."]);
        if (x.CustomerId is null) throw new BulkIntakeException(L["Choose the company first (step 1)."]);
        return x;
    }

    /// <summary>One fiscal partner answer.</summary>
    /// <param name="Choice"><c>"person:"</c> followed by a person id, or <c>"new"</c>
    /// when <paramref name="NewName"/> is set.</param>
    public sealed record PartnerAnswer(Guid PersonId, string? Choice, RelationKind Kind, string? NewName);
}
