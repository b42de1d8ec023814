using static CustomerPortal.Services.Tax.TaxCalculator;

namespace CustomerPortal.Services.Tax;

/// <summary>
/// Eligibility and amount for the three allowances the portal estimates:
/// income-dependent combination credit (IACK),
/// health-care allowance (zorgtoeslag) and child budget (kindgebonden budget).
/// </summary>
public static class AllowanceRules
{
    // EU/EEA + Swiss nationals may live and work in the Netherlands regardless
    // of the residence permit flag; everyone else needs the "lawful
    // residence" statement.
    private static readonly HashSet<string> FreeMovement = new(StringComparer.OrdinalIgnoreCase) { "NL", "BE", "BG", "CY", "DK", "DE", "EE", "FI", "FR", "GR", "HU", "IE", "IT", "HR", "LV", "LT", "LU", "MT", "AT", "PL", "PT", "RO", "SI", "SK", "ES", "CZ", "SE", "IS", "LI", "NO", "CH" };

    public static AllowanceCheck Check(AllowanceInput input, TaxYearRates rates)
    {
        // Order matters: the client's combination credit comes first, then the partner's with the
        // roles swapped, then health care and child budget.
        var results = new List<AllowanceResult>
        {
            Iack(input, input.Client, input.Partner, rates),
        };
        var partner = input.Partner;
        if (partner is not null)
            results.Add(Iack(input, partner, input.Client, rates));
        results.Add(HealthCare(input, rates));
        results.Add(ChildBudget(input, rates));
        return new AllowanceCheck(input.Year, results) { IncomeYear = input.IncomeYear };
    }

    #region Helpers

    // Ages are compared at 1 January.
    private static DateOnly Jan1(int year) => new(year, 1, 1);

    /// <summary>Age in whole years on a date.</summary>
    public static int Age(DateOnly born, DateOnly on)
        => on.Year - born.Year - (on < born.AddYears(on.Year - born.Year) ? 1 : 0);

    /// <summary>
    /// Any refusal reason outweighs missing information. The amount and the unverified rule keys
    /// are kept only for an eligible result; otherwise they come back null and empty.
    /// </summary>
    private static AllowanceResult Result(
        AllowanceKind kind,
        List<AllowanceNote> missing,
        List<AllowanceNote> reasons,
        List<AllowanceNote> assumptions,
        decimal? amount,
        IEnumerable<string>? unverified = null) => new(
            kind,
            reasons.Count > 0 ? AllowanceOutcome.Unlikely
                : missing.Count > 0 ? AllowanceOutcome.Incomplete
                : AllowanceOutcome.Likely,
            reasons.Count > 0 || missing.Count > 0 ? null : amount,
            missing,
            reasons,
            assumptions)
    { UnverifiedRules = reasons.Count > 0 || missing.Count > 0 ? [] : [.. (unverified ?? []).Distinct()] };
    private static AllowanceResult NoRules(AllowanceKind kind, AllowancePerson? person = null) => new(
        kind, AllowanceOutcome.NoRules, null, [], [], [])
    {
        PersonId = person?.Id,
        PersonName = person?.Name,
    };

    private static IEnumerable<string> Unverified(TaxYearRates rates, params string[] keys)
        => keys.Where(k =>
        {
            var rule = TaxRules.Find(k);
            return rule is not null && rule.Check(rates) == RateCheck.Unverified;
        });

    // A person's figures come from a business-income result. Those results are
    // still missing for the listed businesses, so flag the estimate as possibly
    // incomplete. The note is keyed by company, so a person with two businesses
    // is flagged once per one.
    private static bool MissingResults(AllowanceInput input, AllowancePerson person, List<AllowanceNote> missing)
    {
        // Pending results are reported against the income year when one is set, else against the
        // tax year.
        var year = input.IncomeYear ?? input.Year;
        var fell = false;
        foreach (var company in person.MissingResults)
        {
            fell = true;
            // A person's checks can run more than once against the same list, for example once as
            // the person and once as the partner. Deduplicating by company keeps one note per
            // business.
            if (!missing.Any(m => m.Code == "business-result" && Equals(m.Args[0], company)))
                missing.Add(new AllowanceNote("business-result", company, year));
        }
        return fell;
    }

    #endregion

    #region Combination credit (IACK)

