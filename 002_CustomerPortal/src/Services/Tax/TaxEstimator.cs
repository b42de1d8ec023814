using System.Globalization;

namespace CustomerPortal.Services.Tax;

/// <summary>
/// Builds a display-only estimate from the overview; nothing is written back.
/// </summary>
public static class TaxEstimator
{
    /// <summary>
    /// The AOW age in whole years; the exact age per year comes from AowAgeMonths.
    /// </summary>
    public const int AowAge = 67;

    // The AOW age in months, per year.
    public static int AowAgeMonths(int year) => year switch
    {
        <= 2012 => 780,
        2013 => 781, 2014 => 782, 2015 => 783, 2016 => 786, 2017 => 789,
        2018 => 792, 2019 or 2020 or 2021 => 796, 2022 => 799, 2023 => 802,
        2024 or 2025 or 2026 or 2027 => 804, _ => 807, // 2028 and after: 67 years and 3 months
    };

    /// <summary>
    /// The estimate of one person's return. <paramref name="born"/> is null when the
    /// birth date is not filed; then the AOW check does not apply.
    /// </summary>
    /// <param name="born">The client's birthdate.</param>
    /// <param name="hasPerson">False when the taxpayer has a tax identity but no named person.</param>
    public static TaxEstimate Estimate(TaxOverviewModel o, DateOnly? born, bool hasPerson = true)
    {
        var rates = o.Rates;
        // Without rates for the year no estimate is made, and the caller gets null.
        if (rates is null) return null;

        // A named partner counts as a tax partner, even when their income is unknown.
        bool together = o.PartnerName is not null;

        // Profit from a self-employment business, and the other profit.
        decimal entrepreneurship = o.Sum("box1-profit", "amount");
        decimal otherProfit = o.Sum("box1-other-work", "amount");
        // The ZVW own base: business profit plus the entrepreneur's taxable part and other profit.
        decimal profitBase = entrepreneurship + (o.Entrepreneur?.Taxable ?? 0m) + otherProfit;

        // Work income from the statements, benefits left out.
        decimal workIncome = o.In("work")
            .Where(r => r.Note != "benefit")
            .Sum(r => r.Amount("fiscal-wage"));

        // Home balance, halved when a tax partner is with them.
        decimal home = o.Home?.Balance ?? 0m;
        // The home balance is split in two; the rest goes to the partner, so 1001 gives 500.50 or
        // a rounded half here and the remainder there, and the two always add up to the whole.
        decimal homeShare = together ? TaxCalculator.Round(home / 2) : home;

        // The pension contribution as it is paid, plus the other deductions.
        decimal deductions = o.Sum("annuity", "premium-paid") + o.Deductions;

        // Labour income for the labour credit uses the entrepreneur's profit, not the taxable
        // amount.
        decimal grossProfit = workIncome + entrepreneurship + (o.Entrepreneur?.Profit ?? 0m) + otherProfit;

        // The client's share of the Box 3 taxes, computed as part of the total.
        var couple = o.Couple;
        // The client's share of the couple's box 3 income, by percent: 20000 at 60 gives 12000.
        decimal box3Income = couple is not null
            ? TaxCalculator.Round(couple.Result.Income * couple.ClientPercent / 100)
            : o.Box3?.Income ?? 0m;
        // The couple's client tax comes before the single box 3 tax.
        decimal box3Tax = couple?.ClientTax ?? o.Box3?.Tax ?? 0m;

        // A provisional assessment, when one is filed.
        decimal? estimated = o.In("provisional-assessment").Any()
            ? o.Sum("provisional-assessment", "amount") : null;

        // The client part uses o.WorkIncome, not the statement sum workIncome above.
        var client = Part(rates, o.WorkIncome, profitBase, homeShare, deductions,
            grossProfit, box3Income, box3Tax, o.WageTax, estimated);

        TaxEstimatePart partner = null;
        var other = o.PartnerIncome;
        decimal otherWork = other?.WorkIncome
            ?? 0m;
        decimal otherProfit2 = other?.Other ?? 0m;
        // Without a separate labour figure, the partner's other profit is taken as labour income.
        decimal otherLabour = (other?.Wages ?? 0m) + (other?.LabourOther ?? otherProfit2);
        decimal otherTax = other?.WageTax ?? 0m;
        {
            // With a couple result the partner gets the remaining box 3 income and the partner
            // tax.
            if (couple is not null)
            {
                // The rest of the Box 3 taxes goes to the partner.
                partner = Part(rates, otherWork, otherProfit2,
                    home - homeShare, 0m, otherLabour,
                    couple.Result.Income - box3Income, couple.PartnerTax, otherTax, null);
            }
            else if (together)
            {
                // Their own part, without Box 3.
                partner = Part(rates, otherWork, otherProfit2,
                    home - homeShare, 0m, otherLabour, 0m, 0m, otherTax, null);
            }
        }

        // ZVW: the wage with employer levy, and the own rate on the own part, up to the
        // yearly maximum. A row without a ZVW component counts its whole wage.
        decimal zvwWithLevy = 0m;
        // Counts work rows with no ZVW key at all; they are reported as an input.
        int notFiled = 0;
        foreach (var r in o.In("work"))
        {
            // ToDictionary throws when a row holds the same key twice.
            var info = r.InfoList.ToDictionary(i => i.Key, i => i.Value);
            // An own ZVW wage that does not parse as an amount falls through to the next checks.
            if (info.TryGetValue("zvw-wage", out var own) &&
                TaxOverviewService.Amount(own) is decimal component)
                zvwWithLevy += component; // own ZVW component
            else if (info.ContainsKey("zvw-employer") || info.ContainsKey("zvw-contribution"))
                zvwWithLevy += r.Amount("fiscal-wage"); // the statement's scheme component
            else
            {
                notFiled++;
                zvwWithLevy += r.Amount("fiscal-wage");
            }
        }
        // The rates must carry the ZVW maximum and own rate; the null-forgiving access throws
        // otherwise.
        decimal zvwMax = rates.ZvwMaxIncome!.Value;
        // The own part is counted only up to the room left under the maximum: a maximum of 70000
        // and a wage of 50000 leave 20000, and a profit of 30000 counts 20000. A loss counts as
        // zero.
        decimal zvwOwn = Math.Min(Math.Max(0m, profitBase), Math.Max(0m, zvwMax - zvwWithLevy));
        var zvwEstimate = new ZvwEstimate(zvwWithLevy, profitBase, zvwOwn, rates.ZvwRateOwn!.Value,
            zvwMax, TaxCalculator.Round(zvwOwn * rates.ZvwRateOwn.Value), notFiled);

        var unreliable = new List<string>();
        // Whether the AOW age is reached by Dec 31 of the year.
        if (born is { } d && d.AddMonths(AowAgeMonths(o.Year)) <= new DateOnly(o.Year, 12, 31))
            unreliable.Add("aow-age");
        // Business profit makes the estimate less reliable.
        if (entrepreneurship > 0) unreliable.Add("entrepreneur");
        var unverified = TaxRules.All.Where(r => r.Group is "credits" or "zvw")
            .Where(r => r.Check(rates) == RateCheck.Unverified).Select(r => r.Key).ToList();
        if (o.Entrepreneur is not null)
            unverified.AddRange(TaxRules.All.Where(r => r.Group == "entrepreneur")
                .Where(r => r.Check(rates) == RateCheck.Unverified).Select(r => r.Key));

        return new()
        {
            Client = client,
            Partner = partner,
            Zvw = zvwEstimate,
            Inputs = Inputs(o, born, hasPerson, estimated is not null, profitBase != 0, zvwEstimate),
            Unreliable = unreliable,
            UnverifiedRules = unverified,
        };
    }

