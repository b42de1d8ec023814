/*
 * Scans a file path within a timeout and describes the scanner in use.
 */
namespace CustomerPortal.Services.VirusScan;

public interface IFileScanner
{
    Task<FileScanResult> ScanAsync(string path, TimeSpan timeout, CancellationToken ct);
    ScannerInfo Describe();
}