    /// <summary>
    /// The income-dependent combination credit: a rate of the labour income
    /// above the minimum income, up to a ceiling, with a separate rate and
    /// ceiling for people who have reached the AOW age. With a partner only
    /// the lower earner qualifies.
    /// </summary>
    public static AllowanceResult Iack(AllowanceInput input, AllowancePerson person, AllowancePerson? other, TaxYearRates rates)
    {
        if (rates is null || !rates.HasIack)
            return NoRules(AllowanceKind.CombinationCredit, person);

        int y = input.Year;
        var missing = new List<AllowanceNote>();
        var reasons = new List<AllowanceNote>();
        var assumptions = new List<AllowanceNote>();

        // A child born on or after 1 January (y - 12) and no later than
        // 1 July of the year. An unknown birth date on some other child
        // is flagged on its own, not as "no child under 12".
        DateOnly youngestBirth = Jan1(y - 12);
        // A child born after 1 July of the year does not count as a qualifying child.
        DateOnly lastBirth = new(y, 7, 1);
        var underTwelve = input.Children
            .Where(c => c.Born is { } b && b >= youngestBirth && b <= lastBirth).ToList();
        var unknown = input.Children.Where(c => c.Born is null).ToList();
        // An unknown birth date only blocks the result when no known child qualifies. A known
        // child under 12 makes the other children's dates irrelevant.
        if (underTwelve.Count == 0)
        {
            if (unknown.Count > 0)
                missing.AddRange(unknown.Select(c => new AllowanceNote("child-birth-date", c.Name)));
            else
                reasons.Add(new AllowanceNote("no-child-under-12", y - 13));
        }
        // Only an explicit "no" refuses. An unknown answer is assumed true, and is noted only when
        // a qualifying child exists.
        if (input.ChildrenAtHome == false)
            reasons.Add(new AllowanceNote("children-not-at-home"));
        else if (underTwelve.Count > 0)
            assumptions.Add(input.ChildrenAtHome == true
                ? new AllowanceNote("children-at-home-confirmed")
                : new AllowanceNote("children-at-home-assumed"));

        decimal minIncome = rates.IackMinIncome!.Value;
        bool incomplete = MissingResults(input, person, missing);
        decimal labour;
        if (person.LabourIncome is { } labourIncome)
        {
            labour = labourIncome;
            // Labour income must be strictly above the minimum. The test is skipped while business
            // results are pending, because the figure may still grow.
            if (!incomplete && labour <= minIncome)
                reasons.Add(new AllowanceNote("labour-income-too-low", minIncome));
        }
        else
        {
            if (!incomplete)
                missing.Add(new AllowanceNote("labour-income", person.Name));
            // Zero only keeps the calculation running. The missing note makes Result drop the
            // amount.
            labour = 0m;
        }

        // With a partner the credit goes to the person who earns less – when
        // both earn the same, to the older one.
        if (other is not null && !MissingResults(input, other, missing))
        {
            if (other.LabourIncome is not { } otherLabour)
            {
                missing.Add(new AllowanceNote("partner-labour-income", other.Name));
            }
            else
            {
                // person.LabourIncome is nullable here. When it is unknown, both lifted
                // comparisons are false and no partner reason is added.
                if (!incomplete && otherLabour < person.LabourIncome)
                    reasons.Add(new AllowanceNote("partner-earns-less", other.Name));
                else if (!incomplete && otherLabour == person.LabourIncome)
                {
                    if (person.Born is { } thisBorn && other.Born is { } otherBorn)
                    {
                        // A later birth date means a younger person, so the credit goes to the
                        // partner.
                        if (thisBorn > otherBorn)
                            reasons.Add(new AllowanceNote("partner-older", other.Name));
                    }
                    else
                        missing.Add(new AllowanceNote("birth-date", person.Born is null ? person.Name : other.Name));
                }
            }
        }

        bool aow = false;
        if (person.Born is not { } born)
        {
            // The tie-break may already have added a birth-date note. This check avoids a second
            // one.
            if (!missing.Any(m => m.Code == "birth-date"))
                missing.Add(new AllowanceNote("birth-date", person.Name));
        }
        else
        {
            // AOW age reached by the start of the year -> AOW rate; reaching
            // it later in the year stays at the base rate.
            DateOnly aowAge = born.AddMonths(TaxEstimator.AowAgeMonths(y));
            // Only an AOW age reached on or before 1 January gives the AOW rate and cap. If it
            // falls on, say, 2 February of the year, the base rate applies and "aow-during-year"
            // is noted.
            aow = aowAge <= Jan1(y);
            if (!aow && aowAge <= new DateOnly(y, 12, 31))
                assumptions.Add(new AllowanceNote("aow-during-year"));
        }
        if (input.IncomeYear is { } incomeYear)
            assumptions.Add(new AllowanceNote("income-of-year", incomeYear));

        decimal rate = aow ? rates.IackRateAow!.Value : rates.IackRate!.Value;
        decimal cap = aow ? rates.IackMaxAow!.Value : rates.IackMax!.Value;
        // Example: labour 30,000, minimum 6,000 and rate 0.1 give Round(24,000 × 0.1) = 2,400,
        // then limited to the cap. Labour at or below the minimum gives 0.
        decimal? amount = Math.Min(cap, Round(Math.Max(0m, labour - minIncome) * rate));
        // Only the rate and cap keys actually used (AOW or base) are checked for verification.
        var unverified = Unverified(rates, "credits-iack-min-income", aow ? "credits-iack-rate-aow" : "credits-iack-rate", aow ? "credits-iack-max-aow" : "credits-iack-max");
        return Result(AllowanceKind.CombinationCredit, missing, reasons, assumptions, amount, unverified)
            with
        {
            PersonId = person.Id,
            PersonName = person.Name,
            Labour = person.Labour,
            LabourMinimum = minIncome,
            LabourIncomplete = incomplete,
        };
    }

