// Stand-in for the published sanctions lists: the EU consolidated financial sanctions list (CSV 1.1), the Dutch
// national terrorism list (.ods) and the government page that links the current .ods file.
// Files come from <data>/sanctions/: eu.csv and any *.ods a test or try writes there; the page lists the .ods files
// present. A missing file answers 404, as a moved list would.
public static class SanctionsRoutes
{
    public static void Map(WebApplication app, string dataDirectory)
    {
        var folder = Path.Combine(dataDirectory, "sanctions");

        app.MapGet("/sanctions/eu.csv", () => File(Path.Combine(folder, "eu.csv"), "text/csv"));

        app.MapGet("/sanctions/nl/{name}.ods", (string name) =>
            File(Path.Combine(folder, Path.GetFileName(name) + ".ods"), "application/vnd.oasis.opendocument.spreadsheet"));

        app.MapGet("/sanctions/nl/page", () =>
        {
            var links = Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.ods").Select(f => $"<li><a href=\"/sanctions/nl/{Uri.EscapeDataString(Path.GetFileName(f))}\">{Path.GetFileName(f)}</a></li>")
                : [];
            return Results.Content($"<html><body><h1>Nationale terrorismelijst</h1><ul>{string.Join("", links)}</ul></body></html>", "text/html");
        });
    }

    static IResult File(string path, string contentType) =>
        System.IO.File.Exists(path) ? Results.File(System.IO.File.ReadAllBytes(path), contentType) : Results.NotFound();
}
