namespace CustomerPortal.Services;

/// <summary>
/// Where portal data lives on disk: one data folder, with the backups beneath it.
/// </summary>
public record DataPaths(string DataDirectory)
{
    /// <summary>
    /// Backups sit inside the data folder, so the nightly backup folders live under it too.
    /// </summary>
    public string Backups => Path.Combine(DataDirectory, "backups");
}
