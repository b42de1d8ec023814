/*
 * Defines immutable records for showing a Box 3 calculation: a flat result of amounts, an optional
 * bracket breakdown, and one part per bracket. The bracket result replaces record equality so that
 * two breakdowns with the same parts count as equal.
 */
using System;
using System.Linq;

namespace CustomerPortal.Services.Tax;

/// <summary>
/// Flat display record of a Box 3 calculation, with an optional per-bracket breakdown.
/// </summary>
public sealed record Box3Result(
    decimal Bank,
    decimal Other,
    decimal Debts,
    decimal DebtThreshold,
    decimal DebtsCounted,
    decimal Assets,
    decimal ReturnBase,
    decimal ReturnBank,
    decimal ReturnOther,
    decimal ReturnDebts,
    decimal TotalReturn,
    decimal ReturnShare,
    decimal TaxFree,
    decimal Grondslag,
    decimal Income,
    decimal Tax
)
{
    public Box3BracketResult Brackets { get; init; }
    public decimal? CategoryTax { get; init; }
    public bool CategoryUsed { get; init; }
}

public sealed record Box3BracketPart(
    decimal? UpTo,
    decimal Amount,
    decimal SavingsShare,
    decimal Rate,
    decimal Return
);

public sealed record Box3BracketResult(
    decimal ReturnBase,
    decimal TaxFree,
    decimal Grondslag,
    System.Collections.Generic.IReadOnlyList<Box3BracketPart> Parts,
    decimal Income,
    decimal Tax
)
{
    /// <summary>
    /// Default record equality would compare the Parts list by reference, so this compares the
    /// parts element by element and in order with SequenceEqual.
    /// </summary>
    public bool Equals(Box3BracketResult? other) =>
        other is not null
        && ReturnBase == other.ReturnBase
        && TaxFree == other.TaxFree
        && Grondslag == other.Grondslag
        && Income == other.Income
        && Tax == other.Tax
        && Parts.SequenceEqual(other.Parts);

    /// <summary>
    /// Only Parts.Count goes into the hash, which stays consistent with Equals because equal
    /// sequences always have equal counts.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(ReturnBase, TaxFree, Grondslag, Parts.Count, Income, Tax);
}
