namespace CustomerPortal.Services.Companies;

using System.Globalization;
using CustomerPortal.Data;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Wwft;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

/// <summary>Corporate documents as things the agent can read: the shareholder register, the UBO register extract and the articles of association. <see cref="CorporateDocuments"/> works out what is on the page; this turns that into rows to judge, and what judging a row does to the file. Nothing here writes anything on its own: every row waits for a click.</summary>
public class CorporateDocumentProposals
{
    /// <summary>The document types that belong in the company's files.</summary>
    public static readonly string[] Types = ["shareholder-register", "ubo-extract", "articles"];

    private readonly AppDbContext   db;
    private readonly StructureEditor structure;
    private readonly PersonService  persons;
    private readonly WwftService    wwft;
    private readonly CompanyProfiles profiles;
    private readonly BulkIntakeService       bulk;
    private readonly TextExtractor  extractor;
    private readonly TimeProvider clock;
    private readonly IStringLocalizer<SharedResource> L;

    public CorporateDocumentProposals(AppDbContext db, StructureEditor structure, PersonService persons, WwftService wwft, CompanyProfiles profiles, BulkIntakeService bulk, TextExtractor extractor, TimeProvider clock, IStringLocalizer<SharedResource> L)
    {
        this.db = db;
        this.structure = structure;
        this.persons = persons;
        this.wwft = wwft;
        this.profiles = profiles;
        this.bulk = bulk;
        this.extractor = extractor;
        this.clock = clock;
        this.L = L;
    }

    /// <summary>Whether this is a corporate document rather than a person's.</summary>
    public static bool IsCorporate(string type) { return type is not null && Types.Contains(type); }

    /// <summary>What one of the client's bulk uploads gets judged against: the original file, read again. None if the item is not the viewer's, not on this company's page, or not a corporate document.</summary>
    public async Task<CorporateDocumentSource?> FromBulkItemAsync(DocumentRequestViewer viewer, Guid userId, Guid customerId, Guid itemId, CancellationToken ct = default)
    {
        (BulkIntakeItem Item, byte[] File)? file = await bulk.ReadItemAsync(viewer, userId, itemId, ct);
        if (file is null || !IsCorporate(file.Value.Item1.DocumentType) || await db.BulkIntakes.AsNoTracking().Where(b => b.Id == file.Value.Item1.BulkIntakeId).Select(b => b.CustomerId).SingleOrDefaultAsync(ct) != customerId) return null;
        ExtractedText extracted = await extractor.ExtractAsync(file.Value.Item1.FileName, file.Value.Item2, ct);
        return new(file.Value.Item1.DocumentType, file.Value.Item1.FileName, extracted.Text);
    }

    /// <summary>What one of the company's uploads gets judged against: its recognised text. None if the upload is not this company's, has no finished reading, or is not a corporate document.</summary>
    public async Task<CorporateDocumentSource?> FromUploadAsync(Guid customerId, Guid uploadId, CancellationToken ct = default)
    {
        var upload = await db.Uploads.AsNoTracking().Where(u => u.Id == uploadId && u.CustomerId == customerId)
            .Select(u => new { u.FileName }).SingleOrDefaultAsync(ct);
        var read = upload is null ? null : await db.DocumentRecognitions.AsNoTracking()
            .Where(r => r.UploadId == uploadId && r.CustomerId == customerId && r.Text != null)
            .OrderByDescending(r => r.FinishedAt).Select(r => new { r.DocumentType, r.Text }).FirstOrDefaultAsync(ct);
        return read is null || !IsCorporate(read.DocumentType) ? null : new(read.DocumentType, upload!.FileName, read.Text!);
    }

    /// <summary>What a document says, as rows to judge against the company's file.</summary>
    public async Task<CorporateDocumentReview> ReviewAsync(Guid customerId, CorporateDocumentSource source, CancellationToken ct = default)
    {
        Customer company = await db.Customers.AsNoTracking().Include(c => c.Profile).SingleAsync(c => c.Id == customerId, ct);
        return source.Type switch
        {
            "shareholder-register" => await RegisterAsync(company, source, ct),
            "ubo-extract" => await UboAsync(company, source, ct),
            _ => Articles(company, source),
        };
    }

    /// <summary>Whether the document is about another company than this one, going by the KvK number: the message to show if so.</summary>
    private string? Other(Customer company, string? kvk, string? name)
    {
        if (kvk is not null && company.Profile?.KvkNumber is { } k && k != kvk) return L["This document is about {0} (KvK {1}), not about {2}: nothing is taken over here.", name ?? "-", kvk, company.DisplayName].Value;
        return null;
    }

