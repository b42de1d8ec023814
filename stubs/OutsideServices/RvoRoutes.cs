// Stand-in for the RVO.nl open data list of subsidies and financing schemes
// (api/v1/opendata/subsidies), served in pages of 20 from <data>/rvo-schemes.json: a JSON list of
// schemes as RvoOpenData reads them (id, title, url, intro, type, sectors, targets, subjects, tags,
// countries, created, changed, status, opensOn, closesOn).
using System.Text.Json;

public static class RvoRoutes
{
    public const int PageSize = 20;

    public static void Map(WebApplication app, string dataDirectory)
    {
        app.MapGet("/rvo/api/v1/opendata/subsidies", (int? page) =>
        {
            var path = Path.Combine(dataDirectory, "rvo-schemes.json");
            var all = File.Exists(path) ? JsonSerializer.Deserialize<List<JsonElement>>(File.ReadAllText(path)) ?? [] : [];
            return Results.Json(all.Skip(Math.Max(0, page ?? 0) * PageSize).Take(PageSize).ToList());
        });
    }
}
