/*
 * Immutable records hold company search hits, a company's branch list and a single branch profile.
 * KvkBranchProfile defaults its strings to empty and Websites to a new list, so those stay
 * non-null when left unset.
 */
using System;
using System.Collections.Generic;

namespace CustomerPortal.Services.Kvk;

/// <summary>
/// Postcode, HouseNumber and Active are optional; when omitted they are null, null and true.
/// </summary>
public sealed record KvkSearchResult(
    string KvkNumber,
    string Name,
    string Type,
    string Street,
    string City,
    string Vestigingsnummer,
    string? Postcode = null,
    string? HouseNumber = null,
    bool Active = true
);

public sealed record KvkBranch(
    string Vestigingsnummer,
    string Name,
    bool IsMain,
    bool IsCommercial,
    string AddressText,
    bool AddressHidden
);

/// <summary>
/// Total is kept apart from Branches, and nothing here ties it to Branches.Count.
/// </summary>
public sealed record KvkBranchList(
    string KvkNumber,
    int Total,
    List<KvkBranch> Branches
);

public sealed record KvkBranchProfile
{
    public string Vestigingsnummer { get; init; } = "";
    public string KvkNumber { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsMain { get; init; }
    public KvkAddress Address { get; init; } = default;
    public List<string> Websites { get; init; } = new();
    /// <summary>
    /// Stays null when not set.
    /// </summary>
    public DateOnly? EndDate { get; init; }
}
