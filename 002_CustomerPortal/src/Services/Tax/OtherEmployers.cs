using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Recognition;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Tax;

// Proposes which person of a customer's circle an annual statement of another employer belongs to, links it
// automatically where the reading is certain, and lets the filer confirm, replace or remove that link.
// Statements of the customer's own company are left out, and copies of the same document are handled as one.
public partial class OtherEmployers(AppDbContext db, TimeProvider clock, AuditLog audit)
{
    // The actor the portal signs off with.
    public const string PortalActor = "system";

    // Whether a statement was issued by the customer's own company: by the RSIN at the start of the wage-tax
    // number, or by the issuer's name against the company's names.
    public static bool IsOwnIssuer(string issuer, string? wageTaxNumber, IEnumerable<string> companyNames,
        string? rsin)
    {
        // The RSIN counts only when it is exactly nine characters, and the wage-tax number must be
        // at least that long and begin with it. A match here settles the question before any name
        // is compared.
        if (rsin is [_, _, _, _, _, _, _, _, _] && wageTaxNumber is not null && wageTaxNumber.Length >= 9 &&
            wageTaxNumber.StartsWith(rsin, StringComparison.Ordinal))
            return true;
        // Issuer and company names are compared in their plain form. For example, "Acme Holding
        // B.V." and "ACME" both become "acme" and count as the same company.
        var own = Plain(issuer);
        // Plain names shorter than three characters are never compared, because a short name would
        // be contained in too many others. This also drops the empty names that ContextAsync may
        // pass in.
        if (own.Length < 3)
            return false;
        // Containment is checked both ways, so a trade name inside a longer issuer name matches,
        // and so does the reverse.
        return companyNames.Select(Plain).Where(n => n.Length >= 3).Any(n =>
            own == n || own.Contains(n, StringComparison.Ordinal) || n.Contains(own, StringComparison.Ordinal));
    }

    // The persons a text names.
    public static List<Guid> Match(string text,
        IEnumerable<(Guid Id, Person Person)> persons) =>
        StatementNames.Find(text, persons).Select(m => m.PersonId).ToList();

