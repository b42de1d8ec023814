// Stand-in for the PDOK Locatieserver (search v3_1, "free"): the address lookup that
// PdokAddressLookup makes, answered from <data>/addresses.json.
public static class PdokRoutes
{
    public static void Map(WebApplication app, string dataDirectory)
    {
        app.MapGet("/pdok/bzk/locatieserver/search/v3_1/free", (string? q, int? rows) =>
        {
            // q is "<postcode> <house number>", the number as the portal writes it (12, 12A, 12-2).
            var parts = (q ?? "").Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var postcode = parts.Length > 0 ? RegisteredAddress.Normal(parts[0]) : "";
            var number = parts.Length > 1 ? parts[1].Replace(" ", "") : "";
            var all = AddressRegister.Read(dataDirectory).Where(a => a.NormalPostcode == postcode).ToList();
            var docs = all.Where(a => string.Equals(a.NumberText, number, StringComparison.OrdinalIgnoreCase))
                .Concat(all.Where(a => a.Huisnummer.ToString() == number))
                .Distinct().Take(Math.Max(1, rows ?? 10))
                .Select(a => new
                {
                    type = "adres", straatnaam = a.Straat, huisnummer = a.Huisnummer, huisletter = a.Huisletter,
                    huisnummertoevoeging = a.Toevoeging, postcode = a.NormalPostcode, woonplaatsnaam = a.Woonplaats,
                }).ToList();
            return Results.Json(new { response = new { numFound = docs.Count, start = 0, docs } });
        });
    }
}