    /// <summary>
    /// One person's own part of the return: own income, own income bracket and own credits.
    /// </summary>
    static TaxEstimatePart Part(TaxYearRates rates, decimal work, decimal other, decimal home,
        decimal deductions, decimal labour, decimal box3Income, decimal box3Tax,
        decimal wageTax, decimal? provisional)
    {
        // Box 1 income is never below zero, so a large deduction cannot lower box 3 income in the
        // total.
        decimal box1Income = Math.Max(0m, work + other + home - deductions);
        // The bracket tax is on box 1 alone; the general credit depends on box 1 and box 3
        // together.
        decimal box1Tax = TaxCalculator.Box1Tax(box1Income, rates);
        decimal totalIncome = box1Income + box3Income;
        decimal generalCredit = TaxCalculator.GeneralCredit(totalIncome, rates);
        decimal labourCredit = TaxCalculator.LabourCredit(labour, rates);
        // The earned income credit and the tax credit are both non-refundable: together
        // they cannot be worth more than the tax they are offset against — box 1 tax and box 3 tax alike.
        decimal creditsUsed = Math.Min(generalCredit + labourCredit, box1Tax + box3Tax);
        // The amount due is box 1 plus box 3 tax less used credits, never below zero.
        return new TaxEstimatePart(work, other, home, deductions, box1Income, box1Tax,
            labour, totalIncome, generalCredit, labourCredit, creditsUsed,
            box3Income, box3Tax, box1Tax + box3Tax - creditsUsed, wageTax, provisional);
    }

