/*
 * Turns extracted tax rows into one year's overview model. It sums amounts per section, splits
 * bank balances by who holds each account, runs the home, Box3, care and gift calculations, and
 * collects signal codes for the page. Compute is static and reads no database. PartnerAsync,
 * SubjectAsync and NotChildSignalsAsync query the shared db context to find the return's subject,
 * their fiscal partner, and whether an unknown child-account holder is someone already known.
 * BirthDateFor proposes a birth date only when every read attributed to a person agrees.
 */
using System.Text.Json;


using CustomerPortal.Data;

using CustomerPortal.Services.Persons;

using CustomerPortal.Services.Recognition;

using Microsoft.AspNetCore.Mvc.Rendering;

using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Tax;

public partial class TaxOverviewService
{
    public static TaxOverviewModel Compute(int year, IReadOnlyList<int> years, TaxYearRates? rates,
        List<TaxRow> rows, List<TaxSource> excluded, IReadOnlyDictionary<Guid, Guid> excludeEntries,
        string? partner, Guid? templateId, bool pensionOverview,
        IReadOnlyDictionary<string, TaxHolding>? holdings = null, decimal? split = null,
        IReadOnlyList<MinorChildAssets>? children = null, PartnerIncome? partnerIncome = null)
    {
        // Defaulting these to empty lets the lookups and sums below run without null checks, and
        // an empty child list adds 0 to every Box3 total.
        holdings ??= new Dictionary<string, TaxHolding>();
        children ??= [];

        // Sums one key over every row of a section, so a section with no rows yields 0.
        decimal Item(string section, string key) =>
            rows.Where(r => r.Section == section).Sum(r => r.Amount(key));
        TaxHolding? HoldingOf(TaxRow r) => r.Account is { } a ? holdings.GetValueOrDefault(a) : null;
        // A row with no account, or an account with no stored holding, counts as the subject's
        // own.
        AccountHolding Holding(TaxRow r) => HoldingOf(r)?.Holding ?? AccountHolding.Own;
        // What the household holds of an account on 1 January: the whole balance, except the
        // stored share of one held with someone else; business and children's accounts count apart.
        decimal Held(TaxRow r) => Holding(r) switch
        {
            AccountHolding.Business or AccountHolding.MinorChild => 0m,
            AccountHolding.JointWithOther => TaxCalculator.Round(r.Amount("jan1") * OwnPart(HoldingOf(r))),
            _ => r.Amount("jan1"),
        };
        // A joint account of the household: with the partner, or with someone not yet chosen.
        bool JointHere(TaxRow r) => Holding(r) == AccountHolding.JointWithPartner
            || HoldingOf(r) is { Holding: AccountHolding.JointWithOther, Chosen: false };
        // An account the partner holds together with someone outside the household.
        bool PartnerOutside(TaxRow r) => HoldingOf(r) is { Holding: AccountHolding.JointWithOther, Chosen: true } h
            && partner is not null && string.Equals(h.CoHolder?.Trim(), partner, StringComparison.OrdinalIgnoreCase);
        // The part of the 1 January balance that Held leaves out, which is the co-holder's part: a
        // 10,000 balance whose Held share is 4,000 gives 6,000 here.
        decimal PartnerOutsideHeld(TaxRow r) => r.Amount("jan1") - Held(r);

        var workIncome = Item("work", "fiscal-wage");
        var wageTax = Item("work", "wage-tax");

        // The highest WOZ value is used rather than a sum, and DefaultIfEmpty(0) keeps Max from
        // throwing when there are no home-woz rows.
        var woz = rows.Where(r => r.Section == "home-woz").Select(r => r.Amount("woz-value")).DefaultIfEmpty(0).Max();
        var interest = Item("home-mortgage", "interest-paid");
        var financing = TaxSections.FinancingCostKeys.Sum(k => Item(TaxSections.MortgageCosts, k));
        var hasHome = woz > 0 || interest > 0;
        // Home is null without rates or without a positive WOZ value or interest, and later uses
        // then treat its balance as 0.
        var home = rates is not null && hasHome ? TaxCalculator.Home(woz, interest, financing, rates) : null;

        // Materialised once because the bank rows are filtered many times below.
        var bankRows = rows.Where(r => r.Section == "box3-bank").ToList();
        var bank = bankRows.Sum(Held);
        var jan1 = Item("box3-investments", "jan1");
        var debts = Item("box3-debts", "jan1");
        // Business and minor-child accounts add 0 through Held, and children's assets come in here
        // from the children list instead. The last argument is 1 here and 2 in the couple
        // calculation.
        var box3 = rates is not null
            ? TaxCalculator.Box3(bank + children.Sum(c => c.Bank), jan1 + children.Sum(c => c.Other), debts + children.Sum(c => c.Debts), rates, 1)
            : null;

        Box3Couple? couple = null;
        // The couple split is built only when both a partner name and rates are known.
        if (partner is not null && rates is not null)
        {
            var subjectBank = bankRows.Where(r => Holding(r) == AccountHolding.Own).Sum(Held);
            var partnerAccounts = bankRows.Where(r => Holding(r) == AccountHolding.Partner).Sum(Held);
            var joint = bankRows.Where(r => Holding(r) == AccountHolding.JointWithPartner).Sum(Held);
            // Half of every joint-here row, which includes JointWithOther rows whose co-holder is
            // not yet chosen.
            var partnerShare = TaxCalculator.Round(bankRows.Where(JointHere).Sum(Held) / 2);
            if (partnerIncome is not null)
            {
                partnerAccounts += partnerIncome.OwnBank;
                joint += partnerIncome.ExtraJoint;
                partnerShare += TaxCalculator.Round(partnerIncome.ExtraJoint / 2);
            }

            // Rows whose chosen co-holder's trimmed name equals the partner name, ignoring case,
            // move the co-holder's remainder into the subject's own bank total.
            var partnerOutside = bankRows.Where(PartnerOutside).Sum(PartnerOutsideHeld);
            subjectBank += partnerOutside;

            var joinedBox3 = TaxCalculator.Box3(subjectBank + partnerAccounts + joint + children.Sum(c => c.Bank),
                jan1 + children.Sum(c => c.Other), debts + children.Sum(c => c.Debts), rates, 2);
            // A split outside 0–100 is clamped, so 120 becomes 100. Without a split the subject
            // gets 50.
            var subjectShare = split is { } percent ? Math.Clamp(percent, 0, 100) : 50;
            // The partner's part is the total minus the rounded subject part, so the two parts
            // always add up to the joined figures exactly.
            var subjectBase = TaxCalculator.Round(joinedBox3.Grondslag * subjectShare / 100);
            var subjectTax = TaxCalculator.Round(joinedBox3.Tax * subjectShare / 100);
            couple = new Box3Couple(subjectBank, partnerAccounts, joint, partnerShare, joinedBox3,
                subjectShare, split is not null, subjectBase, joinedBox3.Grondslag - subjectBase,
                subjectTax, joinedBox3.Tax - subjectTax) { Children = children.Sum(c => c.Bank + c.Other - c.Debts) };
        }

        var healthcare = Item("pga-healthcare", "not-reimbursed");
        var alimony = Item("pga-alimony", "amount");
        var gifts = Item("pga-gifts", "amount");
        var premium = Item("annuity", "premium-paid");
        // For example, 50,000 wage plus a home balance of 1,000 minus a 2,000 premium gives
        // 49,000.
        var expectedIncome = workIncome + (home?.Balance ?? 0) - premium;
        // Income is floored at 0, and the single or partner rate is picked by whether a partner is
        // named. The ! asserts that rate is present.
        var careThreshold = rates is not null
            ? TaxCalculator.CareThreshold(Math.Max(0, expectedIncome), (partner is null ? rates.CareSingle : rates.CarePartner)!.Value)
            : (decimal?)null;
        var giftsThreshold = rates is not null ? TaxCalculator.GiftsThreshold(expectedIncome, rates) : (decimal?)null;
        var gpDeduction = careThreshold.HasValue ? Math.Max(0, healthcare - careThreshold.Value) : 0;
        // Only the excess over the threshold counts, capped at 10% of income floored at 0. With
        // income 40,000, gifts 6,000 and threshold 400, the excess is 5,600 and the cap is 4,000,
        // so 4,000 is deducted.
        var giftDeduction = giftsThreshold.HasValue && gifts > giftsThreshold.Value
            ? Math.Min(gifts - giftsThreshold.Value, Math.Max(0, expectedIncome) * 0.10m)
            : 0;
        var box1Deductions = gpDeduction + alimony + TaxCalculator.Round(giftDeduction);

        var signals = new List<TaxSignal>();

        if (rates is null) signals.Add(new("no-rates", year));
        if (workIncome > 0 && premium == 0)
            signals.Add(new(pensionOverview ? "annuity-check-factor-a" : "annuity-check"));
        if (partner is not null) signals.Add(new("partner-allocation", partner));
        // Without a partner, joint accounts cannot be split here, so the share has to be asked
        // about.
        if (partner is null && bankRows.Any(JointHere)) signals.Add(new("joint-account-share"));
        if (bankRows.Any(r => Holding(r) == AccountHolding.Business)) signals.Add(new("business-accounts"));
        // A child's warning takes precedence, so each child adds at most one signal.
        foreach (var c in children)
            if (c.Warning is not null) signals.Add(new("child-" + c.Warning, c.Name));
            else if (c.NoUsufruct) signals.Add(new("child-no-usufruct", c.Name));
        // A minor-child account whose co-holder matches no known child. The co-holder text, or ""
        // when absent, becomes the second argument that NotChildSignalsAsync reads.
        foreach (var row in bankRows.Where(r => Holding(r) == AccountHolding.MinorChild && ChildOf(children, HoldingOf(r)?.CoHolder) is null))
            signals.Add(new("child-account-unknown", row.Label, HoldingOf(row)?.CoHolder ?? ""));
        // Raised only when care costs exist but do not exceed the threshold.
        if (healthcare > 0 && careThreshold is { } hc && healthcare <= hc)
            signals.Add(new("care-below-threshold", hc));
        if (gifts > 0 && giftsThreshold is { } gt && gifts <= gt)
            signals.Add(new("gifts-below-threshold", gt));
        // When home is null the lifted comparison is false, so no signal is added.
        if (home?.Hillen > 0) signals.Add(new("hillen"));
        if (interest > 0 && financing == 0) signals.Add(new("financing-costs"));
        // Below-allowance needs positive assets with a zero base. Any positive base instead gives
        // actual-return.
        if (box3 is { Assets: > 0 } && box3.Grondslag == 0) signals.Add(new("box3-below-allowance"));
        else if (box3?.Grondslag > 0) signals.Add(new("box3-actual-return"));
        // A reported debt that didn't clear the threshold is worth saying — hiding it would make the
        // total quietly differ from the client's own return.
        if (debts > 0 && box3 is { DebtsCounted: 0 }) signals.Add(new("debts-below-threshold", box3.DebtThreshold));
        // Adds one signal per such row, so a file with several incomplete rows is named several
        // times.
        foreach (var r in rows.Where(r => r.MissingList.Count > 0 && r.Source is not null))
            signals.Add(new("amount-not-found", r.Source!.FileName));

        var missingCategories = new List<string>();
        if (!rows.Any(r => r.Section == "work")) missingCategories.Add("annual-statement");
        if (!rows.Any(r => r.Section == "box3-bank")) missingCategories.Add("bank");
        // Home documents are flagged only when just one of the two kinds is present. Neither kind
        // raises nothing.
        if (rows.Any(r => r.Section == "home-mortgage") && !rows.Any(r => r.Section == "home-woz"))
            missingCategories.Add("woz");
        if (rows.Any(r => r.Section == "home-woz") && !rows.Any(r => r.Section == "home-mortgage"))
            missingCategories.Add("mortgage");
        foreach (var kind in missingCategories)
            signals.Add(new("missing-" + kind));

        return new TaxOverviewModel
        {
            Year = year,
            Years = years,
            Rates = rates,
            IncomeTaxTemplateId = templateId,
            PartnerIncome = partnerIncome,
            Rows = rows,
            Excluded = excluded,
            ExcludeEntries = excludeEntries,
            Home = home,
            Box3 = box3,
            Couple = couple,
            Holdings = holdings,
            MinorChildren = children,
            WorkIncome = workIncome,
            WageTax = wageTax,
            PartnerName = partner,
            Deductions = box1Deductions,
            Box1Income = expectedIncome - box1Deductions,
            CareThreshold = careThreshold,
            GiftsThreshold = giftsThreshold,
            Signals = signals
        };
    }