    private async Task<CorporateDocumentReview> RegisterAsync(Customer company, CorporateDocumentSource source, CancellationToken ct)
    {
        ShareRegisterRead read = CorporateDocuments.ReadShareRegister(source.Text);
        string? other = Other(company, read.KvkNumber, read.CompanyName);
        List<CorporateProposal> rows = [];
        List<Candidate> people = await PeopleAsync(company.Id, read.Shareholders.Where(h => !h.IsOrganisation).Select(h => h.Name), ct);
        for (int i = 0; i < read.Shareholders.Count; i++)
        {
            ShareholderLine h = read.Shareholders[i];
            string key = "share:" + i;
            string what = h.Percent is { } p ? L["Shareholder, {0}", CompanyGroups.FormatShare(p)].Value : L["Shareholder"].Value;
            string? note = this.Notes(h);
            CorporateProposal row = h.IsOrganisation ? await this.HoldingRowAsync(company, h, key, what, note, ct) : this.PersonRow(company.Id, h, people, key, what, note);
            // The rules check is skipped for rows that are already Done and for documents about
            // another company. A refusal turns the row into information only and appends the
            // reason to its note.
            string? refused = other is null && row.State != CorporateProposalState.Done ? await this.RefusedAsync(company, h, row.Choice, ct) : null;
            if (refused is not null)
            {
                row = row with { State = CorporateProposalState.Info, Choices = [], AskClient = false, Note = Join(note, refused) };
            }
            // For a document about another company, every row becomes Info with no choices, except
            // rows that already agree with the portal.
            rows.Add(other is null
                ? row
                : row with
                {
                    State = row.State == CorporateProposalState.Done ? row.State : CorporateProposalState.Info,
                    Choices = [],
                    AskClient = false,
                });
        }
        List<(string, string)> counts = [];
        decimal sum = read.Shareholders.Sum(h => h.Percent ?? 0);
        // The total is checked only when every holder has a percentage. A tolerance of half a
        // point allows for rounding in the register, so 33.33 × 3 = 99.99 passes while 98 is
        // flagged.
        if (read.Shareholders.Count > 0 && read.Shareholders.All(h => h.Percent is not null) && Math.Abs(sum - 100) > .5m) counts.Add((L["Check"], L["The shares add up to {0}: check the register.", CompanyGroups.FormatShare(sum)]));
        if (read.IssuedShares is { } issued) counts.Add((L["Issued shares"], issued.ToString("N0", CultureInfo.CurrentCulture)));
        return new(source.Type, source.FileName, read.CompanyName, read.KvkNumber, other, rows, counts);
    }

    /// <summary>Why this holder cannot be taken over as who they are named, or null if it is allowed. The taking over uses the same check, whatever the page's row said.</summary>
    private async Task<string?> RefusedAsync(Customer company, ShareholderLine h, string? choice, CancellationToken ct)
    {
        CustomerPortal.Data.LegalForm form = company.Profile?.LegalForm ?? CustomerPortal.Data.LegalForm.Unknown;
        RuleTarget target = new(form, company.DisplayName, company.StructureKind);
        RuleHolder holder;
        if (!h.IsOrganisation) holder = RuleHolder.Person(CorporateDocuments.GivenNamesFirst(h.Name));
        else
        {
            // A "c:" choice is a company already in the portal; its recorded legal form is
            // preferred over the form guessed from the register's name.
            CustomerPortal.Data.LegalForm? held = StructureKeys.Parse(choice) is ('c', var id, _) ? await db.CompanyProfiles.AsNoTracking().Where(p => p.CustomerId == id).Select(p => (CustomerPortal.Data.LegalForm?)p.LegalForm).SingleOrDefaultAsync(ct) : null;
            holder = new(false, held ?? KvkExtractImport.FormOfName(h.Name), h.Name);
        }
        RuleVerdict v = LegalStructureRules.Check(holder, target, CompanyRole.Shareholder);
        return v.Allowed ? null : LegalStructureRules.Say(L, v);
    }

    /// <summary>The row's side text: what the register wrote beyond the name and the percentage.</summary>
    private string? Notes(ShareholderLine h)
    {
        List<string> n = [];
        if (h.ShareClass is not null) n.Add(h.ShareClass);
        if (h.Since is { } since) n.Add(L["since {0}", since.ToString("d", CultureInfo.CurrentCulture)]);
        if (h.Pledge) n.Add(L["pledge (pandrecht) on these shares"]);
        if (h.Usufruct) n.Add(L["usufruct (vruchtgebruik) on these shares"]);
        return n.Count == 0 ? null : string.Join(" · ", n);
    }

