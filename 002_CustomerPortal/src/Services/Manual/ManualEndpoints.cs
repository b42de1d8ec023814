/*
 * Serves the manual over HTTP on three anonymous GET routes: the manual root, one named page, and
 * the embedded screenshots. A named request that contains a dot is handled as a file: either the
 * generated search-index script or an embedded asset. Any other name is looked up as a chapter and
 * rendered with portal-style links. ContentType supplies the MIME type for both the file and image
 * responses.
 */
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace CustomerPortal.Services.Manual;

/// <summary>
/// The manual at /handleiding.
/// </summary>
public static class ManualEndpoints
{
    public static void MapManualEndpoints(this IEndpointRouteBuilder app)
    {
        // With no name, Find returns the first chapter in sorted order, so the bare root shows
        // that chapter.
        app.MapGet("/handleiding", (HttpContext http) => Page(null, SignedIn(http))).AllowAnonymous();
        app.MapGet("/handleiding/{name}", (string name, HttpContext http) => Page(name, SignedIn(http))).AllowAnonymous();
        // This route has three segments, so it never competes with the two-segment {name} route.
        app.MapGet("/handleiding/afbeeldingen/{file}", (string file, HttpContext http) =>
        {
            byte[]? image = ManualLibrary.Embedded.Image(file);
            if (image == null)
                return Results.NotFound();
            // 86400 seconds is one day of caching.
            http.Response.Headers.CacheControl = "public, max-age=86400";
            return Results.Bytes(image, ContentType(file));
        }).AllowAnonymous();
    }

    /// <summary>
    /// The manual is reachable without signing in, so the page is told whether
    /// the visitor is signed in instead of presuming it.
    /// </summary>
    private static bool SignedIn(HttpContext http) => http.User.Identity?.IsAuthenticated ?? false;

    private static IResult Page(string? name, bool signedIn)
    {
        ManualLibrary library = ManualLibrary.Embedded;
        // Any name with a dot takes this branch, so a chapter whose slug contains a dot cannot be
        // reached here.
        if (name is not null && name.Contains('.'))
        {
            if (name == "zoekindex.js")
                return Results.Text(ManualPage.SearchIndexScript(library, ManualLinkStyle.Portal),
                    "text/javascript; charset=utf-8", Encoding.UTF8);
            byte[]? asset = library.Asset(name);
            return asset == null ? Results.NotFound() : Results.Bytes(asset, ContentType(name));
        }
        // Find matches slugs without regard to case, and an unknown slug yields 404.
        ManualChapter? chapter = library.Find(name);
        return chapter == null
            ? Results.NotFound()
            : Results.Content(ManualPage.Render(library, chapter, ManualLinkStyle.Portal, signedIn), "text/html; charset=utf-8", Encoding.UTF8);
    }

    /// <summary>
    /// Lower-casing makes "Shot.PNG" resolve to ".png", and "a.JPEG" to "image/jpeg". An unknown or
    /// missing extension falls back to "application/octet-stream".
    /// </summary>
    public static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".svg" => "image/svg+xml",
        ".css" => "text/css; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        _ => "application/octet-stream",
    };
}
