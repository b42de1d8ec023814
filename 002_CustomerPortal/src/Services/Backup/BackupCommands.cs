namespace CustomerPortal.Services.Backup;

/// <summary>What the backup commands that run without the web host need to know of the portal's set-up.</summary>
public static class BackupCommands
{
    /// <summary>The data folder as the portal itself would find it: <c>Portal:DataDirectory</c> from the
    /// settings beside the program and the environment, or the default beside the program.</summary>
    public static string DefaultDataDirectory()
    {
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .Build();
        var options = configuration.GetSection("Portal").Get<PortalOptions>() ?? new PortalOptions();
        return options.ResolveDataDirectory(AppContext.BaseDirectory);
    }
}
