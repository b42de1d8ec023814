/*
 * Registers the KVK Dataservice types with dependency injection in one extension call, and returns
 * the same collection so further registrations can be chained.
 */
using CustomerPortal.Services.Wwft;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace CustomerPortal.Services.Kvk.Dataservice;

public static class KvkDataserviceServices
{
    public static IServiceCollection AddKvkDataservice(this IServiceCollection services)
    {
        // The certificate store and the handler factory are singletons; the rest is per request.
        services.AddSingleton<IServerCertificateStore, WindowsServerCertificateStore>();
        services.AddSingleton<IKvkDataserviceHandlerFactory, KvkDataserviceHandlerFactory>();
        services.AddScoped<KvkDataserviceSettingsStore>();
        services.AddScoped<KvkDataserviceClient>();
        services.AddScoped<KvkDataservice>();
        // Plain AddScoped adds rather than replaces, so if IUboSource is registered again later,
        // resolving a single one gets the last registration.
        services.AddScoped<IUboSource, ManualUboSource>();
        return services;
    }
}
