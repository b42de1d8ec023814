/*
 * Holds one company's fields read from a KvK extract, set only at initialisation, with unknown
 * values left null and list fields starting empty. FoundedOn returns one founding date with its
 * Dutch label, chosen by fixed precedence, or null when no date is set.
 */
namespace CustomerPortal.Services.Persons;

public sealed record KvkExtractCompany
{
    public string? StatutoryName { get; init; }
    public string? Name { get; init; }
    public List<string> TradeNames { get; init; } = [];
    public string? Rsin { get; init; }
    public string? LegalFormText { get; init; }
    public string? Seat { get; init; }
    /// <summary>
    /// First choice for FoundedOn, so a deed date and a start date both set yield the deed date and
    /// its deed label.
    /// </summary>
    public DateOnly? DeedDate { get; init; }
    public DateOnly? FoundedDate { get; init; }
    public DateOnly? StartDate { get; init; }
    public DateOnly? FirstRegistration { get; init; }
    /// <summary>
    /// Last fallback for FoundedOn, used only when the four dates above are all null.
    /// </summary>
    public DateOnly? EstablishedDate { get; init; }
    public string? AuthorisedCapital { get; init; }
    public string? IssuedCapital { get; init; }
    public string? PaidUpCapital { get; init; }
    public List<Companies.SbiEntry> Activities { get; init; } = [];
    public string? ActivityText { get; init; }
    public int? Employees { get; init; }
    public KvkExtractAddress? VisitingAddress { get; init; }
    public KvkExtractAddress? PostalAddress { get; init; }
    public string? Phone { get; init; }
    public string? Email { get; init; }
    public string? Website { get; init; }

    /// <summary>Oprichtingsdatum — deed date preferred, then founded/start/first-registration.</summary>
    public (DateOnly Date, string Label)? FoundedOn =>
        DeedDate is { } d ? (d, "Datum akte van oprichting")
        : FoundedDate is { } f ? (f, "Datum oprichting")
        : StartDate is { } s ? (s, "Startdatum onderneming")
        : FirstRegistration is { } r ? (r, "Eerste inschrijving handelsregister")
        : EstablishedDate is { } e ? (e, "Datum vestiging")
        : null;
}
