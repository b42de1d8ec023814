using CustomerPortal.Data;
using CustomerPortal.Services.Companies;

namespace CustomerPortal.Services.Kvk;

/// <summary>Outcome of a KvK v2 call: a value, or a problem with an optional detail.</summary>
public sealed record KvkResult<T>(T? Value, KvkProblem Problem = KvkProblem.None, string? Detail = null)
{
    /// <summary>
    /// A None problem with a null Value is still not Ok, so callers may use Value without a null
    /// check.
    /// </summary>
    public bool Ok => Problem == KvkProblem.None && Value is not null;
}

/// <summary>
/// IsPostal defaults to false, so an address is treated as a visiting address unless marked
/// otherwise.
/// </summary>
public sealed record KvkAddress(
    string? Street,
    string? HouseNumber,
    string? Postcode,
    string? City,
    string? Country,
    string? FullText,
    bool    IsPostal = false);

/// <summary>
/// A company as returned by a KvK lookup: names, legal form, address, dates and activities.
/// </summary>
public sealed record KvkCompany
{
    public KvkCompany() { }

    /// <summary>
    /// This starts empty rather than null, so the property is never null even when the lookup set
    /// nothing.
    /// </summary>
    public string     KvkNumber             { get; init; } = "";
    public string?    Name                  { get; init; }
    public string?    StatutoryName         { get; init; }
    /// <summary>
    /// These lists start empty, so an omitted list reads as no entries rather than null.
    /// </summary>
    public List<string> TradeNames          { get; init; } = [];
    public string?    LegalFormText         { get; init; }
    /// <summary>The extended legal form text, which is more discriminating than the plain
    /// legal form.</summary>
    public string?    ExtendedLegalFormText { get; init; }
    public LegalForm? LegalForm             { get; init; }
    public KvkAddress? Address              { get; init; }
    public string?    MainVestigingsnummer  { get; init; }
    /// <summary>KvK's own "main trade name" for the main vestiging.</summary>
    public string?    MainTradeName         { get; init; }
    public int?       EmployeeCount         { get; init; }
    public DateOnly?  StartDate             { get; init; }
    public DateOnly?  RegistrationDate      { get; init; }
    public DateOnly?  EndDate               { get; init; }
    public List<SbiEntry> Activities        { get; init; } = [];
    public List<string>   Websites          { get; init; } = [];

    /// <summary>
    /// StartDate wins, and RegistrationDate is used only when no start date is known. Null when
    /// both are missing.
    /// </summary>
    public DateOnly? FoundedOn => StartDate ?? RegistrationDate;
}
