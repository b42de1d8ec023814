namespace CustomerPortal.Services;

/// <summary>
/// Remembers where the portal keeps its logs and writes a start-up failure down to a known
/// place before the host exits. Once the host is dead, its own logging providers might not get to
/// write, and start-up failures would otherwise leave no trace.
/// </summary>
public static class StartupErrorLog
{
    /// <summary>
    /// Off Windows there is no log place until UseDataDirectory sets one; until then failures are
    /// not written.
    /// </summary>
    private static string? _directory = OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CustomerPortal", "logs")
        : null;

    public static void Register()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Write(e.ExceptionObject as Exception);
    }

    /// <summary>
    /// Call this as soon as the data directory is known, so later failures land beside the portal's
    /// own data.
    /// </summary>
    public static void UseDataDirectory(string dataDirectory) => _directory = Path.Combine(dataDirectory, "logs");

    public static void Write(Exception? error)
    {
        if (_directory == null || error == null)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(_directory);
            // Each failure overwrites the file, so it holds only the latest start-up error.
            File.WriteAllText(
                Path.Combine(_directory, "startup-error.txt"),
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} The portal could not start.{Environment.NewLine}{error}{Environment.NewLine}");
        }
        catch (Exception)
        {
            // A log file that cannot be written must not turn one error into two.
        }
    }
}
