// Stand-in for the Kadaster BAG API Individuele Bevragingen (v2): the routes BagApi calls
// (adressen, nummeraanduidingen, verblijfsobjecten, panden), answered from <data>/addresses.json.
// The X-Api-Key must be one of the lines of <data>/bag-keys.txt; otherwise the answer is 401.
public static class BagRoutes
{
    public static void Map(WebApplication app, string dataDirectory)
    {
        var bag = app.MapGroup("/bag/lvbag/individuelebevragingen/v2");
        bag.AddEndpointFilter(async (context, next) =>
        {
            var key = context.HttpContext.Request.Headers["X-Api-Key"].ToString();
            var keysFile = Path.Combine(dataDirectory, "bag-keys.txt");
            var keys = File.Exists(keysFile) ? File.ReadAllLines(keysFile).Select(k => k.Trim()).Where(k => k.Length > 0).ToHashSet() : [];
            return key.Length > 0 && keys.Contains(key) ? await next(context) : Results.StatusCode(401);
        });

        bag.MapGet("/adressen", (string? postcode, int? huisnummer, string? huisletter, string? huisnummertoevoeging) =>
        {
            var found = AddressRegister.Read(dataDirectory).Where(a => a.NormalPostcode == RegisteredAddress.Normal(postcode)
                && a.Huisnummer == huisnummer
                && string.Equals(a.Huisletter ?? "", huisletter ?? "", StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Toevoeging ?? "", huisnummertoevoeging ?? "", StringComparison.OrdinalIgnoreCase));
            return Results.Json(new
            {
                _embedded = new
                {
                    adressen = found.Select(a => new
                    {
                        openbareRuimteNaam = a.Straat, korteNaam = a.Straat, huisnummer = a.Huisnummer,
                        huisletter = a.Huisletter, huisnummertoevoeging = a.Toevoeging, postcode = a.NormalPostcode,
                        woonplaatsNaam = a.Woonplaats, nummeraanduidingIdentificatie = a.NummeraanduidingId,
                        adresseerbaarObjectIdentificatie = a.VerblijfsobjectId, pandIdentificaties = a.PandIds,
                    }).ToList(),
                },
            });
        });

        // The status is always "Naamgeving uitgegeven" in this stub, whereas the real BAG API
        // gives each nummeraanduiding its own recorded status.
        bag.MapGet("/nummeraanduidingen/{id}", (string id) =>
            AddressRegister.Read(dataDirectory).FirstOrDefault(a => a.NummeraanduidingId == id) is { } a
                ? Results.Json(new { nummeraanduiding = new { identificatie = id, status = "Naamgeving uitgegeven", postcode = a.NormalPostcode, huisnummer = a.Huisnummer } })
                : Results.NotFound());

        bag.MapGet("/verblijfsobjecten/{id}", (string id) =>
            AddressRegister.Read(dataDirectory).FirstOrDefault(a => a.VerblijfsobjectId == id) is { } a
                ? Results.Json(new { verblijfsobject = new { identificatie = id, oppervlakte = a.Oppervlakte, gebruiksdoelen = a.Gebruiksdoelen, status = a.Status ?? "Verblijfsobject in gebruik" } })
                : Results.NotFound());

        // The pand status is always "Pand in gebruik" in this stub, whereas the real BAG API
        // reports each pand's recorded status.
        bag.MapGet("/panden/{id}", (string id) =>
            AddressRegister.Read(dataDirectory).FirstOrDefault(a => a.PandIds.Contains(id)) is { } a
                ? Results.Json(new { pand = new { identificatie = id, oorspronkelijkBouwjaar = a.Bouwjaar?.ToString(), status = "Pand in gebruik" } })
                : Results.NotFound());
    }
}
