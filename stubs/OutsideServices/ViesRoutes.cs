// Stand-in for the EU VIES VAT number check (REST API, ms/{country}/vat/{number}): a number is
// valid when <data>/vat-numbers.json lists it. Each entry: countryCode, vatNumber, name, address.
using System.Text.Json;

public static class ViesRoutes
{
    private sealed record VatEntry(string CountryCode, string VatNumber, string? Name, string? Address);

    public static void Map(WebApplication app, string dataDirectory)
    {
        app.MapGet("/vies/ms/{country}/vat/{number}", (string country, string number) =>
        {
            var path = Path.Combine(dataDirectory, "vat-numbers.json");
            var entries = File.Exists(path)
                ? JsonSerializer.Deserialize<List<VatEntry>>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? []
                : [];
            // A listed number may be written with or without its country prefix.
            string Bare(VatEntry e)
            {
                var n = e.VatNumber.Replace(" ", "");
                return n.StartsWith(e.CountryCode, StringComparison.OrdinalIgnoreCase) ? n[e.CountryCode.Length..] : n;
            }
            var hit = entries.FirstOrDefault(e => string.Equals(e.CountryCode, country, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Bare(e), number, StringComparison.OrdinalIgnoreCase));
            return Results.Json(new
            {
                isValid = hit != null,
                requestDate = DateTimeOffset.UtcNow.ToString("O"),
                userError = hit != null ? "VALID" : "INVALID",
                name = hit?.Name ?? "---",
                address = hit?.Address ?? "---",
                vatNumber = number,
                countryCode = country.ToUpperInvariant(),
            });
        });
    }
}
