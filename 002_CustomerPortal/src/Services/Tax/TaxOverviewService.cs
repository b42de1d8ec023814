/*
 * Assembles pieces of a yearly tax overview for one customer: allowance income for the client and
 * partner, allowance letters taken from finished document recognitions, business results chosen by
 * legal form, and who holds each detected account. The income helpers only read a TaxOverviewModel
 * that is already filled. AddBusinessResultAsync writes LegalForm and Result first and fills the
 * entrepreneur, partner and corporate-tax fields only when model.Rates is set. Holdings merges
 * detected accounts, saved holder choices, business and child links and name matches into one
 * dictionary keyed without regard to case, and OwnPart turns one entry into the customer's
 * fraction.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Tax;

public partial class TaxOverviewService(AppDbContext db, TimeProvider clock)
{
    private readonly AppDbContext _db = db;
    private readonly TimeProvider _clock = clock;

    private static PersonIncome ClientIncome(TaxOverviewModel o)
    {
        var estimate = o.Estimate;
        if (estimate is null) return new PersonIncome(null, null, o.MissingResults);

        var work = o.In("work").ToList();
        // Because && binds tighter than ||, income counts as known if any one holds: there are
        // work results and none lacks "fiscal-wage", there is any box1 profit or other-work
        // result, or there is an entrepreneur with no shares or with at least one known result.
        bool known = work.Count > 0 && !work.Any(r => r.MissingList.Any(m => m.Key == "fiscal-wage"))
            || o.In("box1-profit").Any() || o.In("box1-other-work").Any()
            || o.Entrepreneur is { } entrepreneur
                && (entrepreneur.Shares.Count == 0 || entrepreneur.Shares.Any(s => s.ResultKnown));

        // Results noted "benefit" are left out of the wage sum, so work results of 30000 and 5000
        // (benefit) give 30000. Entrepreneur profit is added to the box1 profit.
        var labour = new AllowanceLabour(
            work.Where(r => r.Note != "benefit").Sum(r => r.Amount("fiscal-wage")),
            o.Sum("box1-profit", "amount") + (o.Entrepreneur?.Profit ?? decimal.Zero),
            o.Sum("box1-other-work", "amount"));
        // The labour figures are built first but are dropped when income is not known; the missing
        // companies are still passed on.
        if (!known) return new PersonIncome(null, null, o.MissingResults);
        return new PersonIncome(estimate.Client.CollectiveIncome, labour, o.MissingResults);
    }

    private static PersonIncome PartnerIncomeOf(TaxOverviewModel o)
    {
        var income = o.PartnerIncome;
        if (income is null) return new PersonIncome(null, null, []);

        var estimate = o.Estimate?.Partner;
        // This reads as "no estimate, or no work and Other is zero", so a partner with only other
        // income still gets figures.
        if (estimate is null || income.Work.Count == 0 && income.Other == decimal.Zero)
            return new PersonIncome(null, null, income.MissingResults);

        // LabourOther replaces Other when it is set. The other-work part is then split off, so
        // other 8000 with OtherWork 3000 gives 5000 other and 3000 other work.
        decimal other = income.LabourOther ?? income.Other;
        return new PersonIncome(estimate.CollectiveIncome,
            new AllowanceLabour(income.Wages, other - income.OtherWork, income.OtherWork), income.MissingResults);
    }

    private async Task<List<AllowanceDocument>> AllowanceDocumentsAsync(Guid customerId, int year, CancellationToken ct)
    {
        // Recognitions the customer excluded for this year are loaded first and then left out by
        // the second query.
        var excluded = await _db.TaxOverviewEntries.AsNoTracking()
            .Where(e => e.CustomerId == customerId && e.Year == year
                && e.Kind == TaxEntryKind.ExcludeDocument && e.RecognitionId != null)
            .Select(e => e.RecognitionId!.Value).ToListAsync(ct);
        var recognitions = await _db.DocumentRecognitions.AsNoTracking()
            .Where(r => r.CustomerId == customerId && r.Status == RecognitionStatus.Done && r.DocumentType != null
                && Enumerable.Contains(DocumentTypes.AllowanceLetters, r.DocumentType)
                && r.DetectedYear == year && !excluded.Contains(r.Id))
            .OrderBy(r => r.FinishedAt).ToListAsync(ct);
        // Letters keep FinishedAt order. The allowance kind comes from the stored "allowance-kind"
        // fact, or else from the recognized text.
        return recognitions.Select(r => new AllowanceDocument(
            new TaxSource(r.Id, r.UploadId, r.FileName, r.DocumentType, r.TypeConfidence, r.DetectedYear),
            r.DocumentType,
            ReadFacts(r.FactsJson).GetValueOrDefault("allowance-kind") ?? DocumentTypes.AllowanceOf(r.Text))).ToList();
    }

    private static bool IsAccounts(string type) => type is "bank-statement" or "financial-annual-overview";

    /// <summary>
    /// Forwards to the full overload with children, partner and allowances all switched on.
    /// </summary>
    public Task<TaxOverviewModel> BuildAsync(Guid customerId, int? requestedYear,
        CancellationToken ct = default) =>
        BuildAsync(customerId, requestedYear, withChildren: true, withPartner: true, ct, withAllowances: true);

    private async Task AddBusinessResultAsync(TaxOverviewModel model, Guid customerId, int year,
        List<TaxOverviewEntry> yearEntries, Guid? subjectId, bool subjectIsClient, CancellationToken ct)
    {
        // Gives LegalForm.Unknown when the customer has no profile.
        model.LegalForm = await _db.Customers.AsNoTracking()
            .Where(c => c.Id == customerId)
            .Select(c => c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown)
            .FirstOrDefaultAsync(ct);
        model.Result = BusinessResults.Latest(yearEntries);
        var rates = model.Rates;
        // Without rates only LegalForm and Result are set; no entrepreneur, partner or
        // corporate-tax figures are made.
        if (rates is null) return;

        if (BusinessResults.IsIncomeTax(model.LegalForm))
        {
            var shares = await BusinessResults.SharesAsync(_db, customerId, year, ct);
            // Each share gets its own entrepreneur figure, so the shares are not added up here.
            model.Partners = [.. shares.Select(s => BusinessResults.Entrepreneur([s], rates))];
            model.ProfitCompanies = [.. shares.Select(s => s.Company).Distinct()];

            // A single share counts as the subject's own when it names no person, no subject is
            // given, or the person matches. Otherwise only shares of the subject are kept, and
            // none at all when there is no subject.
            List<ProfitShare> own = shares.Count == 1
                && (shares[0].PersonId is null || subjectId is null || shares[0].PersonId == subjectId)
                ? shares.ToList()
                : subjectId is { } sid ? shares.Where(s => s.PersonId == sid).ToList() : [];
            // Only shares with a known result feed Entrepreneur; companies whose result is unknown
            // go into MissingResults.
            if (own.Any(s => s.ResultKnown))
                model.Entrepreneur = BusinessResults.Entrepreneur([.. own.Where(s => s.ResultKnown)], rates);
            model.MissingResults = [.. own.Where(s => !s.ResultKnown).Select(s => s.Company).Distinct()];
        }
        else if (BusinessResults.IsCorporate(model.LegalForm))
        {
            // Vpb stays null when no business result was found.
            model.Vpb = model.Result is { } result ? BusinessResults.Vpb(result.Amount, rates) : null;
        }
        else if (subjectIsClient && subjectId is { } personId)
        {
            // For other legal forms, the client's own shares in other companies are looked up by
            // person, across all of them.
            var personShares = await BusinessResults.SharesOfPersonAsync(_db, personId, year, ct);
            if (personShares.Count > 0)
            {
                model.ProfitCompanies = [.. personShares.Select(s => s.Company).Distinct()];
                model.Entrepreneur = BusinessResults.Entrepreneur(personShares, rates);
                model.MissingResults = [.. personShares.Where(s => !s.ResultKnown).Select(s => s.Company).Distinct()];
            }
        }
    }

    public static Dictionary<string, TaxHolding> Holdings(IReadOnlyDictionary<string, string> detected,
        IEnumerable<TaxAccountHolder> saved, bool hasPartner,
        IReadOnlyDictionary<string, string>? business = null,
        IReadOnlyDictionary<string, (string Name, string Line)?>? children = null,
        DateTimeOffset? partnerRecordedAt = null,
        IReadOnlyDictionary<string, HolderResolution>? named = null)
    {
        var result = new Dictionary<string, TaxHolding>(StringComparer.OrdinalIgnoreCase);
        // Of several saved choices for one account, only the newest by CreatedAt is used.
        var latest = saved.GroupBy(h => h.Account, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(h => h.CreatedAt).Last(), StringComparer.OrdinalIgnoreCase);

        foreach (var (account, coHolder) in detected)
        {
            string? businessLine = business?.GetValueOrDefault(account);
            (string Name, string Line)? child = children?.GetValueOrDefault(account);

            // A joint account stored before the partner was recorded was meant to be shared with that partner.
            if (latest.TryGetValue(account, out var stored) && hasPartner
                && stored.Holding == AccountHolding.JointWithOther && string.IsNullOrWhiteSpace(stored.CoHolder)
                && partnerRecordedAt is { } partnerAt && stored.CreatedAt < partnerAt)
            {
                // The share is held to 0 to 100 and made a fraction, so 150 gives 1.0 and 50 gives
                // 0.5. The continue skips the Holder names set below.
                result[account] = new TaxHolding(account, AccountHolding.JointWithPartner,
                    Math.Clamp(stored.Share, decimal.Zero, 100m) / 100m, null, coHolder, true,
                    businessLine, child?.Line);
                continue;
            }

            var resolution = named?.GetValueOrDefault(account);
            var resolvedHolding = resolution?.Holding;
            // A name match counts only if the account has no co-holder or the match is a joint or
            // minor-child holding, and a Partner match only if there is a partner.
            bool usable = resolvedHolding is { } holding
                && (coHolder is null || holding is AccountHolding.JointWithPartner
                    or AccountHolding.JointWithOther or AccountHolding.MinorChild)
                && (holding != AccountHolding.Partner || hasPartner);
            var byName = usable ? resolution : null;

            TaxHolding entry;
            // Order of precedence: saved choice, then business link, then child link, then a
            // usable name match, then the default.
            if (latest.TryGetValue(account, out var savedHolder))
                entry = new TaxHolding(account, savedHolder.Holding,
                    Math.Clamp(savedHolder.Share, decimal.Zero, 100m) / 100m, savedHolder.CoHolder, coHolder, true,
                    businessLine, child?.Line);
            else if (businessLine is not null)
                entry = new TaxHolding(account, AccountHolding.Business, decimal.Zero, null, coHolder, false,
                    businessLine, child?.Line)
                { FromName = byName?.Holding == AccountHolding.Business };
            else if (child is { } minor)
                entry = new TaxHolding(account, AccountHolding.MinorChild, decimal.Zero, minor.Name, coHolder, false,
                    businessLine, minor.Line)
                { FromName = byName?.Holding == AccountHolding.MinorChild };
            else if (byName?.Holding is { } nameHolding)
                entry = new TaxHolding(account, nameHolding, byName.Share, byName.CoHolder, coHolder, false,
                    nameHolding == AccountHolding.Business ? byName.Line : null,
                    nameHolding == AccountHolding.MinorChild ? byName.Line : null)
                { FromName = true };
            else
                entry = new TaxHolding(account,
                    coHolder is null ? AccountHolding.Own : hasPartner ? AccountHolding.JointWithPartner : AccountHolding.JointWithOther,
                    coHolder is null ? decimal.One : 0.5m, null, coHolder, false, null, null);

            // Holder names come from the name match even when that match was not usable for the
            // holding.
            result[account] = entry with { Holder = resolution?.Names };
        }
        return result;
    }

    /// <summary>
    /// A missing entry or Own counts fully, Partner, Business and MinorChild count as zero, and
    /// joint holdings use their stored share.
    /// </summary>
    public static decimal OwnPart(TaxHolding? h) => h?.Holding switch
    {
        null or AccountHolding.Own => decimal.One,
        AccountHolding.Partner or AccountHolding.Business or AccountHolding.MinorChild => decimal.Zero,
        _ => h!.Share,
    };
}
