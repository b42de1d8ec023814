// Stand-in for the KVK API (Zoeken v2, Basisprofiel v1, Vestigingen, Vestigingsprofiel v1), for both its
// environments (/kvk/api/ and /kvk/test/api/). Answers are computed from <data>/kvk/register.json: a list of
// basisprofiel documents as KVK writes them (kvkNummer, naam, statutaireNaam, handelsnamen, sbiActiviteiten,
// _embedded.hoofdvestiging / eigenaar) with an optional "vestigingen" list of vestigingsprofielen (each with
// vestigingsnummer, eersteHandelsnaam, indHoofdvestiging, indCommercieleVestiging, adressen).
// Every call needs the "apikey" header to equal <data>/kvk/apikey.txt; otherwise 401, as KVK answers.
using System.Text.Json.Nodes;

public static class KvkRoutes
{
    public static void Map(WebApplication app, string dataDirectory)
    {
        foreach (var prefix in new[] { "/kvk/api", "/kvk/test/api" })
        {
            app.MapGet(prefix + "/v1/basisprofielen/{number}", (HttpRequest request, string number) =>
                Answer(request, dataDirectory, register => Company(register, number) is { } c ? Results.Json(Without(c, "vestigingen")) : NotFound()));
            app.MapGet(prefix + "/v1/basisprofielen/{number}/vestigingen", (HttpRequest request, string number) =>
                Answer(request, dataDirectory, register =>
                {
                    if (Company(register, number) is not { } c) return NotFound();
                    var list = Branches(c).Select(b => new JsonObject
                    {
                        ["vestigingsnummer"] = b["vestigingsnummer"]?.DeepClone(),
                        ["eersteHandelsnaam"] = b["eersteHandelsnaam"]?.DeepClone(),
                        ["indHoofdvestiging"] = b["indHoofdvestiging"]?.DeepClone(),
                        ["indCommercieleVestiging"] = b["indCommercieleVestiging"]?.DeepClone(),
                        ["volledigAdres"] = Visiting(b)?["volledigAdres"]?.DeepClone(),
                    }).ToList();
                    return Results.Json(new { kvkNummer = number, totaalAantalVestigingen = list.Count, vestigingen = list });
                }));
            app.MapGet(prefix + "/v1/vestigingsprofielen/{number}", (HttpRequest request, string number) =>
                Answer(request, dataDirectory, register => register.SelectMany(Branches)
                    .FirstOrDefault(b => (string?)b["vestigingsnummer"] == number) is { } b ? Results.Json(b) : NotFound()));
            app.MapGet(prefix + "/v2/zoeken", (HttpRequest request) =>
                Answer(request, dataDirectory, register =>
                {
                    string? Q(string key) => request.Query[key].FirstOrDefault() is { Length: > 0 } v ? v : null;
                    var rows = new List<JsonObject>();
                    foreach (var c in register)
                    {
                        var names = new[] { (string?)c["naam"], (string?)c["statutaireNaam"] }
                            .Concat((c["handelsnamen"] as JsonArray ?? []).Select(n => (string?)n?["naam"])).OfType<string>().ToList();
                        var main = c["_embedded"]?["hoofdvestiging"] as JsonObject;
                        var address = main is null ? null : Visiting(main);
                        if (Q("kvkNummer") is { } kvk && (string?)c["kvkNummer"] != kvk) continue;
                        if (Q("naam") is { } naam && !names.Any(n => n.Contains(naam, StringComparison.OrdinalIgnoreCase))) continue;
                        if (Q("plaats") is { } plaats && !string.Equals((string?)address?["plaats"], plaats, StringComparison.OrdinalIgnoreCase)) continue;
                        if (Q("postcode") is { } postcode && !string.Equals(((string?)address?["postcode"])?.Replace(" ", ""), postcode, StringComparison.OrdinalIgnoreCase)) continue;
                        if (Q("huisnummer") is { } number && address?["huisnummer"]?.ToString() != number) continue;
                        rows.Add(new JsonObject
                        {
                            ["kvkNummer"] = (string?)c["kvkNummer"],
                            ["vestigingsnummer"] = main?["vestigingsnummer"]?.DeepClone(),
                            ["naam"] = names.FirstOrDefault(),
                            ["type"] = main is null ? "rechtspersoon" : "hoofdvestiging",
                            ["adres"] = address is null ? null : new JsonObject
                            {
                                ["binnenlandsAdres"] = new JsonObject
                                {
                                    ["straatnaam"] = address["straatnaam"]?.DeepClone(),
                                    ["huisnummer"] = address["huisnummer"]?.DeepClone(),
                                    ["huisletter"] = address["huisletter"]?.DeepClone(),
                                    ["postcode"] = address["postcode"]?.DeepClone(),
                                    ["plaats"] = address["plaats"]?.DeepClone(),
                                },
                            },
                        });
                    }
                    // This stub ignores the pagina and resultatenPerPagina query parameters and
                    // always answers page 1 with every match at once, whereas KVK's Zoeken v2
                    // splits its results into pages, ten per page unless resultatenPerPagina asks
                    // for another number.
                    return rows.Count == 0 ? NotFound() : Results.Json(new { pagina = 1, resultatenPerPagina = rows.Count, totaal = rows.Count, resultaten = rows });
                }));
        }
    }

    private static IResult Answer(HttpRequest request, string dataDirectory, Func<List<JsonObject>, IResult> answer)
    {
        var keyFile = Path.Combine(dataDirectory, "kvk", "apikey.txt");
        var key = File.Exists(keyFile) ? File.ReadAllText(keyFile).Trim() : null;
        if (key is null || request.Headers["apikey"].ToString() != key)
            return Results.Json(new { fout = new[] { new { code = "IPD0001", omschrijving = "De API-key is ongeldig." } } }, statusCode: 401);
        var path = Path.Combine(dataDirectory, "kvk", "register.json");
        var register = File.Exists(path) ? (JsonNode.Parse(File.ReadAllText(path)) as JsonArray ?? []).OfType<JsonObject>().ToList() : [];
        return answer(register);
    }

    private static JsonObject? Company(List<JsonObject> register, string number) =>
        register.FirstOrDefault(c => (string?)c["kvkNummer"] == number);

    /// <summary>The company's branches: its main branch and the listed others, each once.</summary>
    private static IEnumerable<JsonObject> Branches(JsonObject company)
    {
        var all = new List<JsonObject>();
        if (company["_embedded"]?["hoofdvestiging"] is JsonObject main) all.Add(main);
        foreach (var b in (company["vestigingen"] as JsonArray ?? []).OfType<JsonObject>())
            if (!all.Any(a => (string?)a["vestigingsnummer"] == (string?)b["vestigingsnummer"])) all.Add(b);
        return all;
    }

    private static JsonObject? Visiting(JsonObject branch) =>
        (branch["adressen"] as JsonArray ?? []).OfType<JsonObject>().OrderBy(a => (string?)a["type"] == "bezoekadres" ? 0 : 1).FirstOrDefault();

    private static JsonObject Without(JsonObject company, string key)
    {
        var copy = (JsonObject)company.DeepClone();
        copy.Remove(key);
        return copy;
    }

    private static IResult NotFound() =>
        Results.Json(new { fout = new[] { new { code = "IPD0004", omschrijving = "Het kvkNummer is niet gevonden." } } }, statusCode: 404);
}