    #endregion

    #region Income test and shared conditions

    /// <summary>
    /// Combined income of the client and the partner.
    /// Null when it cannot be determined (missing figures or pending
    /// business results).
    /// </summary>
    private static decimal? Income(AllowanceInput input, List<AllowanceNote> missing, List<AllowanceNote> assumptions)
    {
        // Pending business results suppress the plain "income" note, since the income figure is
        // then expected to change.
        bool incomplete = MissingResults(input, input.Client, missing);
        if (input.Client.Income is null && !incomplete)
            missing.Add(new AllowanceNote("income", input.Client.Name));
        // For the partner, pending results take the place of the "partner-income" note; the two
        // are never both added.
        if (input.Partner is { } partnerWithoutResults && MissingResults(input, partnerWithoutResults, missing))
            incomplete = true;
        else if (input.Partner is { Income: null } partner)
            missing.Add(new AllowanceNote("partner-income", partner.Name));
        if (input.Partner is null)
            assumptions.Add(new AllowanceNote("no-partner-assumed"));
        if (input.IncomeYear is { } year)
            assumptions.Add(new AllowanceNote("income-of-year", year));

        // Null when either person's income is unknown or results are pending. A single person's
        // income stands alone.
        return !incomplete && input.Client.Income is { } own && (input.Partner is null || input.Partner.Income is not null)
            ? own + (input.Partner?.Income ?? 0m)
            : null;
    }

    /// <summary>
    /// Lawful residence of the client and the partner: it must be confirmed,
    /// or the person must be a national of a free-movement country
    /// (EU/EEA + Switzerland). Without a known nationality it is assumed for
    /// someone living in the Netherlands; otherwise residence cannot be
    /// determined.
    /// </summary>
    private static void Residence(AllowanceInput input, List<AllowanceNote> missing, List<AllowanceNote> reasons, List<AllowanceNote> assumptions)
    {
        // A null partner is filtered out, so only people actually present are checked.
        foreach (AllowancePerson person in new[] { input.Client, input.Partner }.OfType<AllowancePerson>())
        {
            // Notes carry an empty string when the person has no Id.
            string id = person.Id?.ToString() ?? "";
            if (person.LawfulResidence is false)
                reasons.Add(new AllowanceNote("no-lawful-residence", person.Name, id));
            else if (person.LawfulResidence is true)
                assumptions.Add(new AllowanceNote("residence-confirmed", person.Name, id));
            else if (string.Equals(person.Nationality, "NL", StringComparison.OrdinalIgnoreCase))
            {
                // NL national: fine, no flag needed.
            }
            else if (person.Nationality is { Length: > 0 } nat && FreeMovement.Contains(nat))
                assumptions.Add(new AllowanceNote("residence-eu", person.Name, id));
            else if (person.Nationality is null or "" && (person.Country is null || string.Equals(person.Country, "NL", StringComparison.OrdinalIgnoreCase)))
                assumptions.Add(new AllowanceNote("residence-assumed", person.Name, id));
            else
                missing.Add(new AllowanceNote("residence", person.Name, id));
        }
    }

    /// <summary>Assets test: a fixed limit for a single person or a couple.</summary>
    private static void Assets(AllowanceInput input, TaxYearRates rates, List<AllowanceNote> missing, List<AllowanceNote> reasons)
    {
        // The limit depends only on whether a partner is present.
        decimal allowance = input.Partner is null ? rates.AllowanceAssetsSingle!.Value : rates.AllowanceAssetsPartner!.Value;
        if (input.Assets is not { } assets)
            missing.Add(new AllowanceNote("assets", input.Year));
        else if (assets > allowance)
            reasons.Add(new AllowanceNote("assets-too-high", allowance));
        else if (input.AssetsIncomplete)
            missing.Add(new AllowanceNote("assets-incomplete", input.Year));
    }

