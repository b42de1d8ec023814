using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using CustomerPortal.Data;

namespace CustomerPortal.Services.Localization;

/// <summary>
/// Welke taal het portaal toont — per verzoek.
///
/// <list type="number">
///   <item><description>
///     iemand die is ingelogd, ziet <em>zijn</em> taal
///     (<see cref="UserLanguageProvider"/>);
///   </description></item>
///   <item><description>
///     anders de taal uit het cookie;
///   </description></item>
///   <item><description>
///     anders de taal van de browser (<see cref="BrowserLanguageProvider"/>);
///   </description></item>
///   <item><description>
///     en anders de default van de portal
///     (<see cref="DefaultLanguageProvider"/>).
///   </description></item>
/// </list>
/// </summary>
public static class RequestLanguage
{
    /// <summary>
    /// De verzoeken die geen portaaltekst tonen: de statische bestanden en de
    /// health-endpoints.
    /// </summary>
    private static readonly PathString[] NoTextPaths =
    [
        new("/lib"), new("/css"), new("/js"), new("/branding"),
        new("/favicon.ico"), new("/CustomerPortal.styles.css"), new("/health")
    ];

    /// <summary>
    /// Toont het verzoek portaaltekst? Zo nee, dan slaan de gebruikers- en de
    /// defaultprovider het verzoek over.
    /// </summary>
    public static bool ShowsText(HttpContext ctx) =>
        !NoTextPaths.Any(p => ctx.Request.Path.StartsWithSegments(p));

    /// <summary>
    /// Het resultaat van een provider voor de gegeven taal.
    /// </summary>
    public static ProviderCultureResult Result(string language) =>
        new(Languages.Culture(language).Name);

    /// <summary>
    /// De talen van het portaal en de volgorde waarin ze het verzoek bekijken.
    /// </summary>
    public static void Configure(RequestLocalizationOptions o, string defaultLanguage)
    {
        var cultures = new[] { Languages.DutchCulture, Languages.EnglishCulture };

        o.DefaultRequestCulture = new RequestCulture(Languages.Culture(defaultLanguage));
        // The default provider answers every text request. This static default therefore only
        // applies to the skipped paths, or when every provider returns null.
        o.SupportedCultures = cultures;
        o.SupportedUICultures = cultures;

        // Eerst de taal van een ingelogde gebruiker, dan het cookie, dan de
        // browser, en tot slot de default van de portal.
        o.RequestCultureProviders =
        [
            new UserLanguageProvider(),
            new CookieRequestCultureProvider { CookieName = Languages.CookieName },
            new BrowserLanguageProvider(),
            new DefaultLanguageProvider()
        ];
    }
}

/// <summary>
/// De door de gebruiker gekozen taal — zijn <c>AppUser.Language</c>. Alleen
/// voor <em>ingelogde</em> verzoeken.
/// </summary>
public sealed class UserLanguageProvider : RequestCultureProvider
{
    public override async Task<ProviderCultureResult?> DetermineProviderCultureResult(HttpContext ctx)
    {
        // Anonymous and static requests return before any database query.
        if (ctx.User.Identity?.IsAuthenticated != true || !RequestLanguage.ShowsText(ctx))
            return null;

        // A NameIdentifier that is not a Guid falls through to the cookie.
        if (!Guid.TryParse(ctx.User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
            return null;

        var db = ctx.RequestServices.GetRequiredService<AppDbContext>();
        // This reads only the Language column, without tracking. A missing user gives null.
        var language = await db.Users.AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => u.Language)
            .SingleOrDefaultAsync(ctx.RequestAborted);

        // An empty or unknown stored language falls through to the cookie.
        return Languages.Normalize(language) is { } l ? RequestLanguage.Result(l) : null;
    }
}

/// <summary>
/// Leest <c>Accept-Language</c> van de browser, in volgorde van voorkeur:
/// de kwaliteitsfactor telt mee, en een taal zonder factor krijgt 1.
/// </summary>
public sealed class BrowserLanguageProvider : RequestCultureProvider
{
    public override Task<ProviderCultureResult?> DetermineProviderCultureResult(HttpContext ctx)
    {
        // The sort is stable, so equal qualities keep header order. For "de;q=0.9, en;q=0.8,
        // nl;q=0.5", "de" is skipped as unknown and "en" wins. "*" normalizes to null and is
        // skipped.
        var language = ctx.Request.GetTypedHeaders().AcceptLanguage
            .OrderByDescending(l => l.Quality ?? 1)
            .Select(l => Languages.Normalize(l.Value.Value))
            .FirstOrDefault(l => l != null);

        return Task.FromResult(
            language == null ? null : RequestLanguage.Result(language));
    }
}

/// <summary>
/// De default-taal van de portal, zoals de admin die instelt — voor wie
/// verder niets over zijn taal zegt.
/// </summary>
public sealed class DefaultLanguageProvider : RequestCultureProvider
{
    public override async Task<ProviderCultureResult?> DetermineProviderCultureResult(HttpContext ctx)
    {
        // For text requests this always returns a result, so it ends the chain.
        if (!RequestLanguage.ShowsText(ctx)) return null;

        var language = await ctx.RequestServices.GetRequiredService<LanguageSettings>()
            .DefaultAsync(ctx.RequestAborted);

        return RequestLanguage.Result(language);
    }
}
