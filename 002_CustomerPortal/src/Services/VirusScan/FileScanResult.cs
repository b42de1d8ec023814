namespace CustomerPortal.Services.VirusScan;

/// <summary>
/// The outcome of scanning one file.
/// </summary>
/// <param name="Verdict">What the scanner said about the file.</param>
/// <param name="Threat">The name of the detected threat, only with <see cref="ScanVerdict.Infected" />.</param>
/// <param name="Problem">Why it could not be scanned, only with <see cref="ScanVerdict.NotScanned" />.</param>
public sealed record FileScanResult(ScanVerdict Verdict, string? Threat = null, string? Problem = null)
{
  /// <summary>The file is clean.</summary>
  public static readonly FileScanResult Clean = new(ScanVerdict.Clean);

  /// <summary>The file could not be scanned, for the given reason.</summary>
  public static FileScanResult Missing(string problem) => new(ScanVerdict.NotScanned, Problem: problem);
}
