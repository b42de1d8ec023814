namespace CustomerPortal.Services.VirusScan;

/// <summary>
/// Problem codes of the file scanners, and a helper for read failures caused by
/// the virus scanner.
/// </summary>
public static class FileScanner
{
  /// <summary>The scanner is not available (not Windows).</summary>
  public const string NotWindows = "not_windows";

  /// <summary>The scanner could not be found or started.</summary>
  public const string NotFound = "not_found";

  /// <summary>The scanner did not finish in time.</summary>
  public const string TimedOut = "timeout";

  /// <summary>
  /// Whether a read failure is the virus scanner blocking or deleting the file
  /// rather than the disk failing.
  /// </summary>
  public static bool IsVirusError(IOException ex) =>
    (ex.HResult & 0xFFFF) is 225 or 226; // error_virus_infected / error_virus_deleted
}
