/*
 * Registers the law-change watch: scoped workers that are resolved per run, the job runner and
 * scheduler as singletons, and a named HTTP client.
 */
using CustomerPortal.Services.Tax;

namespace CustomerPortal.Services.LawWatch;

/// <summary>Registration for the law-change watch.</summary>
public static class LawWatchServices
{
    public static IServiceCollection AddLawWatch(this IServiceCollection services)
    {
        services.AddScoped<LawWatchSettingsStore>();
        services.AddScoped<LawWatchHttp>();
        services.AddScoped<LawWatchTracker>();
        services.AddScoped<TaxYearReferences>();
        services.AddScoped<ClientFactsLoader>();
        services.AddScoped<LawWatchDigest>();
        services.AddSingleton(new LawWatchTuning());
        services.AddSingleton<LawWatchJobs>();
        services.AddSingleton<LawWatchScheduleService>();
        // The scheduler is registered once as a singleton and hosted through this factory, so code
        // that injects it gets the same instance the host runs.
        services.AddHostedService(sp => sp.GetRequiredService<LawWatchScheduleService>());
        services.AddHttpClient("LawWatch", c =>
        {
            c.Timeout = TimeSpan.FromSeconds(30);
            // 10 * 1024 * 1024 caps a buffered response at 10,485,760 bytes.
            c.MaxResponseContentBufferSize = 10 * 1024 * 1024;
        });
        return services;
    }
}