    /// <summary>The fiscal partner in the given year of the return's subject, or of anyone linked to
    /// the customer when no subject is given, with the moment the relation was recorded.</summary>
    private async Task<(Guid? Id, string? Name, DateTimeOffset? Recorded)> PartnerAsync(
        Guid customerId, Guid? subjectId, int year, CancellationToken ct)
    {
        // With a subject only that person is searched. Otherwise every person linked to the
        // customer directly or through a company role is searched, without duplicates.
        List<Guid> personIds;
        if (subjectId is { } subject)
            personIds = [subject];
        else
            personIds = await db.Persons.AsNoTracking().Where(p => p.ClientCustomerId == customerId).Select(p => p.Id)
                .Concat(db.PersonCompanyRoles.AsNoTracking().Where(r => r.CustomerId == customerId).Select(r => r.PersonId))
                .Distinct().ToListAsync(ct);
        // Returns early, before loading relations, when there is nobody to search or the year is
        // below 1900.
        if (personIds.Count == 0 || year < 1900) return (null, null, null);
        var (relations, byId) = await FiscalPartnership.LoadAsync(db, personIds, ct: ct);
        if (relations.Count == 0) return (null, null, null);
        // Relations whose From is null for this year are skipped by the loop below.
        var inYear = FiscalPartnership.ForYear(relations, byId, year);
        // The first relation, in the order LoadAsync returns them, whose other side is in byId
        // decides the result.
        foreach (var r in relations.Where(r => inYear[r.Id].From is not null && (personIds.Contains(r.PersonId) || personIds.Contains(r.RelatedPersonId))))
        {
            // Takes whichever side of the relation is not one of the searched persons.
            var otherId = personIds.Contains(r.PersonId) ? r.RelatedPersonId : r.PersonId;
            if (byId.TryGetValue(otherId, out var other)) return (other.Id, NameOf(other), r.CreatedAt);
        }
        return (null, null, null);
    }

