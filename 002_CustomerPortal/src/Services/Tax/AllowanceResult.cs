/*
 * Holds the outcome of an allowance estimate: one result per allowance, with its amount and the
 * notes behind it, gathered into a check for a year alongside the tax-service documents used. The
 * check's derived properties filter or test its results and documents rather than storing extra
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CustomerPortal.Services.Tax
{
    public sealed record AllowanceResult(
        AllowanceKind Kind,
        AllowanceOutcome Outcome,
        decimal? Amount,
        IReadOnlyList<AllowanceNote> Missing,
        IReadOnlyList<AllowanceNote> Reasons,
        IReadOnlyList<AllowanceNote> Assumptions)
    {
        public Guid? PersonId { get; init; }
        public string? PersonName { get; init; }
        public AllowanceLabour Labour { get; init; }
        public decimal? LabourMinimum { get; init; }
        public bool LabourIncomplete { get; init; }

        public IReadOnlyList<string> UnverifiedRules { get; init; } = Array.Empty<string>();
        /// <summary>
        /// True as soon as any rule key is listed; the empty default keeps it false.
        /// </summary>
        public bool AmountUnverified => UnverifiedRules.Count > 0;

        public bool Covered { get; init; }

        /// <summary>
        /// Only a Likely outcome not already covered counts as a hint; Hints gathers these.
        /// </summary>
        public bool IsHint => Outcome == AllowanceOutcome.Likely && !Covered;
    }

    public sealed record AllowanceCheck(int Year, IReadOnlyList<AllowanceResult> Results)
    {
        public int? IncomeYear { get; init; }
        public bool Corporate { get; init; }
        public IReadOnlyList<AllowanceDocument> Documents { get; init; } = Array.Empty<AllowanceDocument>();

        public IEnumerable<AllowanceResult> Hints => Results.Where(r => r.IsHint);
        public IEnumerable<AllowanceResult> Incomplete => Results.Where(r => r.Outcome == AllowanceOutcome.Incomplete);
        /// <summary>
        /// False when every result is NoRules, and also when Results is empty.
        /// </summary>
        public bool HasRules => Results.Any(r => r.Outcome != AllowanceOutcome.NoRules);
        /// <summary>
        /// Exact, case-sensitive match on the document type.
        /// </summary>
        public bool HasRecovery => Documents.Any(d => d.Type == "allowance-recovery");
    }

    // One tax-service document that fed the check, its type and what it gives the allowances
    public sealed record AllowanceDocument(TaxSource Source, string Type, string Allowance);
}
