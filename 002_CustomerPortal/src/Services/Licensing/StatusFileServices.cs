using CustomerPortal.Services.Updates; // UpdateCheck.ProgramVersion

namespace CustomerPortal.Services.Licensing;

/// <summary>
/// Registers the status file check, the restricted mode, the background service and the
/// HTTP client of the status file.
/// </summary>
public static class StatusFileServices
{
    /// <summary>Adds the services of the status file.</summary>
    public static IServiceCollection AddStatusFile(this IServiceCollection services,
        IConfiguration configuration)
    {
        // Binds the same "Licensing" section that UsageReportOptions names as its section.
        services.Configure<StatusFileOptions>(configuration.GetSection("Licensing"));
        services.AddScoped<StatusFileCheck>();
        services.AddScoped<RestrictedMode>();
        // The hosted service is a singleton and reaches the scoped services only through the scope
        // it creates.
        services.AddHostedService<StatusFileService>();

        // A named client for the status file, with the time-out of the check.
        services.AddHttpClient("StatusFile", client =>
        {
            // The client uses the check's own time-out, so a slow server cannot hold the check
            // longer than the check expects.
            client.Timeout = StatusFileCheck.Timeout;
            // TryParseAdd leaves the header out instead of throwing if the version text does not
            // parse as a product token.
            client.DefaultRequestHeaders.UserAgent
                .TryParseAdd("CustomerPortal/" + UpdateCheck.ProgramVersion());
        });

        return services;
    }
}
