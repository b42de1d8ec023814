using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;

namespace CustomerPortal.Services.Branding;

/// <summary>Serves the brand's stylesheet and images to the browser, publicly (like the favicon).</summary>
public static class BrandingEndpoints
{
    public static void MapBrandingEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/branding").AllowAnonymous();

        group.MapGet("/theme.css", async (BrandingCache cache, HttpContext http) =>
        {
            Brand brand = await cache.GetAsync(http.RequestAborted);
            // Only a valid style in the query makes this a preview; anything else falls through to
            // the saved, cacheable stylesheet.
            BrandPalette? preview = PreviewPalette(http.Request.Query);
            if (preview is not null)
            {
                // A preview reflects unsaved query values, so it must never be cached under the
                // theme address.
                http.Response.Headers.CacheControl = "no-store";
                return Results.Text(BrandTheme.Css(preview, brand.Settings.Font), "text/css; charset=utf-8");
            }

            SetCaching(http, brand);
            return Results.Text(brand.Css, "text/css; charset=utf-8");
        });

        // Sample CSS for the settings page's live previews - it sets only the colour variables of the page's
        // .style-mini-* rules.
        group.MapGet("/styles.css", async (BrandingCache cache, HttpContext http) =>
        {
            Brand brand = await cache.GetAsync(http.RequestAborted);
            http.Response.Headers.CacheControl = "no-cache";
            return Results.Text(MiniPreviewCss(brand.Settings), "text/css; charset=utf-8");
        });

        group.MapGet("/logo", async (BrandingCache cache, HttpContext http) =>
        {
            Brand brand = await cache.GetAsync(http.RequestAborted);
            return Image(brand, brand.Logo, http);
        });

        group.MapGet("/favicon", async (BrandingCache cache, HttpContext http) =>
        {
            Brand brand = await cache.GetAsync(http.RequestAborted);
            return Image(brand, brand.Favicon, http);
        });
    }

    /// <summary>Any standard can be shown on the settings page without saving; custom shows what is in those boxes.</summary>
    public static BrandPalette? PreviewPalette(IQueryCollection query)
    {
        // Enum.TryParse also accepts numbers such as "7" or "0", so numeric input is refused here
        // even when it maps to a defined style.
        if (!Enum.TryParse<BrandStyle>(query["style"].ToString(), out var style) || !Enum.IsDefined(style)
            || int.TryParse(query["style"].ToString(), out _))
        {
            return null;
        }

        if (style != BrandStyle.Custom)
        {
            // A standard style ignores the colour boxes and uses its own palette.
            return BrandStyles.Get(style);
        }

        var settings = new BrandingSettings { Style = BrandStyle.Custom };
        // Each missing or malformed colour keeps the BrandingSettings default, so a partial query
        // still yields a full palette.
        settings.PrimaryColor = Hex("primary") ?? settings.PrimaryColor;
        settings.HeaderBackground = Hex("header") ?? settings.HeaderBackground;
        settings.HeaderText = Hex("headerText") ?? settings.HeaderText;
        settings.PageBackground = Hex("page") ?? settings.PageBackground;
        return BrandStyles.Resolve(settings);

        // A CSS colour, accepted only in the plain hex form the settings page itself uses.
        string? Hex(string key)
        {
            string value = query[key].ToString();
            // Lower-cased to match what Normalize stores, so previews and saved output render the
            // same text.
            return Regex.IsMatch(value, BrandingSettings.ColorPattern) ? value.ToLowerInvariant() : null;
        }
    }

    /// <summary>Tiny previews of the admin's choice and every standard, using the page's own .style-mini-* curves.</summary>
    public static string MiniPreviewCss(BrandingSettings saved)
    {
        var css = new StringBuilder();
        // Forcing Custom keeps the admin's own colours even when a standard is saved, so the
        // "custom" preview always shows the boxes.
        var chosen = BrandStyles.Resolve(new BrandingSettings
        {
            Style = BrandStyle.Custom,
            PrimaryColor = saved.PrimaryColor,
            HeaderBackground = saved.HeaderBackground,
            HeaderText = saved.HeaderText,
            PageBackground = saved.PageBackground
        });
        // Appending last means the admin's palette gets the .style-mini-custom rule alongside one
        // rule per standard.
        foreach (BrandPalette palette in BrandStyles.All.Append(chosen))
        {
            css.Append($".style-mini-{palette.Style.ToString().ToLowerInvariant()} {{ ").Append(MiniVariables(palette)).Append("}\n");
        }

        return css.ToString();
    }

    /// <summary>
    /// How a palette maps onto .style-mini-card's variables. The link is the main colour unless it doesn't read on the
    /// page, then a readable variant; the page is tinted with the main colour - or, on a curated style, with the accent.
    /// </summary>
    public static string MiniVariables(BrandPalette p) =>
        $"--mini-primary: {p.Primary}; --mini-primary-text: {BrandTheme.TextOn(p.Primary)}; --mini-header: {p.HeaderBackground}; " +
        $"--mini-header-text: {p.HeaderText}; --mini-page: {BrandTheme.Mix(p.PageBackground, p.Curated ? p.Accent : p.Primary, .1)}; " +
        $"--mini-link: {BrandTheme.Readable(BrandTheme.Readable(p.Primary, p.PageBackground), "#ffffff")}; --mini-badge: {p.Success ?? "#198754"}; " +
        $"--mini-accent: {p.Accent}; ";

    private static IResult Image(Brand brand, BrandImage? image, HttpContext http)
    {
        // Without that image there is nothing to cache, so no caching header is set.
        if (image is null) return Results.NotFound();
        SetCaching(http, brand);
        return Results.Bytes(image.Content, image.ContentType);
    }

    /// <summary>Versioned URLs are cached for a year; others stay strictly per-request so uploads show up at once.</summary>
    private static void SetCaching(HttpContext http, Brand brand) =>
        http.Response.Headers.CacheControl =
            (string?)http.Request.Query["v"] == brand.Version ? "public, max-age=31536000, immutable" : "no-cache";
}
