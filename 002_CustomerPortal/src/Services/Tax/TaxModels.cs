using System;
using System.Collections.Generic;

namespace CustomerPortal.Services.Tax;

/// <summary>One legal entity's distribution-account share for one person.</summary>
public sealed record ProfitShare(Guid CompanyId, string Company, Guid? PersonId, string Person, decimal Percent, decimal? Amount, bool? Hours, bool Starter)
{
    /// <summary>True when the share has a known amount.</summary>
    public bool ResultKnown => Amount is not null;
}

/// <summary>Income from enterprise for one entrepreneur: profit, deductions and the taxable amount,
/// together with the profit shares it was built from.</summary>
public sealed record EntrepreneurIncome(decimal Profit, bool? Hours, bool Starter, decimal SelfEmployed, decimal StarterDeduction, decimal MkbRate, decimal Mkb, decimal Taxable)
{
    /// <summary>
    /// Defaults to an empty list so a record built without shares never yields null; readers can
    /// enumerate it without a check. Being an init property outside the positional parameters, it
    /// does not feature in the deconstructor.
    /// </summary>
    public IReadOnlyList<ProfitShare> Shares { get; init; } = Array.Empty<ProfitShare>();
}

/// <summary>Corporate income tax estimate over a low and a high rate band.</summary>
public sealed record VpbEstimate(decimal Result, decimal Taxable, decimal LowPart, decimal LowRate, decimal HighPart, decimal HighRate, decimal Tax);
