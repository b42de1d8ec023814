// Stand-in for the licensor's servers: the status file (CPS1) and the price file (prijs.ini) that
// the portal reads once a day. A licence server is never rebuilt: this stand-in always refuses,
// so the portal's own handling of an unreachable licensor (offline window, no prices) runs.
public static class LicensorRoutes
{
    public static void Map(WebApplication app, string dataDirectory)
    {
        app.MapGet("/licensor/status", () => Results.StatusCode(StatusCodes.Status403Forbidden));
        app.MapGet("/licensor/prijs.ini", () => Results.StatusCode(StatusCodes.Status403Forbidden));
    }
}
