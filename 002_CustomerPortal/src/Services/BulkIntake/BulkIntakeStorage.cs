using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// One bulk intake on disk: the extracted files and the ZIP the taxpayer uploaded, both under the
/// data directory, in a folder of their own per intake.
/// </summary>
public class BulkIntakeStorage
{
    private readonly IOptions<PortalOptions> _options;
    private readonly IWebHostEnvironment _environment;
    private readonly IDiskSpace _disk;

    public BulkIntakeStorage(IOptions<PortalOptions> options, IWebHostEnvironment environment,
        IDiskSpace disk)
    {
        _options = options;
        _environment = environment;
        _disk = disk;
    }

    public string Root =>
        Path.Combine(_options.Value.ResolveDataDirectory(_environment.ContentRootPath), "bulk-intake");

    /// <summary>
    /// "N" gives 32 hex digits without dashes, so each intake has a fixed-length folder name.
    /// </summary>
    public string Folder(Guid intakeId) => Path.Combine(Root, intakeId.ToString("N"));
    public string ZipPath(Guid intakeId) => Path.Combine(Folder(intakeId), "upload.zip");
    public string FilesFolder(Guid intakeId) => Path.Combine(Folder(intakeId), "files");

    public string ItemPath(Guid intakeId, Guid itemId) =>
        Path.Combine(FilesFolder(intakeId), itemId.ToString("N"));

    /// <summary>
    /// How much room the extraction needs for a ZIP of this size (the zip-bomb rule), as a multiple
    /// of the ZIP's size.
    /// </summary>
    public const double SpaceFactor = 2.5;

    /// <summary>The free space left on the data drive.</summary>
    public long FreeBytes()
    {
        // Created first so the drive can be found even before any intake has been stored.
        Directory.CreateDirectory(Root);
        return _disk.FreeBytes(Root);
    }

    /// <summary>
    /// Rounded up so the check never falls short: a 1 GB ZIP (1,073,741,824 bytes) needs
    /// 2,684,354,560 bytes.
    /// </summary>
    public static long NeededBytes(long zipBytes) => (long)Math.Ceiling(zipBytes * SpaceFactor);

    public void DeleteFolder(Guid intakeId)
    {
        var folder = Folder(intakeId);
        // Checked first so deleting an intake whose folder is already gone does nothing instead of
        // throwing.
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
    }

    /// <summary>Drops an extracted file and its stored text.</summary>
    public void DeleteItem(Guid intakeId, Guid itemId)
    {
        var path = ItemPath(intakeId, itemId);
        if (File.Exists(path))
            File.Delete(path);
        // Called even when the file itself is already gone, so its stored text is removed too.
        Recognition.PreReadStore.Delete(path);
    }
}
