namespace CustomerPortal.Services.VirusScan;

/// <summary>
/// Whether a scanner is available on this server, and where it sits.
/// </summary>
public sealed record ScannerInfo(bool Available, string? Location, string? Problem);