    #endregion

    #region Health-care allowance (zorgtoeslag)

    /// <summary>
    /// Estimate of the health-care allowance: the standard premium (twice for
    /// a couple) less a norm premium that grows with the income above the
    /// threshold. Requires age 18 by the end of the year, health insurance,
    /// lawful residence, the assets test and a known income.
    /// </summary>
    public static AllowanceResult HealthCare(AllowanceInput input, TaxYearRates rates)
    {
        if (rates is null || !rates.HasHealthAllowance)
            return NoRules(AllowanceKind.HealthCare);

        var missing = new List<AllowanceNote>();
        var reasons = new List<AllowanceNote>();
        var assumptions = new List<AllowanceNote>();

        if (input.Client.Born is not { } born)
        {
            missing.Add(new AllowanceNote("birth-date", input.Client.Name));
        }
        else if (born.AddYears(18) > new DateOnly(input.Year, 12, 31))
        {
            reasons.Add(new AllowanceNote("under-18", input.Client.Name));
        }
        string clientId = input.Client.Id?.ToString() ?? "";
        if (input.Client.Insured is false)
            reasons.Add(new AllowanceNote("not-insured", input.Client.Name, clientId));
        else if (input.Client.Insured is true)
            assumptions.Add(new AllowanceNote("insured-confirmed", input.Client.Name, clientId));
        else if (input.Client.Country is null || string.Equals(input.Client.Country, "NL", StringComparison.OrdinalIgnoreCase))
            assumptions.Add(new AllowanceNote("insured-assumed", input.Client.Name, clientId));
        else
            missing.Add(new AllowanceNote("health-insurance", input.Client.Name, clientId));

        Residence(input, missing, reasons, assumptions);
        Assets(input, rates, missing, reasons);
        decimal? income = Income(input, missing, assumptions);

        decimal? amount = null;
        if (income is { } gross)
        {
            amount = HealthAmount(gross, input.Partner is not null, rates);
            // An estimate below the minimum payout becomes a refusal, and the note carries the
            // income ceiling from MaxIncome.
            if (amount < rates.AllowanceMinimum!.Value)
                reasons.Add(new AllowanceNote("income-too-high", MaxIncome(input.Partner is not null, rates)));
        }

        var unverified = Unverified(rates, "allowance-threshold-income", "allowance-health-premium",
            input.Partner is null ? "allowance-health-norm-single" : "allowance-health-norm-partner",
            "allowance-health-norm-rate");
        return Result(AllowanceKind.HealthCare, missing, reasons, assumptions, amount, unverified);
    }

    /// <summary>Health-care allowance for a known income.</summary>
    public static decimal HealthAmount(decimal income, bool partner, TaxYearRates rates)
    {
        decimal threshold = rates.AllowanceThresholdIncome!.Value;
        // The norm premium is a fixed share of the threshold plus a rate on the income above it.
        // Income below the threshold adds nothing.
        decimal norm = (partner ? rates.HealthNormPartner!.Value : rates.HealthNormSingle!.Value) * threshold
                     + rates.HealthNormRate!.Value * Math.Max(0m, income - threshold);
        // Example: premium 1,500 single, norm share 0.02 of threshold 40,000 (800), rate 0.1 on
        // 5,000 above it (500), gives 1,500 − 1,300 = 200. The result is never negative.
        return Math.Max(0m, Round((partner ? 2m : 1m) * rates.HealthStandardPremium!.Value - norm));
    }

    /// <summary>Highest income at which the health-care allowance still reaches the minimum amount.</summary>
    public static decimal MaxIncome(bool partner, TaxYearRates rates)
    {
        decimal threshold = rates.AllowanceThresholdIncome!.Value;
        decimal rate = rates.HealthNormRate!.Value;
        // A zero or negative rate would divide by zero or give no ceiling, so 0 is returned.
        if (rate <= 0m) return 0m;
        decimal fullAllowance = (partner ? 2m : 1m) * rates.HealthStandardPremium!.Value
                              - (partner ? rates.HealthNormPartner!.Value : rates.HealthNormSingle!.Value) * threshold
                              - rates.AllowanceMinimum!.Value;
        // Solves the norm formula for the income where the allowance equals the minimum. Example:
        // 1,500 − 800 − 30 = 670 over rate 0.1 gives 40,000 + 6,700 = 46,700, rounded down.
        return Math.Floor(threshold + Math.Max(0m, fullAllowance) / rate);
    }