    /// <summary>An organisation shareholder: already in the portal (by KvK number first, then by name), so linking it to this company is the choice; otherwise a new company, added as a client too or not, which the agent decides.</summary>
    private async Task<CorporateProposal> HoldingRowAsync(Customer company, ShareholderLine h, string key, string what, string? note, CancellationToken ct)
    {
        string nameKey = KvkExtractImport.NameKey(h.Name);
        var kvkMatch = h.KvkNumber is null ? null : await db.Customers.AsNoTracking().Where(c => c.Profile != null && c.Profile.KvkNumber == h.KvkNumber).Select(c => new { c.Id, c.DisplayName }).FirstOrDefaultAsync(ct);
        (Guid Id, string DisplayName)? entry = kvkMatch is null ? null : (kvkMatch.Id, kvkMatch.DisplayName);
        // A name lookup runs only when the KvK number found nothing. Every other customer is
        // loaded and compared by name key in memory, on display name or legal name.
        List<(Guid Id, string DisplayName)> byName = entry is not null ? [] : [.. (await db.Customers.AsNoTracking().Where(c => c.Id != company.Id && c.DisplayName.Length > 0).Select(c => new { c.Id, c.DisplayName, LegalName = c.Profile == null ? null : c.Profile.LegalName }).ToListAsync(ct)).Where(c => KvkExtractImport.NameKey(c.DisplayName) == nameKey || KvkExtractImport.NameKey(c.LegalName) == nameKey).Select(c => (c.Id, c.DisplayName))];

        (Guid Id, string DisplayName)? found = entry ?? (byName.Count == 1 ? byName[0] : default((Guid Id, string DisplayName)?));
        // A register listing the company as its own shareholder gives information only, never a
        // link.
        if (found?.Id == company.Id) return new(key, h.Name, what, null, CorporateProposalState.Info, [], null, Note: L["This is the company itself."]);
        if (found is not { } holder)
        {
            List<CorporateChoice> choices = [.. byName.Select(c => new CorporateChoice("c:" + c.Id, c.DisplayName)), new("new", L["New company"])];
            return byName.Count > 1
                ? new CorporateProposal(key, h.Name, what, null, CorporateProposalState.Check, choices, null, AskClient: true, Note: Join(note, L["Several companies with this name are in the portal."]))
                : new CorporateProposal(key, h.Name, what, L["new company"], CorporateProposalState.Open, [], "new", AskClient: true, note);
        }

        (decimal?, bool)? now = await this.HolderShareAsync(company.Id, holder.Id, ct);
        // A register without a percentage matches any existing holding; with one, it must equal
        // the stored share exactly.
        bool same = now is { } held && (h.Percent is null || held.Item1 == h.Percent);
        // A KvK match of a holder not yet linked is Open; a match by name only needs a Check.
        CorporateProposalState state = same ? CorporateProposalState.Done : entry is not null ? CorporateProposalState.Open : CorporateProposalState.Check;
        string doing = now is { } share ? L["now: shareholder, {0}", share.Item1 is { } p ? CompanyGroups.FormatShare(p) : "-"].Value : L["already in the portal as {0}", holder.DisplayName].Value;
        return new(key, h.Name, what, doing, state, [], "c:" + holder.Id, AskClient: false, Note: entry is null && !same ? Join(note, L["Found by name only: check that it is the same company."]) : note);
    }

    /// <summary>The share the holder has in this company: from the company's own parent link first (true), otherwise from the shareholder relation (false); null if neither.</summary>
    private async Task<(decimal?, bool)?> HolderShareAsync(Guid companyId, Guid holderId, CancellationToken ct)
    {
        // The company's own parent link takes precedence over a shareholder relation for the same
        // holder.
        var parent = await db.Customers.AsNoTracking().Where(x => x.Id == companyId).Select(x => new { x.ParentCustomerId, x.ParentSharePercent }).SingleAsync(ct);
        if (parent.ParentCustomerId == holderId) return (parent.ParentSharePercent, true);
        var last = await db.CompanyRelations.AsNoTracking().Where(r => r.CustomerId == companyId && r.HolderCustomerId == holderId && r.Role == CompanyRole.Shareholder).Select(r => new { r.SharePercent })
            .FirstOrDefaultAsync(ct);
        return last is null ? null : (last.SharePercent, false);
    }

