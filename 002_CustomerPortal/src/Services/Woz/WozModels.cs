/*
 * Records holding WOZ valuation data for one object, each with an address, responsible
 * municipality and a list of dated valuations, with JSON-ignored derived properties for display
 * and ordering.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace CustomerPortal.Services.Woz;

public sealed record WozWaarde
{
    public long? VastgesteldeWaarde { get; init; }
    public DateOnly? Waardepeildatum { get; init; }
    public bool? IndicatieBezwaarBeroep { get; init; }

    /// <summary>Gemeente delivers a waardepeildatum one year in advance, so a row whose peildatum is 2024-01-01 is the 2025 fiscal-year valuation. Convention: belastingjaar = peildatum.year + 1.</summary>
    [JsonIgnore]
    public int? TaxYear => Waardepeildatum is { } pd ? pd.Year + 1 : null;
}

public sealed record WozAanduiding
{
    public string? Straat { get; init; }
    public int? Huisnummer { get; init; }
    public string? Huisletter { get; init; }
    public string? Huisnummertoevoeging { get; init; }
    public string? Postcode { get; init; }
    public string? Woonplaats { get; init; }
    public string? Locatieomschrijving { get; init; }
    public string? NummeraanduidingIdentificatie { get; init; }

    /// <summary>
    /// Builds "street number+letter addition, postcode place", skipping empty parts and the comma
    /// when either half is empty; Straat S, Huisnummer 12, Huisletter A and Postcode P give "S 12A,
    /// P"; Locatieomschrijving is never used.
    /// </summary>
    [JsonIgnore]
    public string Text => string.Join(", ",
        new[]
        {
            string.Join(" ", new[] { Straat, (Huisnummer?.ToString(CultureInfo.InvariantCulture) ?? "") + Huisletter, Huisnummertoevoeging }.Where(s => !string.IsNullOrEmpty(s))),
            string.Join(" ", new[] { Postcode, Woonplaats }.Where(s => !string.IsNullOrEmpty(s)))
        }.Where(s => s.Length > 0));
}

public sealed record WozWaardetabel(string? Code, string? Omschrijving);

public sealed record WozObject
{
    public string? Identificatie { get; init; }
    public WozAanduiding? Aanduiding { get; init; }
    public int? Grondoppervlakte { get; init; }
    public WozWaardetabel? VerantwoordelijkeGemeente { get; init; }
    public int? Bouwjaar { get; init; }
    public int? Oppervlakte { get; init; }
    public List<string>? Gebruiksdoelen { get; init; }
    public List<WozWaarde>? Waarden { get; init; }

    /// <summary>
    /// Null Waarden yields an empty sequence, and valuations without a Waardepeildatum sort last
    /// because null compares lowest.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<WozWaarde> WaardenNewestFirst => (Waarden ?? []).OrderByDescending(w => w.Waardepeildatum);
}
