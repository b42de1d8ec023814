using Microsoft.Extensions.Caching.Memory;

namespace CustomerPortal.Services.Woz;

// Registration for the WOZ API lookup.
public static class WozServices
{
    // The WOZ services, and the named HttpClient with a fixed User-Agent.
    public static IServiceCollection AddWoz(this IServiceCollection services)
    {
        // The throttle is a singleton so its counts last across requests. The client and store are
        // scoped per request.
        services.AddMemoryCache();
        services.AddSingleton<WozThrottle>();
        services.AddScoped<WozSettingsStore>();
        services.AddScoped<WozClient>();
        services.AddScoped<WozAddresses>();
        services.AddHttpClient(WozClient.HttpClientName, c =>
        {
            // A hung call gives up after 15 seconds and surfaces as Unavailable.
            c.Timeout = TimeSpan.FromSeconds(15);
            c.DefaultRequestHeaders.UserAgent.ParseAdd("CustomerPortal/1.0");
        });
        return services;
    }
}
