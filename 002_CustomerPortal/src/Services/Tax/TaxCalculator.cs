/*
 * Computes individual income-tax figures for one tax year from a TaxYearRates argument: the home
 * forfait and home balance, box 3 income and tax, the care-cost and gift thresholds, box 1 tax and
 * marginal rate, and the general and labour credits. The class is static and keeps no state, so
 * each call depends only on its arguments. Home builds on Forfait, and Box3 combines the private
 * category calculation with Box3Brackets. Amounts are rounded to cents by Round, which rounds
 * midpoints away from zero, so 2.345 becomes 2.35.
 */
namespace CustomerPortal.Services.Tax;

/// <summary>
/// Berekeningen inkomstenbelasting particulieren — alle percentages en bedragen komen uit <see cref="TaxYearRates"/>.
/// </summary>
public static class TaxCalculator
{
    /// <summary>
    /// Eigenwoningforfait (EWF) per <paramref name="woz"/> uit de forfaitschijven.
    /// </summary>
    public static decimal Forfait(decimal woz, TaxYearRates rates)
    {
        // A zero or negative WOZ value never reaches the bands and yields no forfait.
        if (woz <= 0)
        {
            return 0m;
        }

        foreach (var band in rates.Forfait.Value)
        {
            // Bands are matched as From exclusive and To inclusive, so a value equal to a band's
            // From falls into the previous band.
            if (woz > band.From && (band.To is null || woz <= band.To))
            {
                // An open-ended band adds a percentage of the excess over From to a base amount,
                // while a bounded band applies its percentage to the whole value. For example,
                // From 100000, BaseAmount 5000 and Percentage 0.02 turn 150000 into 5000 + 0.02 ×
                // 50000 = 6000.
                return Round(band.To is null
                    ? band.BaseAmount + band.Percentage * (woz - band.From)
                    : band.Percentage * woz);
            }
        }

        // This is reached when no band covers the value.
        return 0m;
    }

    /// <summary>
    /// Eigen woning: saldo = forfait - (rente + kosten) - hillen, met hillen-aftrek bij positief verschil.
    /// </summary>
    public static HomeResult Home(decimal woz, decimal interest, decimal costs, TaxYearRates rates)
    {
        var forfait = Forfait(woz, rates);
        var deduction = interest + costs;
        // The Hillen amount is only granted when the forfait exceeds interest plus costs, and it
        // is a share of that excess. A forfait of 3000 against 1000 of deductions with a
        // percentage of 0.5 gives 1000.
        var hillen = forfait > deduction ? Round((forfait - deduction) * rates.HillenPercentage.Value) : 0m;
        var balance = forfait - deduction - hillen;
        return new HomeResult(woz, forfait, interest, costs, hillen, balance);
    }

    /// <summary>
    /// Box 3 op basis van de categorieberekening; kent het belastingjaar schijven, dan geldt de schijvenberekening,
    /// en kent het ook categorieën, dan de berekening met de laagste belasting.
    /// </summary>
    public static Box3Result Box3(decimal bank, decimal other, decimal debts, TaxYearRates rates, int persons = 1)
    {
        // The category result is always computed, because it also carries the input and
        // intermediate fields that the returned record keeps.
        var box = CategoryBox3(bank, other, debts, rates, persons);
        if (!rates.Box3UsesBrackets)
        {
            return box;
        }

        var brackets = Box3Brackets(bank + other, debts, rates, persons);
        if (!rates.Box3HasCategories)
        {
            return box with
            {
                Income = brackets.Income,
                Tax = brackets.Tax,
                Brackets = brackets,
            };
        }

        // The comparison is strict, so equal tax amounts select the bracket figures and set
        // CategoryUsed to false.
        var boxLower = box.Tax < brackets.Tax;
        return box with
        {
            Income = boxLower ? box.Income : brackets.Income,
            Tax = boxLower ? box.Tax : brackets.Tax,
            Brackets = brackets,
            CategoryTax = box.Tax,
            CategoryUsed = boxLower,
        };
    }

    /// <summary>
    /// Schijvenberekening box 3 per <paramref name="persons"/> volgens
    /// <see cref="TaxYearRates.Box3Brackets"/>, met een gemengd rendement per schijf.
    /// </summary>
    public static Box3BracketResult Box3Brackets(decimal assets, decimal debts, TaxYearRates rates, int persons = 1)
    {
        // Only debts above the per-person threshold reduce the assets.
        var basis = assets - Math.Max(0m, debts - rates.Box3DebtThreshold.Value * persons);
        var freeAllowance = rates.Box3TaxFreeAllowance.Value * persons;
        // This is the amount above the tax-free allowance that the brackets divide up.
        decimal remaining = Math.Max(0m, basis - freeAllowance);
        var parts = new List<Box3BracketPart>();
        decimal lower = 0m;
        decimal totalIncome = 0m;

        foreach (var bracket in rates.Box3Brackets.Value)
        {
            // Bracket limits are cumulative and scaled by the number of persons. A null UpTo marks
            // the open-ended last bracket.
            var upper = bracket.UpTo is null ? (decimal?)null : bracket.UpTo * persons;
            decimal used = upper is null ? remaining : Math.Min(remaining, (decimal)upper);
            // Each part is the slice between the previous limit and this one, and it is clamped at
            // zero once remaining lies below the limit. With remaining 80000 and limits 50000 then
            // open, the parts are 50000 and 30000.
            decimal part = Math.Max(0m, used - lower);
            decimal interestShare = bracket.SavingsShare;
            decimal mixReturn = interestShare * rates.Box3MixReturnSavings.Value
                                + (1 - interestShare) * rates.Box3MixReturnInvestments.Value;
            var rendement = Round(part * mixReturn);
            parts.Add(new Box3BracketPart(upper, part, interestShare, mixReturn, rendement));
            totalIncome += rendement;
            if (upper is null)
            {
                // Brackets after the open-ended one are never visited.
                break;
            }

            lower = (decimal)upper;
        }

        // The summed return is floored at zero, which matters when a mixed return rate is
        // negative.
        totalIncome = Math.Max(0m, totalIncome);

        return new Box3BracketResult(basis, freeAllowance, remaining, parts, totalIncome,
            Round(totalIncome * rates.Box3Rate.Value));
    }

