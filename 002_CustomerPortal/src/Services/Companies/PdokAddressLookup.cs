namespace CustomerPortal.Services.Companies;

using System.Globalization;
using System.Text.Json;

// Addresslookup by PDOK for Netherlands - free service that anyone can use that takes a postcode and street number and returns the address. No API key required.
// Used for filling in the address of a company or person.
public class PdokAddressLookup(IHttpClientFactory httpFactory, ILogger<PdokAddressLookup> logger) : IAddressLookup
{
    public const string HttpClientName = "pdok-locatieserver";

    public const string BaseAddress = "https://api.pdok.nl/bzk/locatieserver/search/v3_1/";

    public async Task<FoundAddress?> FindAsync(string postcode, string houseNumber, CancellationToken ct)
    {
        // The postcode is normalized and stripped of its space so it can be compared with the
        // postcode PDOK returns, which Read also strips. When it does not normalize, the lookup
        // stops with null.
        var code = DutchNumbers.NormalizePostcode(postcode, "NL")?.Replace(" ", "");
        var number = houseNumber.Trim();

        // Avoid fetching too many invalid address, 12 should be enough for any real look up 
        if (code == null || number.Length == 0 || number.Length > 12 || !char.IsAsciiDigit(number[0]))
        {
            // The house number has to start with a digit and be at most 12 characters, so input
            // that can never match is rejected before any request goes out.
            return null;
        }

        try
        {
            var client = httpFactory.CreateClient(HttpClientName);

            // Only one address-type document is asked for (rows=1, type:adres), and only the
            // fields Read uses, so postcode-level or street-level hits are not returned.
            var address =
                $"free?q={Uri.EscapeDataString(code + " " + number)}&fq={Uri.EscapeDataString("type:adres")}&rows=1"
                + $"&fl={Uri.EscapeDataString("straatnaam,huisnummer,huisletter,huisnummertoevoeging,postcode,woonplaatsnaam")}";

            using var response = await client.GetAsync(address, ct);

            if (!response.IsSuccessStatusCode)
            {
                logger.LogInformation("PDOK answered {Status} for an address lookup", (int)response.StatusCode);
                return null;
            }

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));

            // The normalized code is passed on so that Read can throw away a hit for a different
            // postcode.
            return Read(document.RootElement, code);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Only the exception type is logged, not the postcode or house number. Network,
            // timeout and bad-JSON failures all come back as null, the same as "not found".
            logger.LogInformation("Address lookup failed: {Error}", exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Read one record of the zoekresultaat. docs[0] is addres with the number
    ///    in the postcode in question. If there is none (it's postcode level or not found
    ///    for PDOK) -> null.
    /// </summary>
    public static FoundAddress? Read(JsonElement root, string postcode)
    {
        if (!root.TryGetProperty("response", out var response)
            || !response.TryGetProperty("docs", out var docs)
            || docs.GetArrayLength() == 0)
        {
            return null;
        }

        var document = docs[0];
        var street = Text(document, "straatnaam");
        var city = Text(document, "woonplaatsnaam");

        // This is a check to make sure that the zoekresultaat actually matches the person's request. 
        var found = Text(document, "postcode")?.Replace(" ", "");
        // A hit without a street or city, or one whose postcode differs from the one asked for
        // (ignoring case), counts as no address.
        if (street == null || city == null
                           || !string.Equals(found, postcode, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // huisnummer may come as a JSON number or a string, and both are accepted. If it is
        // missing, the number starts empty.
        var number = document.TryGetProperty("huisnummer", out var value)
            ? value.ValueKind == JsonValueKind.Number ? value.GetInt32().ToString(CultureInfo.InvariantCulture) : value.GetString() ?? ""
            : "";
        // Letter and addition are put together as e.g. 12 + "A" + "-" + "2" = "12A-2". When one is
        // missing it adds nothing.
        number += Text(document, "huisletter");
        var addition = Text(document, "huisnummertoevoeging");
        if (addition != null)
        {
            number = number + "-" + addition;
        }

        // PDOK only ever has the 6-character postcode - the client shows it with the space
        //    like the rest of the portal.
        return new FoundAddress(street, number, postcode[..4] + " " + postcode[4..], city);
    }

    private static string? Text(JsonElement document, string name) =>
        document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() is {Length: > 0} text ? text : null : null;
}