    #endregion

    #region Child budget (kindgebonden budget)

    /// <summary>
    /// Estimate of the child budget: an amount per child under 18, with
    /// supplements from the age of 12 and 16, plus a single-parent supplement
    /// when there is no partner; reduced by a rate of the income above the
    /// threshold (raised for a couple).
    /// </summary>
    public static AllowanceResult ChildBudget(AllowanceInput input, TaxYearRates rates)
    {
        if (rates is null || !rates.HasChildBudget)
            return NoRules(AllowanceKind.ChildBudget);

        var missing = new List<AllowanceNote>();
        var reasons = new List<AllowanceNote>();
        var assumptions = new List<AllowanceNote>();

        var underEighteen = input.Children
            .Where(c => c.Born is { } b && b <= new DateOnly(input.Year, 12, 31) && b.AddYears(18) > Jan1(input.Year))
            .ToList();
        // Unknown birth dates matter only when no child is known to qualify.
        if (underEighteen.Count == 0)
        {
            var unknown = input.Children.Where(c => c.Born is null).ToList();
            if (unknown.Count > 0)
                missing.AddRange(unknown.Where(c => c.Born is null)
                    .Select(c => new AllowanceNote("child-birth-date", c.Name)));
            else
                reasons.Add(new AllowanceNote("no-child-under-18"));
        }
        // Only an explicit "no" on child benefit refuses.
        if (input.ChildBenefit is false)
            reasons.Add(new AllowanceNote("no-child-benefit"));
        else if (underEighteen.Count > 0)
            assumptions.Add(input.ChildBenefit is true
                ? new AllowanceNote("child-benefit-confirmed")
                : new AllowanceNote("child-benefit-assumed"));

        Residence(input, missing, reasons, assumptions);
        Assets(input, rates, missing, reasons);
        decimal? income = Income(input, missing, assumptions);

        decimal? amount = null;
        // Without a qualifying child there is no amount, even with a known income.
        if (income is { } gross && underEighteen.Count > 0)
        {
            amount = ChildBudgetAmount(underEighteen, gross, input.Partner is not null, input.Year, rates);
            if (amount < rates.AllowanceMinimum!.Value)
                reasons.Add(new AllowanceNote("income-too-high-child"));
        }

        var unverified = Unverified(rates, "allowance-threshold-income", "allowance-child-per-child", "allowance-child-12", "allowance-child-16",
            input.Partner is null ? "allowance-child-single-parent" : "allowance-child-partner-extra", "allowance-child-rate");
        return Result(AllowanceKind.ChildBudget, missing, reasons, assumptions, amount, unverified);
    }

    /// <summary>Child budget for a known income.</summary>
    public static decimal ChildBudgetAmount(IReadOnlyList<AllowanceChild> children, decimal income, bool partner, int year, TaxYearRates rates)
    {
        // Sum per month: each child under 18 born before the month adds the
        // base amount, plus the age-12 or age-16 supplement once past that
        // age; without a partner the single-parent supplement is added for
        // each month with such a child.
        decimal total = 0m;
        int months = 0;
        for (int m = 1; m <= 12; m++)
        {
            DateOnly monthStart = new(year, m, 1);
            bool inMonth = false;
            foreach (var child in children)
            {
                // The child must be born before the month starts, so the birth month itself does
                // not count. The month that starts on or after the 18th birthday is excluded.
                if (child.Born is not { } b || b >= monthStart || b.AddYears(18) <= monthStart) continue;
                inMonth = true;
                // The age-16 supplement replaces the age-12 one. Each applies from the first month
                // that starts after that birthday.
                total += rates.ChildBudgetPerChild!.Value
                       + (b.AddYears(12) < monthStart ? (b.AddYears(16) < monthStart ? rates.ChildBudget16!.Value : rates.ChildBudget12!.Value) : 0m);
            }
            // A month counts once however many children it has, so the single-parent supplement is
            // paid per month, not per child.
            if (inMonth) months++;
        }
        if (!partner)
            total += rates.ChildBudgetSingleParent!.Value * months;

        decimal monthly = total / 12m;
        // For a couple the threshold is raised by the partner extra before the income reduction
        // applies.
        decimal threshold = rates.AllowanceThresholdIncome!.Value + (partner ? rates.ChildBudgetPartnerExtra!.Value : 0m);
        decimal deduction = rates.ChildBudgetRate!.Value * Math.Max(0m, income - threshold);
        // Rounded and floored at zero, so a high income gives 0 and never a negative budget.
        return Math.Max(0m, Round(monthly - deduction));
    }

    #endregion
}
