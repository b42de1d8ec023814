// Part of the stand-in for the Dutch address registers (BAG API, PDOK Locatieserver) and WOZ-API.NL:
// the addresses they answer from, read from <data>/addresses.json, which a test or a try writes.
// Each entry: postcode ("1234AB"), huisnummer, huisletter, toevoeging, straat, woonplaats,
// nummeraanduidingId, verblijfsobjectId, oppervlakte, gebruiksdoelen, status, pandIds, bouwjaar,
// gemeentecode, gemeente, wozobjectnummer, grondoppervlakte and woz (a list of {peildatum, waarde}).
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class RegisteredAddress
{
    public string Postcode { get; set; } = "";
    public int Huisnummer { get; set; }
    public string? Huisletter { get; set; }
    public string? Toevoeging { get; set; }
    public string Straat { get; set; } = "";
    public string Woonplaats { get; set; } = "";
    public string? NummeraanduidingId { get; set; }
    public string? VerblijfsobjectId { get; set; }
    public int? Oppervlakte { get; set; }
    public List<string> Gebruiksdoelen { get; set; } = [];
    public string? Status { get; set; }
    public List<string> PandIds { get; set; } = [];
    public int? Bouwjaar { get; set; }
    public string? Gemeentecode { get; set; }
    public string? Gemeente { get; set; }
    public string? Wozobjectnummer { get; set; }
    public int? Grondoppervlakte { get; set; }
    public List<RegisteredWozValue> Woz { get; set; } = [];

    [JsonIgnore]
    public string NormalPostcode => Normal(Postcode);

    public static string Normal(string? postcode) => (postcode ?? "").Replace(" ", "").ToUpperInvariant();

    /// <summary>"12", "12A", "12-2" or "12A-2" as the portal writes a house number with its letter and addition.</summary>
    public string NumberText => Huisnummer + (Huisletter ?? "") + (string.IsNullOrEmpty(Toevoeging) ? "" : "-" + Toevoeging);
}

public sealed class RegisteredWozValue
{
    public string Peildatum { get; set; } = "";
    public long Waarde { get; set; }
}

public static class AddressRegister
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static List<RegisteredAddress> Read(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, "addresses.json");
        if (!File.Exists(path)) return [];
        return JsonSerializer.Deserialize<List<RegisteredAddress>>(File.ReadAllText(path), Options) ?? [];
    }
}