    // The keys an employer is recognised by: the wage-tax number without its marks, and the plain issuer name.
    public static HashSet<string> EmployerKeys(IReadOnlyDictionary<string, string> facts)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        // The prefixes "lh:" and "name:" keep a wage-tax number from ever equalling a plain name
        // in Overlaps. Numbers shorter than nine characters after stripping give no key.
        if (facts.GetValueOrDefault("wage-tax-number") is { } wage &&
            NonWord().Replace(wage.ToUpperInvariant(), "") is { Length: >= 9 } withoutMarks)
            keys.Add($"lh:{withoutMarks}");
        if (Plain(facts.GetValueOrDefault("issuer")) is { Length: >= 3 } plain)
            keys.Add($"name:{plain}");
        return keys;
    }

    // The date of birth the statement gives, either as a recognised fact or read from its text.
    public static DateOnly? BornOn(IReadOnlyDictionary<string, string> facts, string text, DateOnly today) =>
        BirthDates.Parse(facts.GetValueOrDefault("birth-date"), today) ??
        BirthDates.MainPerson(text, "annual-statement", today)?.Date;

    // A name in lower case without its legal form and without anything but letters and digits.
    internal static string Plain(string? name) => string.IsNullOrWhiteSpace(name)
        ? ""
        : NonWord().Replace(LegalForm().Replace(name.ToLowerInvariant(), " "), "");

    // The persons a statement can be assigned to, ranked by how closely they are tied to the customer.
    public async Task<List<StatementPerson>> PersonsAsync(Guid customerId, CancellationToken ct = default)
    {
        // A lower rank means a closer tie. The value 9 is only a starting point for Math.Min, so
        // each person keeps the best rank any of their roles gives.
        var rank = new Dictionary<Guid, int>();
        foreach (var r in await db.PersonCompanyRoles.AsNoTracking()
                     .Where(r => r.CustomerId == customerId)
                     .Select(r => new { r.PersonId, r.Role })
                     .ToListAsync(ct))
            rank[r.PersonId] = Math.Min(rank.GetValueOrDefault(r.PersonId, 9),
                r.Role is >= CompanyRole.Shareholder and <= CompanyRole.Director
                    ? 0
                    : r.Role == CompanyRole.Self
                        ? 1
                        : 2);
        // Persons whose ClientCustomerId is this customer rank at least 1, even without a company
        // role.
        foreach (var e in await db.Persons.AsNoTracking()
                     .Where(p => p.ClientCustomerId == customerId).Select(p => p.Id).ToListAsync(ct))
            rank[e] = Math.Min(rank.GetValueOrDefault(e, 9), 1);
        // The fiscal partners of these persons, last year and this year.
        if (rank.Count > 0)
        {
            // Partners are looked up only when there is at least one person to start from.
            var (relations, people) = await FiscalPartnership.LoadAsync(db, rank.Keys.ToList(), false, ct);
            var now = clock.GetUtcNow().Year;
            foreach (var year in new[] { now - 1, now })
            {
                var inYear = FiscalPartnership.ForYear(relations, people, year);
                foreach (var it in relations.Where(it => inYear.ContainsKey(it.Id)))
                {
                    // Whichever side of the relation is not yet ranked is the partner. Partners
                    // are added with rank 1, and TryAdd keeps any rank the person already has.
                    var mate = rank.ContainsKey(it.PersonId) ? it.RelatedPersonId : it.PersonId;
                    rank.TryAdd(mate, 1);
                }
            }
        }

        var ids = rank.Keys.ToList();
        // A deceased person is offered only with rank 0 or 1. Deceased persons with rank 2 are
        // dropped.
        return (await db.Persons.AsNoTracking().Where(p => ids.Contains(p.Id)).ToListAsync(ct))
            .Where(p => p.DateOfDeath is null || rank[p.Id] < 2)
            .Select(p => new StatementPerson(p.Id, NameOf(p), rank[p.Id]))
            .OrderBy(p => p.Rank).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // The customer's statements of other employers with their link or their suggested person. Copies are
    // shown once, and statements without a link for which no suggestion can be made are left out.
    public async Task<List<OtherEmployerStatement>> ForCustomerAsync(Guid customerId,
        CancellationToken ct = default)
    {
        var statements = await StatementsAsync(customerId, ct);
        if (statements.Count == 0)
            return [];
        var context = await ContextAsync(customerId, ct);
        // All of the customer's links are loaded once. Each statement then looks up its own link
        // in memory.
        var links = await db.DocumentPersonLinks.AsNoTracking().Where(l => l.CustomerId == customerId)
            .ToListAsync(ct);
        var linkedIds = links.Select(l => l.PersonId).Distinct().ToList();
        var persons = await db.Persons.AsNoTracking().Where(p => linkedIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, NameOf, ct);
        // Copies are left out of the list, so only the kept statement of each group is shown.
        var copies = await CopiesAsync(statements, ct);
        var result = new List<OtherEmployerStatement>();
        foreach (var r in statements.Where(r => !copies.ContainsKey(r.Id)))
        {
            var facts = TaxOverviewService.ReadFacts(r.FactsJson);
            var issuer = facts.GetValueOrDefault("issuer") ?? r.FileName;
            var link = links.FirstOrDefault(l => l.RecognitionId == r.Id);
            StatementDecision? decision = null;
            // A suggestion is computed only when a statement has no link. An unlinked statement
            // with no decision is skipped.
            if (link is null && (decision = Evaluate(context, r)) is null)
                continue;
            result.Add(new OtherEmployerStatement(r.Id, r.UploadId, r.CustomerId, r.FileName, issuer,
                r.DetectedYear, link?.PersonId,
                link is null
                    ? null
                    : persons.GetValueOrDefault(link.PersonId),
                link?.ConfirmedAt, link?.ConfirmedByName, decision?.Suggested)
            {
                LinkedByPortal = link is not null && (link.Automatic || link.ConfirmedByName == PortalActor)
            });
        }

        return result;
    }

    // Links the customer's statements that have no link yet, and whose link was never removed, to the person
    // they are certainly meant for, and gives back how many were linked.
    public async Task<int> AutoLinkAsync(Guid customerId, CancellationToken ct = default)
    {
        var statements = await StatementsAsync(customerId, ct);
        var linked = await db.DocumentPersonLinks.AsNoTracking().Where(l => l.CustomerId == customerId)
            .Select(l => l.RecognitionId).ToListAsync(ct);
        // Statements whose link the filer removed are never linked again automatically.
        var open = statements.Where(r => r.PersonLinkRemovedAt is null && !linked.Contains(r.Id)).ToList();
        if (open.Count == 0)
            return 0;
        var copies = await CopiesAsync(statements, ct);
        var context = await ContextAsync(customerId, ct);
        var changed = 0;
        foreach (var r in open.Where(r => !copies.ContainsKey(r.Id)))
        {
            // A copy that has been linked or unlinked already settles the whole group.
            var twins = statements
                .Where(x => copies.TryGetValue(x.Id, out var dup) && dup.KeptRecognitionId == r.Id).ToList();
            // If any copy in the group already has a link or a removal, the kept statement is left
            // alone. Linking it would overwrite the filer's choice for the whole group.
            if (twins.Any(x => x.PersonLinkRemovedAt is not null || linked.Contains(x.Id)))
                continue;
            var decision = Evaluate(context, r);
            if (decision?.Auto is not { } who)
                continue;
            // SetAsync only stages the changes. Nothing is written until the single save below, so
            // all the links found in one run succeed or fail together.
            if (!await SetAsync(customerId, r.Id, who, PortalActor, ct, true))
                continue;
            audit.Add("tax_overview.statement_person_linked", customerId, "DocumentRecognition", r.Id.ToString(),
                new { PersonId = who, Year = r.DetectedYear, Automatic = true, decision.Reason }, actor: PortalActor);
            changed++;
        }

        if (changed == 0)
            return 0;
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // After a failed save, the staged links and audit events are detached. Otherwise they
            // would stay in the context and be written again by the next SaveChanges.
            foreach (var entry in db.ChangeTracker.Entries()
                         .Where(e => e.State == EntityState.Added && e.Entity is DocumentPersonLink or AuditEvent)
                         .ToList())
                entry.State = EntityState.Detached;
            return 0;
        }

        return changed;
    }

    // Links a freshly read statement to the person it is certainly meant for, unless it has a link already or
    // its link was removed. The caller saves the changes.
    public async Task<bool> AutoLinkReadAsync(DocumentRecognition job, CancellationToken ct = default)
    {
        // The tracker's Local set is checked as well as the database. A link added earlier in the
        // same unit of work is not saved yet, and without this check the same job would get a
        // second link.
        if (job.DocumentType != "annual-statement" || job.PersonLinkRemovedAt is not null ||
            db.DocumentPersonLinks.Local.Any(l => l.RecognitionId == job.Id) ||
            await db.DocumentPersonLinks.AnyAsync(l => l.RecognitionId == job.Id, ct))
            return false;
        var decision = Evaluate(await ContextAsync(job.CustomerId, ct), job);
        if (decision?.Auto is not { } who)
            return false;
        db.DocumentPersonLinks.Add(new DocumentPersonLink
        {
            Id = Guid.NewGuid(),
            RecognitionId = job.Id,
            UploadId = job.UploadId,
            CustomerId = job.CustomerId,
            PersonId = who,
            ConfirmedAt = clock.GetUtcNow(),
            ConfirmedByName = PortalActor,
            Automatic = true
        });
        audit.Add("tax_overview.statement_person_linked", job.CustomerId, "DocumentRecognition",
            job.Id.ToString(), new { PersonId = who, Year = job.DetectedYear, Automatic = true, decision.Reason },
            actor: PortalActor);
        return true;
    }

    // What the portal knows of the customer: the company's names and RSIN, whether it is a private client, the
    // persons a statement can belong to, and the employer keys of the statements the filer linked to them.
    private async Task<Judging> ContextAsync(Guid customerId, CancellationToken ct)
    {
        var company = await db.CompanyProfiles.AsNoTracking().Where(p => p.CustomerId == customerId)
            .Select(p => new { p.LegalForm, p.LegalName, p.TradeNames, p.Rsin }).SingleOrDefaultAsync(ct);
        var customer = await db.Customers.AsNoTracking().Where(c => c.Id == customerId).Select(c => c.DisplayName)
            .SingleOrDefaultAsync(ct);
        var ids = await db.Persons.AsNoTracking().Where(p => p.ClientCustomerId == customerId).Select(p => p.Id)
            .ToListAsync(ct);
        // A customer counts as a private client when its legal form says so, or when any person
        // has it as ClientCustomerId.
        var privateClient = company?.LegalForm == CustomerPortal.Data.LegalForm.PrivateIndividual || ids.Count > 0;
        var names = new List<string> { customer ?? "", company?.LegalName ?? "" };
        // Trade names are stored one per line.
        names.AddRange((company?.TradeNames ?? "").Split('\n'));
        var persons = (await PersonsAsync(customerId, ct)).Select(c => c.PersonId).ToList();
        var people = await db.Persons.AsNoTracking().Where(p => persons.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        // Only links the filer made or confirmed teach which employer belongs to whom. Automatic
        // links are left out, so an automatic guess never backs up later guesses.
        var employers = (await db.DocumentPersonLinks.AsNoTracking()
                .Join(db.DocumentRecognitions.AsNoTracking(), l => l.RecognitionId, r => r.Id,
                    (l, r) => new { l, r })
                .Where(x => persons.Contains(x.l.PersonId) && !x.l.Automatic)
                .Select(x => new { x.l.PersonId, x.r.FactsJson })
                .ToListAsync(ct))
            .Select(x => (x.PersonId, Keys: EmployerKeys(TaxOverviewService.ReadFacts(x.FactsJson))))
            .Where(x => x.Keys.Count > 0).ToList();
        return new Judging(privateClient, names, company?.Rsin, people, [.. ids], employers,
            DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime));
    }

    // The decision on whom a statement names. Statements of the customer's own company get none, and for a
    // private client only a suggestion of somebody other than the client's own persons counts.
    private static StatementDecision? Evaluate(Judging c, DocumentRecognition r)
    {
        var facts = TaxOverviewService.ReadFacts(r.FactsJson);
        // For private clients the check against the customer's own company is skipped.
        if (!c.PrivateClient && IsOwnIssuer(facts.GetValueOrDefault("issuer"),
                facts.GetValueOrDefault("wage-tax-number"), c.Names, c.Rsin))
            return null;
        var keys = EmployerKeys(facts);
        // These are the persons already linked by hand to a statement with the same wage-tax
        // number or plain issuer name.
        var same = c.Employers.Where(e => e.Keys.Overlaps(keys)).Select(e => e.PersonId).ToHashSet();
        var decision = StatementNames.Decide(StatementNames.Find(r.Text, c.Persons.Select(p => (p.Key, p.Value))),
            c.Persons, BornOn(facts, r.Text, c.Today), same);
        // For a private client, a decision counts only when it suggests someone who is not one of
        // the client's own persons.
        if (c.PrivateClient && (decision.Suggested is not { } suggested || c.ClientIds.Contains(suggested)))
            return null;
        return decision;
    }

    /// <summary>
    /// Results are ordered newest year first, then by latest finish within a year.
    /// </summary>
    private Task<List<DocumentRecognition>> StatementsAsync(Guid customerId, CancellationToken ct) => db
        .DocumentRecognitions.AsNoTracking().Where(r =>
            r.CustomerId == customerId && r.Status == RecognitionStatus.Done &&
            r.DocumentType == "annual-statement")
        .OrderByDescending(r => r.DetectedYear).ThenByDescending(r => r.FinishedAt).ToListAsync(ct);

    // The statements linked to a person, with the customer they were uploaded by; copies are shown once.
    public async Task<List<PersonStatement>> ForPersonAsync(Guid personId, CancellationToken ct = default)
    {
        var statements = await db.DocumentPersonLinks.AsNoTracking().Where(l => l.PersonId == personId)
            .Join(db.DocumentRecognitions.AsNoTracking(), l => l.RecognitionId, r => r.Id, (l, r) => r)
            .Where(r => r.Status == RecognitionStatus.Done &&
                        r.DocumentType == "annual-statement" && r.DetectedYear != null)
            .Join(db.Customers.AsNoTracking(), r => r.CustomerId, c => c.Id, (r, c) => new { r, c.DisplayName })
            .Join(db.Uploads.AsNoTracking(),
                x => x.r.UploadId, u => u.Id, (x, u) => new
                {
                    x.r.Id, x.r.UploadId, x.r.CustomerId, x.DisplayName, x.r.FileName, x.r.FactsJson,
                    x.r.DetectedYear, x.r.ContentSha256, x.r.DocumentType, x.r.DetectedPeriod, u.CompletedAt
                }).ToListAsync(ct);
        // The 0 passed to each candidate is the same value CopiesAsync passes.
        var copies = DocumentDuplicates.Find(statements.Select(r => new DuplicateCandidate(r.Id, r.UploadId,
            r.FileName, r.CompletedAt, r.ContentSha256, r.DocumentType, r.DetectedYear, r.DetectedPeriod,
            TaxOverviewService.ReadFacts(r.FactsJson), 0)));
        return statements
            .Where(r => !copies.ContainsKey(r.Id))
            .Select(r => new PersonStatement(r.Id, r.UploadId, r.CustomerId, r.DisplayName, r.FileName,
                TaxOverviewService.ReadFacts(r.FactsJson).GetValueOrDefault("issuer") ?? r.FileName, r.DetectedYear))
            .OrderByDescending(r => r.Year).ThenBy(r => r.Issuer, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // Confirms, replaces or removes which of the customer's persons a statement is meant for; null removes
    // it. The statement's copies get the same link. An unknown person counts as a failure.
    public async Task<bool> SetAsync(Guid customerId, Guid recognitionId, Guid? personId, string? actor,
        CancellationToken ct = default, bool automatic = false)
    {
        // The lookup is limited to this customer, so a statement of another customer cannot be
        // changed through this call.
        var r = await db.DocumentRecognitions.AsNoTracking().SingleOrDefaultAsync(x => x.Id == recognitionId && x.CustomerId == customerId && x.DocumentType == "annual-statement", ct);
        if (r is null)
            return false;
        // Only persons offered by PersonsAsync can be chosen. Any other id makes the call fail
        // without changes.
        if (personId is not null && (await PersonsAsync(customerId, ct)).All(p => p.PersonId != personId.Value))
            return false;
        var statements = await db.DocumentRecognitions.AsNoTracking().Where(x =>
                x.CustomerId == customerId && x.Status == RecognitionStatus.Done &&
                x.DocumentType == "annual-statement")
            .ToListAsync(ct);
        var copies = await CopiesAsync(statements, ct);
        // Whichever member of a copy group is given, the work is done on the kept statement and
        // every copy that points to it.
        var kept = copies.TryGetValue(r.Id, out var dup) ? dup.KeptRecognitionId : r.Id;
        var all = statements.Where(x => x.Id == kept || copies.TryGetValue(x.Id, out var d) && d.KeptRecognitionId == kept).ToList();
        // The statement itself is added if it is not in the group, for example when its status is
        // not Done.
        if (all.All(x => x.Id != recognitionId))
            all.Add(r);
        var ids = all.Select(x => x.Id).ToList();
        // Every existing link in the group is removed first, so each statement ends up with at
        // most the one new link.
        db.DocumentPersonLinks.RemoveRange(await db.DocumentPersonLinks.Where(l => ids.Contains(l.RecognitionId)).ToListAsync(ct));
        // A link the filer removes stays removed for the automatic linking.
        if (personId is null && !automatic)
            foreach (var x in await db.DocumentRecognitions.Where(u => ids.Contains(u.Id) && u.PersonLinkRemovedAt == null).ToListAsync(ct))
                x.PersonLinkRemovedAt = clock.GetUtcNow();
        // The same person, actor and time are written to every member of the group.
        if (personId is { } p)
            foreach (var x in all)
                db.DocumentPersonLinks.Add(new DocumentPersonLink
                {
                    Id = Guid.NewGuid(), RecognitionId = x.Id, UploadId = x.UploadId,
                    CustomerId = customerId, PersonId = p, ConfirmedAt = clock.GetUtcNow(),
                    ConfirmedByName = actor, Automatic = automatic
                });
        return true;
    }

    // Which statements are copies of which, dated by the completion of their upload.
    private async Task<Dictionary<Guid, DuplicateOf>> CopiesAsync(List<DocumentRecognition> statements,
        CancellationToken ct)
    {
        var uploadIds = statements.Select(s => s.UploadId).ToList();
        var submitted = await db.Uploads.AsNoTracking().Where(u => uploadIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.CompletedAt, ct);
        return DocumentDuplicates.Find(statements.Select(r => new DuplicateCandidate(r.Id, r.UploadId,
            r.FileName, submitted.TryGetValue(r.UploadId, out var s) ? s : r.FinishedAt ?? r.QueuedAt,
            r.ContentSha256, r.DocumentType, r.DetectedYear, r.DetectedPeriod,
            TaxOverviewService.ReadFacts(r.FactsJson), 0)));
    }

    /// <summary>
    /// When a person has no display name, the first and last name are used instead. A missing part
    /// leaves no stray space.
    /// </summary>
    private static string NameOf(Person p) => string.IsNullOrWhiteSpace(p.DisplayName)
        ? $"{p.FirstName} {p.LastName}".Trim()
        : p.DisplayName;

    // Anything that is not a letter or a digit.
    [GeneratedRegex("[^\\p{L}\\p{N}]+")]
    private static partial Regex NonWord();

    // The legal forms and the words 'holding' and 'beheer' in a lower-cased company name.
    [GeneratedRegex("(?<![\\p{L}])(b\\.?\\s?v\\.?|n\\.?\\s?v\\.?|v\\.?\\s?o\\.?\\s?f\\.?|c\\.?\\s?v\\.?|holding|beheer)(?![\\p{L}])",
        RegexOptions.CultureInvariant)]
    private static partial Regex LegalForm();

    // What a statement is judged against.
    private sealed record Judging(bool PrivateClient, List<string> Names, string? Rsin,
        Dictionary<Guid, Person> Persons, HashSet<Guid> ClientIds, List<(Guid PersonId, HashSet<string> Keys)> Employers,
        DateOnly Today);
}
