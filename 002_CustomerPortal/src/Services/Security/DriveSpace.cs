/*
 * Records a drive's free and total bytes, deriving the free percentage from them.
 */
namespace CustomerPortal.Services.Security;

public sealed record DriveSpace(string Drive, long FreeBytes, long TotalBytes)
{
    /// <summary>Чөлөөт хувь (0–100); TotalBytes&lt;=0 үед 0.</summary>
    public double FreePercent => TotalBytes > 0 ? 100.0 * FreeBytes / TotalBytes : 0;
}