    /// <summary>The company's current people (shareholders first) and the people whose surname matches one of the names, up to 50 per surname, each person once.</summary>
    private async Task<List<Candidate>> PeopleAsync(Guid companyId, IEnumerable<string?> names, CancellationToken ct)
    {
        DateOnly today = DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
        List<PersonCompanyRole> roles = await db.PersonCompanyRoles.AsNoTracking().Include(r => r.Person).Where(r => r.CustomerId == companyId && (r.EndDate == null || r.EndDate >= today)).ToListAsync(ct);
        // Surnames of one character or none are dropped, so an empty or initial-only name doesn't
        // match every person. The comparison is a lower-case substring match.
        List<string>            surnames = names.Select(n => KvkExtractParser.SplitName(n).Item4.ToLower(CultureInfo.InvariantCulture)).Where(s => s.Length > 1).Distinct().ToList();
        List<Person>            extraPeople = [];
        foreach (string surname in surnames) extraPeople.AddRange(await db.Persons.AsNoTracking().Where(p => p.LastName.ToLower().Contains(surname)).Take(50).ToListAsync(ct));
        // Each person appears once. A UBO entry is kept first, then one linked to this company.
        // Shareholder roles come before other roles, so the shareholder share survives when the
        // flags are equal.
        return [.. roles.OrderBy(r => r.Role != CompanyRole.Shareholder ? 1 : 0).Select(r => new Candidate(r.PersonId, r.Person.DisplayName, r.Person.DateOfBirth, r.Role == CompanyRole.Shareholder ? r.Id : null, r.Role == CompanyRole.Shareholder ? r.SharePercent : null, r.IsUbo, true)).Concat(extraPeople.Select(p => new Candidate(p.Id, p.DisplayName, p.DateOfBirth, null, null, false, false))).ToList().GroupBy(c => c.Id).Select(g => g.OrderByDescending(c => c.IsUbo).ThenByDescending(c => c.LinkedHere).First())];
    }

    /// <summary>Who the register's name is among the candidates: the same name key and, where both are known, the same date of birth. One person with the exact date is the match; without such a date, only a single person of the name who is already linked to the company.</summary>
    private static(List<Candidate>, bool) Match(string name, DateOnly? born, List<Candidate> people)
    {
        string key = BulkIntakeRules.NameKey(name);
        // A date of birth excludes a candidate only when both dates are known and differ.
        List<Candidate> named = people.Where(c => BulkIntakeRules.NameKey(c.Name) == key && (born is not { } d || c.DateOfBirth is not { } cd || cd == d)).ToList();
        List<Candidate> dated = born is null ? [] : named.Where(c => c.DateOfBirth == born).ToList();
        // One with this born date is the match; several, or none, needs someone who decides. Without a dated match, only one person of that name among the company's own people is the match.
        if (dated.Count == 1) return (dated, true);
        // A candidate without a known date, or several with the same date, is an exact match only
        // if they are the single person of that name and already linked here.
        return (named, named.Count == 1 && named[0].LinkedHere && dated.Count == 0);
    }

    private CorporateProposal PersonRow(Guid companyId, ShareholderLine h, List<Candidate> people, string key, string what, string? note)
    {
        string name = CorporateDocuments.GivenNamesFirst(h.Name);
        (List<Candidate> matching, bool exact) = Match(h.Name, h.DateOfBirth, people);
        if (matching.Count == 0) return new(key, name, what, L["new person"], CorporateProposalState.Open, [], "new", Note: note);
        if (!exact)
        {
            List<CorporateChoice> choices = [.. matching.Select(m => new CorporateChoice("p:" + m.Id, m.DateOfBirth is { } dob ? m.Name + " (" + dob.ToString("d", CultureInfo.CurrentCulture) + ")" : m.Name)), new("new", L["New person"])];
            return new(key, name, what, null, CorporateProposalState.Check, choices, null, AskClient: false, Note: Join(note, L["Not certain who this is: choose the person."]));
        }

        Candidate p = matching[0];

        // The holding in their row: where it differs, taking them over sets it; where it agrees, the row is done (taking over again changes nothing).
        bool same = p.RoleId is not null && (h.Percent is null || p.Share == h.Percent);
        string doing = p.RoleId is null ? L["already in the portal as {0}", p.Name].Value : L["now: shareholder, {0}", p.Share is { } share ? CompanyGroups.FormatShare(share) : "-"].Value;
        return new(key, name, what, doing, same ? CorporateProposalState.Done : CorporateProposalState.Open, [], "p:" + p.Id, AskClient: false, Note: note);
    }

