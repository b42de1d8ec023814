namespace CustomerPortal.Services.Recognition;

/// <summary>Settings for the separate readers.</summary>
public sealed class ReadHelperOptions
{
    public const string Section = "Portal:ReadHelper";

    public bool TestHooks { get; set; }

    /// <summary>Whether parsing runs in separate processes: <c>process</c> and <c>in-process</c> decide
    /// it, anything else means on Windows only.</summary>
    public bool Separate =>
        Mode.Trim().ToLowerInvariant() switch
        {
            "process" => true,
            "in-process" => false,
            _ => OperatingSystem.IsWindows(),
        };

    public string Mode { get; set; } = "auto";

    /// <summary>
    /// These values are read as given; none is range-checked here.
    /// </summary>
    public int Helpers { get; set; } = 2;

    public int TimeoutSeconds { get; set; } = 120;

    public int MemoryMb { get; set; } = 1536;

    public int IdleMinutes { get; set; } = 10;

    /// <summary>
    /// A reader past this many requests is retired, bounding how long one process lives across
    /// untrusted files.
    /// </summary>
    public int RequestsPerHelper { get; set; } = 100;
}