    /// <summary>
    /// A blank display name falls back to first and last name, trimmed, so a first name "Ann" with
    /// an empty last name gives "Ann".
    /// </summary>
    private static string NameOf(Person p) => string.IsNullOrWhiteSpace(p.DisplayName) ? $"{p.FirstName} {p.LastName}".Trim() : p.DisplayName!;

    private async Task<Person?> SubjectAsync(Guid customerId, CancellationToken ct)
    {
        // Ordering by Id makes the choice stable when several persons are linked directly.
        var person = await db.Persons.AsNoTracking().Where(p => p.ClientCustomerId == customerId)
            .OrderBy(p => p.Id).FirstOrDefaultAsync(ct);
        if (person is not null) return person;

        var legalForm = await db.CompanyProfiles.AsNoTracking().Where(p => p.CustomerId == customerId)
            .Select(p => (LegalForm?)p.LegalForm).FirstOrDefaultAsync(ct);
        // A known legal form outside income tax means there is no personal subject.
        if (legalForm is { } form && !BusinessResults.IsIncomeTax(form)) return null;

        // Without a company profile only owners count. With a known income-tax form, partners and
        // limited partners count too.
        var known = legalForm.HasValue;
        var owners = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.CustomerId == customerId && (r.Role == CompanyRole.Owner
                || (known && (r.Role == CompanyRole.Partner || r.Role == CompanyRole.LimitedPartner))))
            .Select(r => r.PersonId).Distinct().ToListAsync(ct);
        // Exactly one distinct person yields that person. None or several yield null.
        return owners.Count == 1
            ? await db.Persons.AsNoTracking().SingleOrDefaultAsync(p => p.Id == owners[0], ct)
            : null;
    }

    public static BirthDateProposal? BirthDateFor(Guid personId, HolderCandidate person,
        IReadOnlyList<HolderCandidate> everyone, IEnumerable<(BirthDateRead Read, string Source)> reads)
    {
        // Keeps the reads whose name resolves, among everyone, to this candidate.
        var mine = reads.Where(r => r.Read.Name is { } name && AccountHolderMatch.Who(name, everyone) == person).ToList();
        // Returns null when no read is attributed or the attributed reads disagree on the date.
        // Otherwise the first read's source is reported.
        if (mine.Select(r => r.Read.Date).Distinct().Count() != 1) return null;
        return new BirthDateProposal(personId, person.Name, mine[0].Read.Date, mine[0].Source);
    }

    private async Task<List<TaxSignal>> NotChildSignalsAsync(IReadOnlyList<TaxSignal> signals, CancellationToken ct)
    {
        var result = new List<TaxSignal>();
        foreach (var s in signals)
        {
            // Other signals, and unknown-account signals without written holder text, pass through
            // unchanged.
            if (s.Code != "child-account-unknown" || s.Args.Length < 2
                || s.Args[1] is not string written || written.Trim().Length == 0)
            {
                result.Add(s);
                continue;
            }

            // Single-character tokens such as initials are dropped, and the rest are matched
            // against lower-cased last names, capped at 200 candidates.
            var tokens = ChildNames.Normalise(written).Split(' ').Where(t => t.Length > 1).Distinct().ToList();
            var candidates = await db.Persons.AsNoTracking().Where(p => tokens.Contains(p.LastName.ToLower()))
                .Take(200).ToListAsync(ct);
            // An exact case-insensitive display-name match scores 100. Any other candidate is
            // scored on its name parts.
            var match = ChildNames.Best(candidates, p => string.Equals(NameOf(p), written.Trim(), StringComparison.OrdinalIgnoreCase)
                ? 100
                : ChildNames.Score(written, new ChildNames.Names(p.FirstName, p.CallName, p.Initials, p.NamePrefix, p.LastName, NameOf(p))));
            // A match replaces the signal with one naming the account label and that person.
            result.Add(match is null ? s : new TaxSignal("child-account-not-child", s.Args[0], NameOf(match)));
        }
        return result;
    }

}