    /// <summary>A person in the portal who may be a named holder: their role row and share here where they are a shareholder, whether they are the UBO, and whether they are linked to this company.</summary>
    private sealed record Candidate(Guid Id, string Name, DateOnly? DateOfBirth, Guid? RoleId, decimal? Share, bool IsUbo, bool LinkedHere);

    private async Task<CorporateDocumentReview> UboAsync(Customer company, CorporateDocumentSource source, CancellationToken ct)
    {
        UboExtractRead read = CorporateDocuments.ReadUboExtract(source.Text);
        string? other = Other(company, read.KvkNumber, read.CompanyName);
        List<UboCandidate> portal = await wwft.UbosAsync(company.Id, ct);
        List<Candidate> people = await PeopleAsync(company.Id, read.Ubos.Select(u => u.Name), ct);
        List<CorporateProposal> rows = [];
        List<string> discrepancies = [];
        HashSet<Guid> seen = [];
        for (int i = 0; i < read.Ubos.Count; i++)
        {
            UboLine u = read.Ubos[i];
            string name = CorporateDocuments.GivenNamesFirst(u.Name);
            string nature = string.Join(", ", new[] { NatureText(u.Nature), u.Extent }.Where(s => !string.IsNullOrEmpty(s)));
            (List<Candidate> matching, bool exact) = Match(u.Name, u.DateOfBirth, people);
            Candidate? person = exact ? matching[0] : null;
            UboCandidate? same = person is null ? null : portal.FirstOrDefault(p => p.PersonId == person.Id);
            if (person is not null) seen.Add(person.Id);
            if (same is not null)
            {
                // A portal UBO with an unknown or missing share is never reported as differing
                // from the register's extent.
                bool consistent = same.ShareUnknown || same.Percent is null || u.Fits(same.Percent);
                string now = L["UBO in the portal: {0}", same.Percent is { } p ? CompanyGroups.FormatShare(p) : L["share unknown"].Value].Value;
                if (!consistent) discrepancies.Add(L["{0}: the UBO register says {1}, the portal works out {2}.", name, u.Extent ?? "-", CompanyGroups.FormatShare(same.Percent!.Value)]);
                rows.Add(new($"ubo:{i}", name, nature, now, consistent ? CorporateProposalState.Done : CorporateProposalState.Info, [], null, Note: consistent ? null : L["Differs: recorded with the UBO register check below."]));
                continue;
            }

            discrepancies.Add(L["{0} is in the UBO register, but not a UBO in the portal.", name]);
            PersonCompanyRole? log = person is null ? null : await db.PersonCompanyRoles.AsNoTracking().Where(r => r.PersonId == person.Id && r.CustomerId == company.Id && (r.EndDate == null || r.EndDate >= DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime))).OrderBy(r => r.Role).FirstOrDefaultAsync(ct);
            // A UBO can be marked from here only for a current role without the flag, on ownership
            // or voting grounds, and for this company. Control or pseudo-UBO entries remain
            // information only.
            if (log is { IsUbo: false } && u.Nature.Any(n => n is UboInterest.Ownership or UboInterest.Voting) && other is null) rows.Add(new($"ubo:{i}", name, nature, L["not a UBO in the portal"], CorporateProposalState.Open, [], "p:" + person!.Id, false, L["Marks {0} as UBO on their role in the company.", person.Name]));
            else rows.Add(new($"ubo:{i}", name, nature, L["not a UBO in the portal"], CorporateProposalState.Info, [], null, Note: person is null ? L["Not found among the company's people: add them on the People tab if they belong there."] : L["Check the shares in the structure."]));
        }

        // Portal UBOs with an unknown share are not reported as missing from the register.
        foreach (UboCandidate p in portal.Where(p => !p.ShareUnknown && !seen.Contains(p.PersonId))) discrepancies.Add(L["{0} is a UBO in the portal, but not in the UBO register.", p.Name]);
        // An extract that lists no UBOs records no differences and adds no check row.
        if (read.Ubos.Count == 0) discrepancies.Clear();

