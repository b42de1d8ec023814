// Stands in for the published list of portal versions that the update check reads once a day
// (Updates:ListUrl). GET /updates/list.json serves <data>/updates/list.json, which a test or a try
// writes; without that file the list is not there (404), as when the server is down.
public static class UpdateListRoutes
{
    public static void Map(WebApplication app, string dataDirectory)
    {
        app.MapGet("/updates/list.json", () =>
        {
            var file = Path.Combine(dataDirectory, "updates", "list.json");
            return File.Exists(file) ? Results.Text(File.ReadAllText(file), "application/json") : Results.NotFound();
        });
    }
}
