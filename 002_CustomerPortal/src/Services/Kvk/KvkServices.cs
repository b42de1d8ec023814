/*
 * Registers the KvK services: a memory cache, a throttle, the scoped services and a named HTTP
 * client with a 15-second timeout.
 */
using Microsoft.Extensions.Caching.Memory;
using CustomerPortal.Services.Companies;

namespace CustomerPortal.Services.Kvk;

public static class KvkServices
{
    public static IServiceCollection AddKvk(this IServiceCollection services)
    {
        services.AddMemoryCache();
        // As a singleton, one throttle instance is shared by every request; the rest are created
        // once per scope.
        services.AddSingleton<KvkThrottle>();
        services.AddScoped<KvkSettingsStore>();
        services.AddScoped<KvkApi>();
        services.AddScoped<KvkProfileUpdate>();
        services.AddScoped<KvkLocationImport>();
        services.AddScoped<KvkHoldings>();
        services.AddScoped<SbiActivities>();
        services.AddHttpClient("kvk", c =>
        {
            c.Timeout = TimeSpan.FromSeconds(15);
            c.DefaultRequestHeaders.UserAgent.ParseAdd("CustomerPortal/1.0");
        });
        return services;
    }
}
