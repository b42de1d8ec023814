/*
 * Works out a partner's income for one tax year along one of two paths. If the partner is also a
 * client customer, their own full tax model is built and reused: its work rows, bank parts on the
 * given accounts, and the profit and other-work sums. Otherwise only the partner's finished annual
 * statements and business profit shares are read. Both paths check against the household's own
 * candidate statements for copies.
 */
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Tax;

public partial class TaxOverviewService
{
    private async Task<PartnerIncome> PartnerIncomeAsync(CancellationToken ct, HashSet<Guid> here, Guid partnerId,
        HashSet<string> accountsHere, int year)
    {
        // Loaded first because both paths compare the partner's documents with these household
        // statements.
        var hereStatements = await CandidatesAsync(here, 1, ct);
        var partner = await _db.Persons.AsNoTracking().SingleAsync(p => p.Id == partnerId, ct);
        var rates = (await TaxRulesService.ResolveAsync(_db, year, ct)).Rates;

        if (partner.ClientCustomerId is Guid customerId)
        {
            var model = await BuildAsync(customerId, year, false, false, ct, false);
            // Only work rows that carry a source supply recognition ids to compare, and the copies
            // found decide through IsNotCopy which rows remain.
            var copies = await CopiesAmongAsync(hereStatements,
                model.In(TaxSections.Work).Where(r => r.Source is not null).Select(r => r.Source.RecognitionId), ct);
            var rows = model.In(TaxSections.Work).Where(r => IsNotCopy(r, copies)).ToList();

            decimal savings = 0m;
            decimal joint = 0m;
            // Only parts on the passed-in accounts count: an unset part with Counted 500 and
            // Balance 800 adds 500 to savings, a joint-with-partner part with Balance 1200 adds
            // 1200 to joint, and a null amount counts as 0.
            foreach (var part in model.BankParts.Where(p => IsPartnerAccount(p, accountsHere)))
            {
                var balance = part.Balance ?? 0m;
                switch (part.Holding?.Holding)
                {
                    case null:
                    case AccountHolding.Own:
                    case AccountHolding.JointWithOther:
                        savings += part.Counted ?? 0m;
                        break;
                    case AccountHolding.JointWithPartner:
                        joint += balance;
                        break;
                }
            }

            var otherWork = model.Sum(TaxSections.OtherWork, "amount");
            // Labour adds the entrepreneur's taxable amount, while LabourOther below adds its
            // profit; without an entrepreneur both add 0.
            var labour = model.Sum(TaxSections.Profit, "amount") + otherWork + (model.Entrepreneur?.Taxable ?? 0m);
            return PartnerIncome.Of(rows, labour, savings, joint, customerId) with
            {
                Companies = model.ProfitCompanies,
                OtherWork = otherWork,
                MissingResults = model.MissingResults,
                LabourOther = model.Sum(TaxSections.Profit, "amount") + otherWork + (model.Entrepreneur?.Profit ?? 0m)
            };
        }

        // Without a client customer, only done annual-statement recognitions linked to the partner
        // are used.
        var statements = await (
            from l in _db.DocumentPersonLinks.AsNoTracking()
            join r in _db.DocumentRecognitions.AsNoTracking() on l.RecognitionId equals r.Id
            where l.PersonId == partnerId && r.Status == RecognitionStatus.Done && r.DocumentType == "annual-statement"
            select r).ToListAsync(ct);

        var statementRows = new List<TaxRow>();
        var linkedCopies = await CopiesAmongAsync(hereStatements,
            statements.Where(r => IsPartnerStatement(r, here, year)).Select(r => r.Id), ct);

        foreach (var statement in statements.Where(r => IsOwnStatement(r, here, year, linkedCopies)))
        {
            var facts = ReadFacts(statement.FactsJson);
            // A key becomes a figure only when Amount returns a decimal for it, so a statement
            // yields zero, one or two figures.
            var figures = new[] { "fiscal-wage", "wage-tax" }
                .Select(k => Amount(facts.GetValueOrDefault(k)) is decimal amount
                    ? new TaxFigure(k, amount, amount, null, null, null)
                    : null)
                .OfType<TaxFigure>()
                .ToList();
            statementRows.Add(new TaxRow(
                TaxSections.Work,
                facts.GetValueOrDefault("issuer") ?? statement.FileName,
                new TaxSource(statement.Id, statement.UploadId, statement.FileName, statement.DocumentType,
                    statement.TypeConfidence, statement.DetectedYear),
                figures,
                null,
                facts.ContainsKey("benefit") ? "benefit" : null,
                null,
                null,
                null));
        }

        // Shares load only when the year has rates, and an entrepreneur result exists only with at
        // least one share; otherwise labour and LabourOther are 0, and savings and joint are
        // always 0 here.
        var shares = rates is null
            ? new List<ProfitShare>()
            : await BusinessResults.SharesOfPersonAsync(_db, partnerId, year, ct);
        var entrepreneur = shares.Count > 0 && rates is not null ? BusinessResults.Entrepreneur(shares, rates) : null;

        return PartnerIncome.Of(statementRows, entrepreneur?.Taxable ?? 0m, 0m, 0m, null) with
        {
            Companies = [.. shares.Select(s => s.Company).Distinct()],
            LabourOther = entrepreneur?.Profit ?? 0m,
            MissingResults = [.. shares.Where(s => !s.ResultKnown).Select(s => s.Company).Distinct()]
        };
    }
}