    /// <summary>
    /// This calculation derives one effective return rate from the whole net assets and applies it
    /// only to the part above the allowance.
    /// </summary>
    private static Box3Result CategoryBox3(decimal bank, decimal other, decimal debts, TaxYearRates rates, int persons)
    {
        var freeDebts = rates.Box3DebtThreshold.Value * persons;
        var debt = Math.Max(0m, debts - freeDebts);
        var total = bank + other;
        var sharePos = total - debt;
        var benefits = Round(bank * rates.Box3ReturnBank.Value);
        var yieldDeclared = Round(other * rates.Box3ReturnOther.Value);
        var deductible = Round(debt * rates.Box3ReturnDebts.Value);
        var netYield = benefits + yieldDeclared - deductible;
        // With bank 100000 at 0.01, no other assets and no excess debt, the yield is 1000 and the
        // rate 0.01. An allowance of 50000 then leaves income of 500.
        var rate = sharePos > 0 ? netYield / sharePos : 0m;
        var freeAllowance = rates.Box3TaxFreeAllowance.Value * persons;
        var residual = Math.Max(0m, sharePos - freeAllowance);
        var income = Math.Max(0m, Round(residual * rate));
        var tax = Round(income * rates.Box3Rate.Value);
        return new Box3Result(bank, other, debts, freeDebts, debt, total, sharePos,
            benefits, yieldDeclared, deductible, netYield, rate, freeAllowance, residual, income, tax);
    }

    /// <summary>
    /// Drempel specifieke zorgkosten per drempelinkomen.
    /// </summary>
    public static decimal CareThreshold(decimal drempelinkomen, CareThreshold t)
    {
        // The threshold income falls into one of three tiers: a fixed amount, a percentage of the
        // whole income, or a high base plus a percentage of the excess over PercentageUpTo.
        if (drempelinkomen <= t.FixedUpTo)
        {
            return t.FixedAmount;
        }

        return drempelinkomen <= t.PercentageUpTo
            ? Round(drempelinkomen * t.Percentage)
            : Round(t.HighBase + (drempelinkomen - t.PercentageUpTo) * t.HighPercentage);
    }

    /// <summary>
    /// Drempel giften: het hoogste van het minimum en een percentage van het drempelinkomen.
    /// </summary>
    public static decimal GiftsThreshold(decimal drempelinkomen, TaxYearRates rates) =>
        Math.Max(rates.GiftsThresholdMinimum.Value, Round(Math.Max(0m, drempelinkomen) * rates.GiftsThresholdPercentage.Value));

    /// <summary>
    /// Box 1-marginaal tarief per <paramref name="income"/> uit de boxbanden.
    /// </summary>
    public static decimal MarginalRate(decimal income, TaxYearRates rates) =>
        rates.Box1.Value.First(b => b.UpTo is null || income <= b.UpTo).Rate;

    /// <summary>
    /// Box 1-belasting per <paramref name="income"/>.
    /// </summary>
    public static decimal Box1Tax(decimal income, TaxYearRates rates)
    {
        decimal tax = 0m;
        decimal lower = 0m;
        // The bands are read in order as ascending limits, and each one taxes the slice between
        // the previous limit and its own.
        foreach (var band in rates.Box1.Value)
        {
            if (income <= lower)
            {
                break;
            }

            // For example, a band up to 40000 at 0.37 followed by an open band at 0.495 taxes
            // 50000 as 14800 + 4950 = 19750.
            var upper = band.UpTo is null ? income : Math.Min(band.UpTo.Value, income);
            tax += (upper - lower) * band.Rate;
            lower = upper;
        }

        return Round(tax);
    }

    /// <summary>
    /// Algemene heffingskorting.
    /// </summary>
    public static decimal GeneralCredit(decimal income, TaxYearRates rates) =>
        Round(Math.Max(Math.Min(rates.GeneralCreditMinimum.Value, rates.GeneralCreditMax.Value),
            rates.GeneralCreditMax.Value - Math.Max(0m, income - rates.GeneralCreditPhaseOutFrom.Value)
                * rates.GeneralCreditPhaseOutRate.Value));

    /// <summary>
    /// Arbeidskorting uit de per-jaar banden.
    /// </summary>
    public static decimal LabourCredit(decimal income, TaxYearRates rates)
    {
        // Zero or negative income yields no labour credit.
        if (income <= 0)
        {
            return 0m;
        }

        // LastOrDefault picks the last band whose From is at or below the income, so the bands
        // must be listed in ascending From order.
        var band = rates.LabourCredit.Value.LastOrDefault(b => income >= b.From);
        // The band's base plus a rate times the excess over From is floored at zero, so a negative
        // phase-out rate cannot produce a negative credit.
        return band is null ? 0m : Round(Math.Max(0m, band.BaseAmount + band.Rate * (income - band.From)));
    }

    /// <summary>
    /// Afrondt op centen.
    /// </summary>
    public static decimal Round(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