        // The check is dated by the extract date when one is known, otherwise by today in UTC.
        DateOnly today = read.ExtractDate ?? DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
        WwftFile? dbfile = await db.WwftFiles.AsNoTracking().SingleOrDefaultAsync(f => f.CustomerId == company.Id, ct);
        // The check row is Done only when the recorded check is at least as recent and carries the
        // same discrepancy outcome. A newer extract, or a change in outcome, reopens it.
        bool wasDone = dbfile?.UboRegisterCheckedOn is { } checkedOn && checkedOn >= today && dbfile.UboRegisterDiscrepancy == discrepancies.Count > 0;
        string when = discrepancies.Count == 0 ? L["Checked on {0}: the same as in the portal.", today.ToString("d", CultureInfo.CurrentCulture)] : L["Checked on {0}: differs from the portal.", today.ToString("d", CultureInfo.CurrentCulture)];
        if (read.Ubos.Count > 0) rows.Add(new("uboregister", L["UBO register check (Wwft file)"], when, dbfile?.UboRegisterCheckedOn is { } at ? L["now: checked on {0}", at.ToString("d", CultureInfo.CurrentCulture)].Value : null, other is not null ? CorporateProposalState.Info : wasDone ? CorporateProposalState.Done : discrepancies.Count > 0 ? CorporateProposalState.Check : CorporateProposalState.Open, [], null, Note: discrepancies.Count == 0 ? null : string.Join(" ", discrepancies)));

