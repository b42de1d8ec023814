/*
 * Immutable records gather one year's inputs: a client, an optional partner, children and assets.
 * Most fields are nullable, so an unknown fact stays distinct from false or zero.
 */
using System;
using System.Collections.Generic;

namespace CustomerPortal.Services.Tax;

public sealed record AllowancePerson(
    Guid? Id,
    string? Name,
    DateOnly? Born,
    decimal? Income,
    decimal? LabourIncome,
    string? Nationality,
    string? Country)
{
    public bool? Insured { get; init; }
    public bool? LawfulResidence { get; init; }
    /// <summary>
    /// Defaults to an empty list, so readers need no null check.
    /// </summary>
    public IReadOnlyList<string> MissingResults { get; init; } = [];
    public AllowanceLabour? Labour { get; init; }
}

public sealed record AllowanceInput(
    int Year,
    AllowancePerson? Client,
    AllowancePerson? Partner,
    IReadOnlyList<AllowanceChild> Children,
    decimal? Assets)
{
    public bool AssetsIncomplete { get; init; }

    public bool? ChildBenefit { get; init; }

    public bool? ChildrenAtHome { get; init; }

    public int? IncomeYear { get; init; }
}
