// Stand-in for WOZ-API.NL: the credits check and the lookups by address, nummeraanduiding and
// adresseerbaar object that WozClient makes, answered from <data>/addresses.json.
// The X-Api-Key must be a key of <data>/woz-keys.json ({"key": credits}); each answered lookup
// costs one credit, written back to that file, and none left gives 402.
using System.Text.Json;

public static class WozRoutes
{
    private static readonly object Gate = new();

    public static void Map(WebApplication app, string dataDirectory)
    {
        var keysPath = Path.Combine(dataDirectory, "woz-keys.json");
        Dictionary<string, long> Keys() => File.Exists(keysPath)
            ? JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(keysPath)) ?? [] : [];

        // Null when the key is known and a credit was spent (or, for the credits check, none was needed).
        IResult? Charge(HttpRequest request, bool spend)
        {
            lock (Gate)
            {
                var key = request.Headers["X-Api-Key"].ToString();
                var keys = Keys();
                if (key.Length == 0 || !keys.TryGetValue(key, out var credits))
                    return Results.Json(new { code = "401", fout = "Ongeldige API-sleutel" }, statusCode: 401);
                if (!spend) return null;
                if (credits <= 0)
                    return Results.Json(new { code = "402", fout = "Geen credits meer" }, statusCode: 402);
                keys[key] = credits - 1;
                File.WriteAllText(keysPath, JsonSerializer.Serialize(keys));
                return null;
            }
        }

        IResult Answer(HttpRequest request, RegisteredAddress? a)
        {
            if (Charge(request, spend: a != null) is { } refused) return refused;
            if (a == null) return Results.Json(new { code = "404", fout = "Adres niet gevonden" }, statusCode: 404);
            return Results.Json(new
            {
                adres = $"{a.Straat} {a.NumberText}, {a.NormalPostcode} {a.Woonplaats}",
                bag = new
                {
                    straatnaam = a.Straat, huisnummer = a.Huisnummer, postcode = a.NormalPostcode, woonplaatsnaam = a.Woonplaats,
                    nummeraanduidingId = a.NummeraanduidingId, bouwjaar = a.Bouwjaar, oppervlakte = a.Oppervlakte,
                    gebruiksdoelen = a.Gebruiksdoelen,
                },
                wozObject = new { wozobjectnummer = a.Wozobjectnummer, grondoppervlakte = a.Grondoppervlakte },
                wozWaardes = a.Woz.Select(w => new { peildatum = w.Peildatum, vastgesteldeWaarde = w.Waarde }).ToList(),
                subsidietoets = a.Gemeente == null ? null : new { gemeente = new { code = a.Gemeentecode, naam = a.Gemeente } },
            });
        }

        app.MapGet("/woz/Api/Credits", (HttpRequest request) =>
            Charge(request, spend: false) ?? Results.Json(new { credits = Keys()[request.Headers["X-Api-Key"].ToString()] }));

        app.MapGet("/woz/Api/Nummeraanduiding/{id}", (HttpRequest request, string id) =>
            Answer(request, AddressRegister.Read(dataDirectory).FirstOrDefault(a => a.NummeraanduidingId == id)));

        app.MapGet("/woz/Api/AdresseerbaarObject/{id}", (HttpRequest request, string id) =>
            Answer(request, AddressRegister.Read(dataDirectory).FirstOrDefault(a => a.VerblijfsobjectId == id)));

        // adres is "<postcode> <number>" as WozQuery.AddressText writes it.
        app.MapGet("/woz/Api/Adres", (HttpRequest request, string? adres) =>
        {
            var parts = (adres ?? "").Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length < 2)
                return Results.Json(new { code = "400", fout = "Adres onvolledig" }, statusCode: 400);
            var hit = AddressRegister.Read(dataDirectory).FirstOrDefault(a => a.NormalPostcode == RegisteredAddress.Normal(parts[0])
                && string.Equals(a.NumberText, parts[1], StringComparison.OrdinalIgnoreCase));
            return Answer(request, hit);
        });
    }
}
