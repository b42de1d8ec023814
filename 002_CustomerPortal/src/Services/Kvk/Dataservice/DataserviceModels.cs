/*
 * Records that hold address, activity-code, contact and branch data, where a branch groups two
 * optional addresses, a contact record and an activity list, and an address builds its own display
 * text from its parts.
 */
namespace CustomerPortal.Services.Kvk.Dataservice;

public sealed record KvkDsAddress
{
    public string? Street { get; init; }
    public string? HouseNumber { get; init; }
    public string? HouseLetter { get; init; }
    public string? Addition { get; init; }
    public string? PostBox { get; init; }
    public string? Postcode { get; init; }
    public string? City { get; init; }
    public string? Country { get; init; }
    public string? CountryText { get; init; }
    public string? FullText { get; init; }
    public bool Shielded { get; init; }
    public bool Foreign { get; init; }
    /// <summary>
    /// Null when there is no house number; a null letter adds nothing, and an addition starting
    /// with a digit is joined by a dash, otherwise by a space: "12","a","3" gives "12a-3", while
    /// "12","a","bis" gives "12a bis".
    /// </summary>
    public string? HouseNumberText => HouseNumber != null
        ? HouseNumber + HouseLetter + (Addition is { Length: > 0 } ? (char.IsDigit(Addition[0]) ? "-" : " ") + Addition : "")
        : null;

    /// <summary>
    /// FullText wins when present; otherwise the non-blank parts are joined with single spaces, so
    /// missing parts leave no double gaps.
    /// </summary>
    public string Text => FullText ?? string.Join(" ", new[] { Street, HouseNumberText, Postcode, City }
        .Where(x => !string.IsNullOrWhiteSpace(x)));
}

public sealed record KvkDsSbi(string Code, string Text, bool IsMain);

public sealed record KvkDsContact(
    List<string> Phones,
    List<string> Faxes,
    List<string> Emails,
    List<string> Domains)
{
    /// <summary>
    /// One shared instance, used as the branch default so Contact is non-null when no contact data
    /// is given.
    /// </summary>
    public static readonly KvkDsContact Empty = new(new(), new(), new(), new());
}

public sealed record KvkDsBranch
{
    public string? Vestigingsnummer { get; init; }
    public bool IsMain { get; init; }
    public bool Commercial { get; init; }
    public string? FirstTradeName { get; init; }
    public List<string> TradeNames { get; init; } = new();
    public KvkDsAddress? VisitingAddress { get; init; }
    public KvkDsAddress? PostalAddress { get; init; }
    public KvkDsContact Contact { get; init; } = KvkDsContact.Empty;
    public string? ActivityText { get; init; }
    public List<KvkDsSbi> Activities { get; init; } = new();
    /// <summary>
    /// These counts, flags and dates have setters, so they can still change after the record is
    /// created, unlike the init-only members above.
    /// </summary>
    public int? FullTime { get; set; }
    public int? PartTime { get; set; }
    public int? Employees { get; set; }
    public bool? Exports { get; set; }
    public bool? Imports { get; set; }
    public KvkDate? Since { get; set; }
    public KvkDate? Until { get; set; }
}