    /// <summary>
    /// Lists what is missing or uncertain; the order is the order shown.
    /// </summary>
    public static List<TaxEstimateInput> Inputs(TaxOverviewModel o, DateOnly? born,
        bool hasPerson, bool hasProvisional, bool hasOther, ZvwEstimate zvw)
    {
        var inputs = new List<TaxEstimateInput>();
        // A filed birth date that was not applied is shown with its date and file.
        if (hasPerson && born is null)
            inputs.Add(o.ClientBirthDate is { } bd
                ? new("birth-date", bd.Date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture), bd.FileName)
                : new("birth-date"));
        // A partner without work rows asks for partner income; no partner asks for status.
        if (o.PartnerName is { } pn && o.PartnerIncome is not { Work.Count: > 0 })
            inputs.Add(new("partner-income", pn));
        else if (hasPerson && o.PartnerName is null)
            inputs.Add(new("partner-status"));

        // No work rows at all asks for annual statements.
        if (!o.In("work").Any())
            inputs.Add(new("annual-statement"));
        foreach (var r in o.In("work").Where(r => r.MissingList.Count > 0))
            inputs.Add(new("annual-statement-unknown", r.Label));
        if (!hasProvisional)
            inputs.Add(new("provisional-assessment", o.Year));
        // A result that is expected but absent asks for it; otherwise only zero profit asks.
        if (o.ResultExpected && o.Result is null)
            inputs.Add(new("result", o.Year));
        else if (!hasOther && !o.ResultExpected)
            inputs.Add(new("profit"));
        foreach (var share in o.Entrepreneur?.Shares.Where(s => !s.ResultKnown) ?? [])
            inputs.Add(new("result-company", share.Company, o.Year));
        if (BusinessResults.IsIncomeTax(o.LegalForm) && o.Partners.Count > 1)
            inputs.Add(new("partners-own-overview"));
        // A single partner without shares, or whose first share has no person, asks for the entrepreneur.
        if (BusinessResults.IsIncomeTax(o.LegalForm) && o.Partners.Count == 1
            && (o.Partners[0].Shares.Count == 0 || !o.Partners[0].Shares[0].PersonId.HasValue))
            inputs.Add(new("entrepreneur-unknown"));
        if ((o.Entrepreneur is { Hours: null } && (o.Entrepreneur.Profit != 0 || o.Partners.Count > 1))
            || (o.Partners.Count > 1 && o.Result is not null
                && o.Partners.Any(p => p.Hours is null)))
            inputs.Add(new("hours-criterion"));
        if (BusinessResults.IsCorporate(o.LegalForm))
            inputs.Add(new("dga-box2"));
        if (zvw.WorkRowsWithoutZvw > 0)
            inputs.Add(new("zvw-unknown", zvw.WorkRowsWithoutZvw));
        if (o.In("home-mortgage").Any() && !o.In("home-woz").Any(r => r.Amount("woz-value") > 0))
            inputs.Add(new("woz", o.Year));
        int box3Unknown = o.BankUnknown + o.Unknown("box3-investments", "jan1")
            + o.Unknown("box3-debts", "jan1");
        if (box3Unknown > 0) inputs.Add(new("box3-unknown", box3Unknown));
        if (!o.In("pga-alimony").Any())
            inputs.Add(new("alimony"));
        if (!o.In("annuity").Any())
            inputs.Add(new("annuity"));
        // Foreign income is always asked, as it is never in the overview.
        inputs.Add(new("foreign-income"));
        return inputs;
    }
}
