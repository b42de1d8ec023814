/*
 * Assembles one client's tax overview for one year. It loads the client's manual entries and
 * finished recognitions of the tax document types, picks the year, sets aside documents the
 * advisor excluded and copies of others, and turns the rest into rows with the advisor's
 * corrections applied, then adds the manual rows. The bank accounts are then sorted by holder
 * (named, business, child, joint) into holdings, which feed Compute together with partner income
 * and minor children. The model then gets duplicates, business result, estimate and, for a private
 * client, the allowance check. MinorChildrenAsync calls BuildAsync again for a child's own client
 * file with children, partner and allowances off, so the nesting goes one level deep.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Tax;

// The overview's assembly: the year's recognised documents and manual entries as rows, then the
// partner, holdings, business result, estimate and allowances around Compute.
public partial class TaxOverviewService
{
    public async Task<TaxOverviewModel> BuildAsync(Guid customerId, int? requestedYear, bool withChildren, bool withPartner,
        CancellationToken ct = default, bool withAllowances = true)
    {
        // Entries of every year are loaded, because the list of years offered is made from both
        // entries and documents.
        var entries = await _db.TaxOverviewEntries.AsNoTracking().Where(e => e.CustomerId == customerId).ToListAsync(ct);
        // Only finished recognitions with a type in Types are read, ordered by finish time; their
        // facts are parsed once here and carried in Doc.
        var docs = (await _db.DocumentRecognitions.AsNoTracking()
                .Where(r => r.CustomerId == customerId && r.Status == RecognitionStatus.Done
                    && r.DocumentType != null && Types.Contains(r.DocumentType))
                .OrderBy(r => r.FinishedAt).ToListAsync(ct))
            .Select(r => new Doc(r, ReadFacts(r.FactsJson))).ToList();
        var years = docs.SelectMany(YearsOf).Concat(entries.Select(e => e.Year)).Distinct().OrderDescending().ToList();
        // Without a requested year, the newest year with data is shown; with no data at all, the
        // year before the clock's local year, e.g. 2024 when the clock says 2025.
        var year = requestedYear ?? (years.Count > 0 ? years[0] : _clock.GetLocalNow().Year - 1);
        var yearEntries = entries.Where(e => e.Year == year).ToList();

        // Several exclusion entries for one document give one key, so a document is excluded once;
        // the value is an entry id for undoing it.
        var excludeEntries = yearEntries.Where(e => e.Kind == TaxEntryKind.ExcludeDocument && e.RecognitionId != null)
            .GroupBy(e => e.RecognitionId!.Value).ToDictionary(g => g.Key, g => g.Last().Id);
        // A document belongs to the year when YearsOf lists that year, so one document can show up
        // in several years.
        var inYear = docs.Where(d => YearsOf(d).Contains(year)).ToList();
        // Excluded documents are still turned into sources so they can be listed; only the kept
        // ones take part in the copy check.
        var excluded = inYear.Where(d => excludeEntries.ContainsKey(d.R.Id)).Select(SourceOf).ToList();
        var kept = inYear.Where(d => !excludeEntries.ContainsKey(d.R.Id)).ToList();
        // copies holds only the documents judged repeats of another kept one; a missing content
        // hash is passed as an empty string.
        var copies = DocumentDuplicates.Find(kept.Select(d => new Tax.DuplicateCandidate(d.R.Id, d.R.UploadId, d.R.FileName,
            d.R.FinishedAt ?? d.R.QueuedAt, d.R.ContentSha256 ?? "", d.R.DocumentType!, d.R.DetectedYear, d.R.DetectedPeriod, d.Facts)));

        // A figure the advisor corrected (the latest correction of its document and key) counts instead of the read one.
        var corrected = yearEntries.Where(e => e.Kind == TaxEntryKind.Override && e.RecognitionId is not null && e.Amount is not null)
            .GroupBy(e => (e.RecognitionId!.Value, e.FactKey)).ToDictionary(g => g.Key, g => g.Last());
        // For a jan1 figure on a row with an account, the account key "jan1:" plus the account is
        // tried before the plain key, so a correction made for one account of a statement listing
        // several accounts leaves the others alone. A hit replaces only the amount and adds the
        // entry id and note.
        TaxFigure Corrected(TaxRow r, TaxFigure f) =>
            (corrected.GetValueOrDefault((r.Source.RecognitionId, f.Key == "jan1" && r.Account is not null ? "jan1:" + r.Account : f.Key))
                ?? corrected.GetValueOrDefault((r.Source.RecognitionId, f.Key))) is { } o
                ? f with { Amount = o.Amount!.Value, EntryId = o.Id, Note = o.Note ?? "" } : f;
        // Copies give no rows, but they are still reported later through model.Duplicates.
        var rows = kept.Where(d => !copies.ContainsKey(d.R.Id)).SelectMany(d => RowsOf(d, year))
            .Select(r => r with { Figures = [.. r.Figures.Select(f => Corrected(r, f))] }).ToList();
        // Manual entries become rows only for a known section and with an amount; they have no
        // source, which later steps check with Source is not null, and their key falls back to the
        // section's DefaultKey.
        rows.AddRange(yearEntries.Where(e => e.Kind is TaxEntryKind.Manual && TaxSections.IsKnown(e.Section) && e.Amount is not null)
            .Select(e => new TaxRow(e.Section, e.Label, null!,
                [new TaxFigure(e.FactKey ?? DefaultKey(e.Section), e.Amount!.Value, null, e.Id, e.Note ?? "")], e.Id, e.Note)));

        // The rates can be null; the estimate and the allowance check below are then skipped.
        var rules = await TaxRulesService.ResolveAsync(_db, year, ct);
        var rates = rules.Rates;
        var subject = await SubjectAsync(customerId, ct);
        var (partnerId, partnerName, partnerRecorded) = await PartnerAsync(customerId, subject?.Id, year, ct);
        var partnerPerson = partnerId is { } id ? await _db.Persons.AsNoTracking().SingleOrDefaultAsync(p => p.Id == id, ct) : null;
        // Children are looked up only when asked; the nested build for a child passes false, which
        // stops the nesting.
        var minors = withChildren ? await MinorChildrenAsync(customerId, year, yearEntries, partnerId, ct) : [];

        // Each account with the text of its statements: the joint holder line and the holder's name it carries.
        var texts = kept.ToDictionary(d => d.R.Id, d => d.R.Text ?? "");
        // Bank rows are grouped by account, ignoring case; rows without a source, such as manual
        // ones, add no text.
        var accounts = rows.Where(r => r.Section == TaxSections.Bank && r.Account is not null)
            .GroupBy(r => r.Account!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Where(r => r.Source is not null).Select(r => texts.GetValueOrDefault(r.Source.RecognitionId, "")).ToList(),
                StringComparer.OrdinalIgnoreCase);
        // A missing person gives no candidate, so Resolve only weighs persons that exist.
        HolderCandidate? Candidate(string key, Person? p) => p is null ? null : new(key, NameOf(p), AccountHolderMatch.PartsOf(p, NameOf(p)));
        List<HolderCandidate> childCandidates = [.. minors.Select(c => new HolderCandidate("child", c.Name, c.Parts))];
        var named = new Dictionary<string, HolderResolution>(StringComparer.OrdinalIgnoreCase);
        // The first statement whose text gives a holder line decides; the account is named only
        // when Resolve returns a resolution.
        foreach (var (account, statements) in accounts)
            if (statements.Select(t => AccountHolders.Read(t, account)).FirstOrDefault(r => r is not null) is { } read
                && AccountHolderMatch.Resolve(read, Candidate("client", subject), Candidate("partner", partnerPerson), childCandidates) is { } resolution)
                named[account] = resolution;
        // A business account says so (or names one of the client's companies); a child's account names the child.
        var companyNames = await LoadCompanyNamesAsync(customerId, ct);
        var business = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var childAccounts = new Dictionary<string, (string Name, string Line)?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (account, statements) in accounts)
        {
            // The first statement that gives a business line decides, and the line is kept as the
            // evidence shown for it.
            if (statements.Select(t => BusinessAccounts.Detect(t, account, companyNames)).FirstOrDefault(l => l is not null) is { } line)
                business[account] = line;
            // Every child is tried against every statement of the account and the highest score
            // wins; an account without a match stays out of childAccounts.
            var near = minors.SelectMany(c => statements.Select(t => (c.Name, Found: ChildNames.Near(t, account, c.Parts))))
                .Where(x => x.Found is not null).OrderByDescending(x => x.Found!.Value.score).FirstOrDefault();
            if (near.Found is { } found) childAccounts[account] = (near.Name, found.Line);
        }
        // Each account maps to its first joint-holder line or to null, so every bank account is in
        // the map; the holder choices stored for the year are passed along with the detections.
        var holdings = Holdings(
            accounts.ToDictionary(a => a.Key, a => a.Value.Select(t => JointAccounts.Detect(t, a.Key)).FirstOrDefault(h => h is not null)!,
                StringComparer.OrdinalIgnoreCase),
            await _db.TaxAccountHolders.AsNoTracking().Where(h => h.CustomerId == customerId && h.Year == year).ToListAsync(ct),
            partnerId is not null, business, childAccounts, partnerRecorded, named);

        PartnerIncome? partnerIncome = null;
        // Partner income is read only when asked and a partner exists; the ids of the documents
        // used here and the holding accounts go along so the partner's documents can be compared
        // with this household's.
        if (withPartner && partnerId is { } pid)
            partnerIncome = await PartnerIncomeAsync(ct, [.. rows.Where(r => r.Source is not null).Select(r => r.Source.RecognitionId)],
                pid, [.. holdings.Keys], year);

        var children = WithAccounts(minors, rows, holdings);
        // The latest Box3Split entry's amount is the split; with no such entry it is null.
        var split = yearEntries.LastOrDefault(e => e.Kind == TaxEntryKind.Box3Split)?.Amount;
        // The pension flag looks at all documents of the year, so a pension overview that was
        // excluded or judged a copy still sets it.
        var model = Compute(year, years, rates, rows, excluded, excludeEntries, partnerName, null,
            docs.Any(d => d.R.DocumentType == "pension-overview" && YearsOf(d).Contains(year)),
            holdings, split, children, partnerIncome);
        model.Rules = rules;
        model.RuleYears = await TaxRulesService.YearsAsync(_db, ct);
        model.Duplicates = [.. kept.Where(d => copies.ContainsKey(d.R.Id)).Select(d => new TaxDuplicate(SourceOf(d), copies[d.R.Id]))];
        model.SubjectIsClient = subject is not null;
        model.ClientName = subject is null ? null : NameOf(subject);
        model.Signals = await NotChildSignalsAsync(model.Signals, ct);
        await AddBusinessResultAsync(model, customerId, year, yearEntries, subject?.Id, subject is not null, ct);
        // Without a client person the estimate is made with that flag false and no birth date.
        if (rates is not null) model.Estimate = TaxEstimator.Estimate(model, subject?.DateOfBirth, subject is not null);

        // The allowance check is about a private person: a client without one (a company alone) has none.
        if (withAllowances && rates is not null && subject is not null)
        {
            var client = ClientIncome(model);
            var partnerIncomeOf = PartnerIncomeOf(model);
            // The advisor's yes/no facts (the page's TaxFact form): the latest of each person or the household.
            bool? Fact(string label, string key) => yearEntries.LastOrDefault(e => e.Kind == TaxEntryKind.AllowanceFact
                && e.Label == label && e.FactKey == key)?.Amount is { } a ? a == 1m : null;
            // Person facts are stored with the person's id as text in Label, the household's under
            // AllowanceFacts.Household.
            AllowancePerson Person(Person p, PersonIncome income) =>
                new(p.Id, NameOf(p), p.DateOfBirth, income.Income, income.Labour?.Total, p.Nationality, p.Country)
                { MissingResults = income.MissingResults,
                  Insured = Fact(p.Id.ToString(), AllowanceFacts.Insured), LawfulResidence = Fact(p.Id.ToString(), AllowanceFacts.Residence) };
            model.Allowances = AllowanceRules.Check(new AllowanceInput(year,
                subject is null ? null : Person(subject, client),
                partnerPerson is null ? null : Person(partnerPerson, partnerIncomeOf),
                [.. children.Select(c => new AllowanceChild(c.PersonId, c.Name, c.Born))], model.Box3?.Assets)
                { ChildBenefit = Fact(AllowanceFacts.Household, AllowanceFacts.ChildBenefit),
                  ChildrenAtHome = Fact(AllowanceFacts.Household, AllowanceFacts.ChildrenAtHome) }, rates);
        }
        return model;
    }

    /// <summary>
    /// The children of the client's persons who are under 18 on 1 January (or whose birth date is
    /// unknown), with their own box 3 from their own client file and how many parents they have.
    /// </summary>
    private async Task<List<MinorChildAssets>> MinorChildrenAsync(
        Guid customerId, int year, List<TaxOverviewEntry> yearEntries, Guid? partnerId, CancellationToken ct)
    {
        // Parents are the persons linked to this client file; none, or a year before 1900, gives
        // no children.
        var parentIds = await _db.Persons.AsNoTracking().Where(p => p.ClientCustomerId == customerId).Select(p => p.Id).ToListAsync(ct);
        if (parentIds.Count == 0 || year < 1900) return [];
        var jan1 = new DateOnly(year, 1, 1);
        // A relation still counts when it ends after 1 January; one ending on 1 January itself
        // does not.
        var relations = await _db.PersonRelations.AsNoTracking()
            .Where(r => ChildKinds.Contains(r.Kind) && (r.Until == null || r.Until > jan1)).ToListAsync(ct);
        var childIds = relations.Where(r => parentIds.Contains(r.PersonId)).Select(r => r.RelatedPersonId).Distinct().ToList();
        var result = new List<MinorChildAssets>();
        // Children are ordered by birth date with unknown ones last, then by name.
        foreach (var child in (await _db.Persons.AsNoTracking().Where(p => childIds.Contains(p.Id)).ToListAsync(ct))
                     .OrderBy(c => c.DateOfBirth ?? DateOnly.MaxValue).ThenBy(NameOf))
        {
            // A child born after 1 January, or 18 on or before it, is skipped: for 2024, born
            // 2006-01-01 is left out and born 2006-01-02 kept; an unknown birth date is kept.
            if (child.DateOfBirth is { } born && (born > jan1 || born.AddYears(18) <= jan1)) continue;
            // Only ParentOf relations count as parents here, while the children came from every
            // kind in ChildKinds.
            var parents = relations.Where(r => r.RelatedPersonId == child.Id && r.Kind == RelationKind.ParentOf)
                .Select(r => r.PersonId).Distinct().ToList();
            // One warning at most, checked in this order: unknown birth date, no parent among this
            // client's persons, more than two parents.
            var warning = child.DateOfBirth is null ? "no-birth-date"
                : !parents.Any(parentIds.Contains) ? "no-parent-authority"
                : parents.Count > 2 ? "parents-unclear" : null;
            decimal bank = 0, other = 0, debts = 0;
            // A child with its own client file gets box 3 amounts from a nested build of that file
            // for the same year; the check against customerId keeps the same file from being built
            // within itself. Otherwise all three stay zero.
            if (child.ClientCustomerId is { } own && own != customerId)
            {
                var file = await BuildAsync(own, year, false, false, ct, false);
                // Bank parts without a counted amount add nothing.
                bank = file.BankParts.Sum(p => p.Counted ?? 0m);
                other = file.Sum(TaxSections.Investments, "jan1");
                debts = file.Sum(TaxSections.Debts, "jan1");
            }
            // The latest no-usufruct entry whose Label holds the child's id; its id is kept for
            // undoing it.
            var noUsufruct = yearEntries.LastOrDefault(e => e.Kind == TaxEntryKind.ChildNoUsufruct && e.Label == child.Id.ToString());
            result.Add(new MinorChildAssets(child.Id, NameOf(child), child.DateOfBirth, bank, other, debts, parents.Count,
                partnerId is { } pid && parents.Contains(pid), noUsufruct is not null, noUsufruct?.Id, warning)
            { NameParts = new ChildNames.Names(child.FirstName, child.CallName, child.Initials, child.NamePrefix, child.LastName, NameOf(child)) });
        }
        return result;
    }

    /// <summary>
    /// The key a manual entry gets when it has none; each matches the key RowsOf gives that
    /// section's figure.
    /// </summary>
    private static string DefaultKey(string section) => section switch
    {
        TaxSections.Work => "fiscal-wage",
        TaxSections.Woz => "woz-value",
        TaxSections.Mortgage => "interest-paid",
        TaxSections.Bank or TaxSections.Investments or TaxSections.Debts => "jan1",
        TaxSections.Healthcare => "not-reimbursed",
        TaxSections.Annuity => "premium-paid",
        _ => "amount",
    };

    /// <summary>The rows one recognised document gives for the year.</summary>
    private static IEnumerable<TaxRow> RowsOf(Doc d, int year)
    {
        var f = d.Facts;
        var source = SourceOf(d);
        // The fact names are tried in order and the first that reads as an amount is used; read
        // and shown amount start equal, and no readable amount gives no figure.
        TaxFigure? Figure(string key, params string[] from) =>
            from.Select(k => Amount(f.GetValueOrDefault(k))).FirstOrDefault(a => a is not null) is decimal a
                ? new TaxFigure(key, a, a, null, "") : null;
        // The label is the issuer fact or else the file name; null figures are dropped, so a row
        // can have none.
        TaxRow Row(string section, params TaxFigure?[] figures) =>
            new(section, f.GetValueOrDefault("issuer") ?? d.R.FileName, source, [.. figures.OfType<TaxFigure>()],
                Note: f.ContainsKey("benefit") ? "benefit" : null);
        // A balance of 1 January: the year's own opening, or the previous year's closing.
        string Opening(string prefix) => d.R.DetectedYear == year ? prefix + "-jan1" : prefix + "-dec31";

        // Document types not listed here give no rows.
        switch (d.R.DocumentType)
        {
            case "annual-statement":
                yield return Row(TaxSections.Work, Figure("fiscal-wage", "fiscal-wage"), Figure("wage-tax", "wage-tax"));
                break;
            case "woz":
                // The WOZ value tagged with the year is tried before a plain one.
                yield return Row(TaxSections.Woz, Figure("woz-value", "woz-value-" + Y(year), "woz-value"));
                break;
            case "mortgage-statement":
                yield return Row(TaxSections.Mortgage, Figure("interest-paid", "interest-paid"));
                break;
            case "investment-statement":
                // A statement detected for 2024 gives value-jan1 in the 2024 overview; one
                // detected for 2023 gives its value-dec31 there instead.
                yield return Row(TaxSections.Investments, Figure("jan1", Opening("value")));
                break;
            case "loan-statement":
                yield return Row(TaxSections.Debts, Figure("jan1", Opening("debt")));
                break;
            case "healthcare":
                yield return Row(TaxSections.Healthcare, Figure("not-reimbursed", "not-reimbursed", "amount"));
                break;
            case "annuity-statement":
                yield return Row(TaxSections.Annuity, Figure("premium-paid", "premium-paid", "amount"));
                break;
            case "provisional-assessment":
                yield return Row(TaxSections.Provisional, Figure("amount", "amount-due", "amount"));
                break;
            case "bank-statement" or "financial-annual-overview":
                // Per-account balance facts name an account and a year; only those of the overview
                // year are used, and each gives its own row.
                var pairs = f.Where(kv => BankBalanceFacts.Parse(kv.Key) is { } p && p.Year == year).ToList();
                if (pairs.Count > 0)
                    foreach (var (key, value) in pairs)
                    {
                        var iban = BankBalanceFacts.Parse(key)!.Value.Iban;
                        // A value that does not read as an amount still gives a row for the
                        // account, without a figure; its label is the fact's "-label" companion or
                        // the file name.
                        yield return Row(TaxSections.Bank, Amount(value) is decimal a ? new TaxFigure("jan1", a, a, null, "") : null)
                            with { Account = iban, Label = f.GetValueOrDefault(key + "-label") ?? d.R.FileName,
                                Info = AccountInfo(d, iban ?? "", null) };
                    }
                else
                    yield return Row(TaxSections.Bank, Figure("jan1", Opening("balance"))) with { Account = f.GetValueOrDefault("iban") };
                break;
        }
    }

    /// <summary>The annual statements among <paramref name="ids"/> that repeat one of <paramref name="here"/>.</summary>
    private async Task<HashSet<Guid>> CopiesAmongAsync(List<DuplicateCandidate> here, IEnumerable<Guid> ids, CancellationToken ct)
    {
        // The candidate is converted with the given priority and its facts are parsed.
        Tax.DuplicateCandidate Of(DuplicateCandidate c, int priority) => new(c.DocumentId, c.UploadId, c.FileName,
            c.CompletedAt, c.ContentSha256, c.DocumentType, c.DetectedYear, c.DetectedPeriod, ReadFacts(c.FactsJson), priority);
        // The other documents are fetched with priority 0.
        var there = await FindDuplicateCandidatesAsync(ids, 0, ct);
        // This household's statements come first, so a copy is always the partner's one.
        var found = DocumentDuplicates.Find(here.Select(c => Of(c, 1)).Concat(there.Select(c => Of(c, 0))));
        // Only ids among the other documents are returned, never this household's own.
        return [.. there.Select(c => c.DocumentId).Where(found.ContainsKey)];
    }

    private Task<List<DuplicateCandidate>> CandidatesAsync(IEnumerable<Guid> ids, int priority, CancellationToken ct) =>
        FindDuplicateCandidatesAsync(ids, priority, ct);

    /// <summary>
    /// A row without a source, such as a manual one, never counts as a copy.
    /// </summary>
    private static bool IsNotCopy(TaxRow row, HashSet<Guid> copies) => row.Source is null || !copies.Contains(row.Source.RecognitionId);

    /// <summary>
    /// A part without an account, or with one that is not this household's, is treated as the
    /// partner's.
    /// </summary>
    private static bool IsPartnerAccount(TaxBankPart part, HashSet<string> accountsHere) =>
        part.Row.Account is null || !accountsHere.Contains(part.Row.Account);

    /// <summary>A statement of the year that is not in this household's own return.</summary>
    private static bool IsPartnerStatement(DocumentRecognition r, HashSet<Guid> here, int year) =>
        r.DetectedYear == year && !here.Contains(r.Id);

    /// <summary>A partner statement that repeats none of this household's statements.</summary>
    private static bool IsOwnStatement(DocumentRecognition r, HashSet<Guid> here, int year, HashSet<Guid> copies) =>
        IsPartnerStatement(r, here, year) && !copies.Contains(r.Id);
}
