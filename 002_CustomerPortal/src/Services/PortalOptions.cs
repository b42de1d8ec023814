namespace CustomerPortal.Services;

/// <summary>
/// The portal's own settings, bound from the "Portal" section of the settings file.
/// </summary>
public class PortalOptions
{
    public const string Section = "Portal";

    /// <summary>The public address of the portal, e.g. https://portal.example.nl; links in mail use it.</summary>
    public string? PublicBaseUrl { get; set; }

    /// <summary>The data folder; empty means the folder "data" beside the program.</summary>
    public string? DataDirectory { get; set; }

    public string DefaultLanguage { get; set; } = "nl";

    /// <summary>How long an invitation link stays valid.</summary>
    public int InvitationLifetimeHours { get; set; } = 72;

    /// <summary>Minutes without activity after which an upload session ends.</summary>
    public int UploadIdleMinutes { get; set; } = 30;

    /// <summary>Whether this process runs the background document reader.</summary>
    public bool RecognitionWorker { get; set; } = true;

    /// <summary>The internal HTTPS port when a reverse proxy on this machine passes visitors on.</summary>
    public int? InternalHttpsPort { get; set; }

    /// <summary>The address the portal listens on; empty means every address.</summary>
    public string? ListenAddress { get; set; }

    /// <summary>Reverse proxies whose forwarded headers are trusted.</summary>
    public string[]? TrustedProxies { get; set; }

    /// <summary>The data folder as an absolute path: the setting, or "data" beside the content root.</summary>
    public string ResolveDataDirectory(string contentRootPath)
        => Path.GetFullPath(string.IsNullOrWhiteSpace(DataDirectory)
            ? Path.Combine(contentRootPath, "data")
            : Path.Combine(contentRootPath, DataDirectory));
}