        List<(string, string)> counts = [];
        if (read.ExtractDate is { } date) counts.Add((L["Extract date"], date.ToString("d", CultureInfo.CurrentCulture)));
        return new(source.Type, source.FileName, read.CompanyName, read.KvkNumber, other, rows, counts);
    }

    private string NatureText(IReadOnlyList<UboInterest> nature) => string.Join(", ", nature.Select(n => n switch
    {
        UboInterest.Ownership => L["ownership"].Value,
        UboInterest.Voting => L["voting rights"].Value,
        UboInterest.Control => L["actual control"].Value,
        _ => L["senior managing official (pseudo-UBO)"].Value,
    }));

    private CorporateDocumentReview Articles(Customer company, CorporateDocumentSource source)
    {
        ArticlesRead read = CorporateDocuments.ReadArticles(source.Text);
        CompanyProfile current = company.Profile ?? new CompanyProfile();
        string about = current.LegalName ?? company.DisplayName;
        // A name mismatch in the articles is reported only when a legal name is on file. It is
        // compared against both the legal name and the display name by name key.
        string? other = read.CompanyName is not null && KvkExtractImport.NameKey(read.CompanyName) != KvkExtractImport.NameKey(about) && KvkExtractImport.NameKey(read.CompanyName) != KvkExtractImport.NameKey(company.DisplayName) && current.LegalName is not null ? L["These articles name {0}, the company is {1}: check that they belong to it.", read.CompanyName, about].Value : null;
        List<CorporateProposal> rows = [];
        if (read.LegalForm is { } form)
            Set("company:legal-form", L["Legal form"], L[LegalForms.Name(form)], current.LegalForm == default ? (string?)null : L[LegalForms.Name(current.LegalForm)], current.LegalForm == form);
        Set("company:legal-name", L["Statutory name"], read.CompanyName, current.LegalName, read.CompanyName == current.LegalName);
        Set("company:seat", L["Statutory seat"], read.Seat, current.StatutorySeat, string.Equals(read.Seat, current.StatutorySeat, StringComparison.OrdinalIgnoreCase));
        // An amendment's deed date is not the founding date, so only a deed of incorporation
        // proposes one.
        if (read.DeedDate is { } date && !read.Amendment) Set("company:founded", L["Founding date"], date.ToString("d", CultureInfo.CurrentCulture), current.FoundedOn?.ToString("d", CultureInfo.CurrentCulture), current.FoundedOn == date, L["The date of the deed of incorporation."]);
        List<(string, string)> counts = [];
        if (read.DeedDate is { } deed) counts.Add((read.Amendment ? L["Date of the amendment"] : L["Date of the deed"], deed.ToString("d", CultureInfo.CurrentCulture)));
        foreach ((string label, string? value) in new (string, string?)[] { (L["Notary"], read.Notary), (L["Authorised capital"], read.AuthorisedCapital), (L["Issued capital"], read.IssuedCapital), (L["Classes of shares"], read.ShareClasses.Count == 0 ? null : string.Join(", ", read.ShareClasses)), (L["Board"], read.Board is null ? null : L[read.Board]) })
            if (value is not null) counts.Add((label, value));
        return new(source.Type, source.FileName, read.CompanyName, null, other, rows, counts);

        void Set(string key, string label, string? value, string? now, bool same, string? note = null)
        {
            if (value is null) return;
            // A value that differs from a known value, or any difference in articles that may
            // belong to another company, needs a Check. A field that is still empty is Open.
            CorporateProposalState state = same ? CorporateProposalState.Done : other is null && now is null ? CorporateProposalState.Open : CorporateProposalState.Check;
            rows.Add(new(key, label, value, now is null ? null : L["now: {0}", now], state, [], null, Note: note));
        }
    }

    /// <summary>
    /// Joins two notes with " · ", dropping a missing one; with both null the result is null.
    /// </summary>
    private static string? Join(string? a, string? b) => (a, b) switch { (null, var s) => s, (var s, null) => s, (var x, var y) => $"{x} · {y}" };

    /// <summary>Takes one row of a reading over: a shareholder into the structure, a UBO onto the person's role, the UBO register check into the Wwft file, and the articles into the company's details. The reading is judged again first, so a row that is done or only informative changes nothing. <paramref name="choice"/> brings the page's choice along where the row offered one. Returns whether it worked and what it did.</summary>
    public async Task<(bool Ok, string Note)> ApplyAsync(Guid customerId, CorporateDocumentSource source, string key, string? choice, bool? asClient, ProfileActor actor, CancellationToken ct = default)
    {
        CorporateDocumentReview review = await this.ReviewAsync(customerId, source, ct);
        CorporateProposal? row = review.Rows.FirstOrDefault(r => r.Key == key);
        // Apply re-runs ReviewAsync instead of trusting the page, so a row's state, choices and
        // note always reflect the current file. Rows of a document about another company are
        // refused, except for articles, whose name mismatch only turns rows to Check.
        if (row is null || row.State == CorporateProposalState.Info || (review.OtherCompany is not null && source.Type != "articles")) return (false, L["This suggestion can't be taken over here."]);
        if (row.State == CorporateProposalState.Done) return (true, L["Already taken over."]);
        // Where the row offered choices, only a value that is among them is accepted; any other
        // posted choice becomes null and is refused further down. Without choices, the row's own
        // suggested choice is used and the posted one is ignored.
        string? pick = row.Choices.Count > 0 ? row.Choices.FirstOrDefault(c => c.Value == choice)?.Value : row.Choice;

        // Only the UBO register check and the company detail rows need no holder. Share and UBO
        // rows must carry a pick by this point.
        if (pick is null && key != "uboregister" && !key.StartsWith("company:", StringComparison.Ordinal)) return (false, L["Choose who this is."]);
        if (key.StartsWith("share:", StringComparison.Ordinal))
        {
            // The row key carries the shareholder's index in the register, so the text is parsed
            // again here. The same text has to yield the same order as in ReviewAsync, or
            // "share:2" would point at another holder.
            ShareholderLine h = CorporateDocuments.ReadShareRegister(source.Text).Shareholders[int.Parse(key["share:".Length..], CultureInfo.InvariantCulture)];
            return await this.ApplyShareholderAsync(customerId, h, pick!, asClient, ct);
        }
        if (key.StartsWith("ubo:", StringComparison.Ordinal)) return await this.ApplyUboAsync(customerId, pick, ct);
        if (key == "uboregister")
        {
            UboExtractRead read = CorporateDocuments.ReadUboExtract(source.Text);
            WwftFile file = await wwft.FileAsync(customerId, actor.Name, ct);
            file.UboRegisterCheckedOn = read.ExtractDate ?? DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
            // The discrepancy flag follows from the review's note: the note is set exactly when
            // the register and the portal differ.
            file.UboRegisterDiscrepancy = row.Note is not null;
            // The stored note is cut to 2000 characters. When there is no discrepancy, an older
            // note is left in place.
            if (row.Note is not null) file.UboRegisterDiscrepancyNote = row.Note.Length > 2000 ? row.Note[..2000] : row.Note;
            wwft.Touch(file, actor.Name, new { file.UboRegisterCheckedOn, file.UboRegisterDiscrepancy, Source = "UBO register extract", source.FileName });
            await db.SaveChangesAsync(ct);
            return (true, row.Note is null ? L["UBO register check recorded in the Wwft file."] : L["UBO register check recorded in the Wwft file, with the differences."]);
        }
        return await this.ApplyCompanyAsync(customerId, key, CorporateDocuments.ReadArticles(source.Text), actor, ct);
    }

    /// <summary>Takes a shareholder over into the structure: the chosen holder, or a new company (asking whether it is a client too) or a new person, linked as shareholder with the register's percentage. The legal structure rules are checked first.</summary>
    private async Task<(bool, string)> ApplyShareholderAsync(Guid customerId, ShareholderLine h, string pick, bool? asClient, CancellationToken ct)
    {
        Customer company = await db.Customers.AsNoTracking().Include(c => c.Profile).SingleAsync(c => c.Id == customerId, ct);
        // The legal structure check runs again on the actual pick, so a choice made on the page
        // can't get round a refusal. For an organisation picked as an existing company, that
        // company's recorded legal form is checked in place of the form guessed from its name.
        if (await this.RefusedAsync(company, h, pick, ct) is { } refused) return (false, refused);
        string holderKey;
        if (h.IsOrganisation)
        {
            if (pick == "new")
            {
                // A new organisation holder needs an explicit yes or no about becoming a client.
                // Null means the page has not asked yet, so nothing is created.
                if (asClient is null) return (false, L["Add this company as a client too? Choose Yes or No."]);
                StructureEditor.Outcome made = await structure.NewCompanyAsync(customerId, h.Name, h.KvkNumber, KvkExtractImport.FormOfName(h.Name), null, asClient, ct);
                if (!made.Ok || made.Key is null) return (false, made.Message);
                holderKey = made.Key!;
            }
            else holderKey = pick;
        }
        else if (pick == "new")
        {
            (string initials, string firstNames, string prefix, string surname) = KvkExtractParser.SplitName(h.Name);
            // A name without a readable surname isn't turned into a person record.
            if (surname.Length == 0) return (false, L["The name could not be read: add the person on the People tab."]);
            holderKey = StructureKeys.Person((await persons.CreateAsync(new PersonInput(firstNames, initials, prefix, surname, h.DateOfBirth, null, null, null, null, null, null, null, null, null, null, null, null, null, Gender.Unknown), ct)).Id);
        }
        else holderKey = pick;
        StructureEditor.Outcome link = await structure.LinkAsync(customerId, holderKey, StructureKeys.Company(customerId), CompanyRole.Shareholder, h.Percent, ct);
        return (link.Ok, link.Ok ? L["{0} recorded as shareholder.", CorporateDocuments.GivenNamesFirst(h.Name)].Value : link.Message);
    }

    /// <summary>Marks the chosen person as the UBO on their current role in this company.</summary>
    private async Task<(bool, string)> ApplyUboAsync(Guid customerId, string? pick, CancellationToken ct)
    {
        if (StructureKeys.Parse(pick) is not ('p', var personId, _)) return (false, L["Choose who this is."]);
        DateOnly today = DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
        // When the person holds several current roles here, the lowest Role value is the one
        // marked as UBO. The same ordering is used in UboAsync, so the row shown and the role
        // changed are the same.
        PersonCompanyRole? log = await db.PersonCompanyRoles.AsNoTracking().Where(r => r.PersonId == personId && r.CustomerId == customerId && (r.EndDate == null || r.EndDate >= today)).OrderBy(r => r.Role).FirstOrDefaultAsync(ct);
        if (log is null) return (false, L["This person has no role in the company."]);
        // Share, title and dates are passed through unchanged; only the UBO flag is set to true.
        string? err = await persons.UpdateRoleAsync(log.Id, log.SharePercent, true, log.Title, log.StartDate, log.EndDate, ct);
        return err is null ? (true, L["Marked as UBO."]) : (false, err);
    }

    /// <summary>Takes one of the articles' suggestions over into the company's details: the legal form, the statutory name, the seat, or the founding date from a deed of incorporation. Validated as the details form is.</summary>
    private async Task<(bool, string)> ApplyCompanyAsync(Guid customerId, string key, ArticlesRead read, ProfileActor actor, CancellationToken ct)
    {
        CompanyProfileInput input = CompanyProfileInput.From(await profiles.GetAsync(customerId, ct));
        string? field = null;
        switch (key)
        {
            case "company:legal-form" when read.LegalForm is { } f:
                input.LegalForm = f;
                field = "LegalForm";
                break;
            case "company:legal-name" when read.CompanyName is not null:
                input.LegalName = read.CompanyName;
                field = "LegalName";
                break;
            case "company:seat" when read.Seat is not null:
                input.StatutorySeat = read.Seat;
                field = "StatutorySeat";
                break;
            case "company:founded" when read.DeedDate is { } d && !read.Amendment:
                input.FoundedOn = d;
                field = "FoundedOn";
                break;
        }
        if (field is null) return (false, L["This suggestion can't be taken over here."]);
        // Only the error for the field being changed blocks the save. Errors on other fields of
        // the stored profile are left to the details form.
        if (profiles.Validate(input).TryGetValue(field, out string? bad)) return (false, bad);
        await profiles.SaveAsync(customerId, input, actor, ct);
        return (true, L["Saved in the company details."]);
    }
}
