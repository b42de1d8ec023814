// Stand-in for the NuGet flat container that PaddleOcrInstall downloads its pinned packages from
// (GET {id}/{version}/{id}.{version}.nupkg): answers with the file <data>/nuget/{id}.{version}.nupkg
// that a test or a try put there, and 404 otherwise. The portal still checks each file against its
// pinned SHA-256, so only the real packages install.
public static class NuGetPackageRoutes
{
    public static void Map(WebApplication app, string dataDirectory)
    {
        app.MapGet("/nuget/v3-flatcontainer/{id}/{version}/{file}", (string id, string version, string file) =>
        {
            var path = Path.Combine(dataDirectory, "nuget", Path.GetFileName(file));
            return file == $"{id}.{version}.nupkg" && File.Exists(path)
                ? Results.File(path, "application/octet-stream")
                : Results.NotFound();
        });
    }
}
