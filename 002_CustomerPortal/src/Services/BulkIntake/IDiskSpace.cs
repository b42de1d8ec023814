namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// Free bytes on the drive a folder lives on — behind a seam so the test of the refusal does
/// not depend on whatever disk the machine running it happens to have.
/// </summary>
public interface IDiskSpace
{
    /// <summary>
    /// Returns a byte count, so compare it against file sizes in bytes.
    /// </summary>
    long FreeBytes(string folder);
}
