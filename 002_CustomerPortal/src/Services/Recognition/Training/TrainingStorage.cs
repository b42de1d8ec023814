/*
 * Keeps each training file and what was read from it as two files in a "training" folder under the
 * portal's data directory, both encrypted with one DataProtection protector and named after the
 * id. Saving creates the folder first. Loading returns null when a file is missing or cannot be
 * decrypted, and for a read also when its JSON does not parse, so callers treat an unreadable
 * entry as absent. The class also supplies the paths for chunked-upload parts and throwaway temp
 * folders, and can count or empty the whole store.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CustomerPortal.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using CustomerPortal.Services.Recognition;

namespace CustomerPortal.Services.Recognition.Training;

using System.IO;
using Microsoft.AspNetCore.DataProtection;

/// <summary>
/// Keeps the files a training exercise has read — the file itself and what the system reads out of
/// it — under their own folder, protected with DataProtection.
/// </summary>
public class TrainingStorage
{
    private readonly IOptions<PortalOptions> _options;
    private readonly IWebHostEnvironment _environment;
    private readonly IDataProtector _protector;

    public TrainingStorage(
        IOptions<PortalOptions> options, IWebHostEnvironment environment, IDataProtectionProvider protection)
    {
        _options = options;
        _environment = environment;
        // The protector is bound to this purpose string. Data protected under any other purpose
        // cannot be unprotected here, so changing the string makes every stored file load as null.
        _protector = protection.CreateProtector("CustomerPortal.Training.v1");
    }

    /// <summary>
    /// Recomputed from the options on every access rather than cached.
    /// </summary>
    public string Root => Path.Combine(_options.Value.ResolveDataDirectory(_environment.ContentRootPath), "training");
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so a file and its read share a name and
    /// differ only in extension.
    /// </summary>
    string FilePath(Guid id) => Path.Combine(Root, id.ToString("N") + ".file");
    string ReadPath(Guid id) => Path.Combine(Root, id.ToString("N") + ".read");

    /// <summary>The folder chunked uploads are assembled in before they are sealed as files.</summary>
    public string UploadsFolder => Path.Combine(Root, "uploads");
    public string UploadPath(Guid uploadId) => Path.Combine(UploadsFolder, uploadId.ToString("N") + ".part");
    public string NewTempFolder()
    {
        // Each call makes a new uniquely named folder under Root. Removing it afterwards is the
        // caller's job, through DeleteFolder.
        var folder = Path.Combine(Root, "tmp-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public void SaveFile(Guid id, byte[] content)
    {
        Directory.CreateDirectory(Root);
        File.WriteAllBytes(FilePath(id), _protector.Protect(content));
    }

    public byte[]? LoadFile(Guid id)
    {
        var path = FilePath(id);
        if (!File.Exists(path)) return null;
        // A file that no longer decrypts, for example one written under other keys, is reported as
        // missing rather than thrown.
        try { return _protector.Unprotect(File.ReadAllBytes(path)); }
        catch (CryptographicException) { return null; }
    }

    public bool HasFile(Guid id) => File.Exists(FilePath(id));

    public void SaveRead(Guid id, TrainingRead read)
    {
        Directory.CreateDirectory(Root);
        File.WriteAllBytes(ReadPath(id), _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(read, Json)));
    }

    public TrainingRead? LoadRead(Guid id)
    {
        var path = ReadPath(id);
        if (!File.Exists(path)) return null;
        // Json drops null properties when writing, so a read saved with null ExpectedPersons or
        // ExpectedLocations loads them back as null.
        try { return JsonSerializer.Deserialize<TrainingRead>(_protector.Unprotect(File.ReadAllBytes(path)), Json); }
        catch (Exception ex) when (ex is CryptographicException or JsonException) { return null; }
    }

    public void DeleteFile(Guid id) => Delete(FilePath(id));
    public void DeleteRead(Guid id) => Delete(ReadPath(id));

    public void DeleteAll(Guid id)
    {
        Delete(FilePath(id));
        Delete(ReadPath(id));
    }

    public static void DeleteFolder(string folder)
    {
        // IO and access errors are swallowed, so the folder may still exist afterwards.
        try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>How many files the training store is holding.</summary>
    public int CountFiles() => Directory.Exists(Root)
        ? Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories).Count()
        : 0;

    /// <summary>
    /// Removes every file in the training store. Returns what it removed and what it could not —
    /// a file that cannot be removed is reported, not swallowed.
    /// </summary>
    public (int Removed, int Failed) DeleteEverything()
    {
        if (!Directory.Exists(Root)) return (0, 0);
        var removed = 0;
        var failed = 0;
        // The listing is copied with ToList before anything is deleted. Files in subfolders such
        // as uploads are included and counted.
        foreach (var path in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories).ToList())
        {
            try { File.Delete(path); removed++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failed++; }
        }
        // Folders are removed only after the files. A folder that cannot be removed adds nothing
        // to Failed.
        foreach (var folder in Directory.EnumerateDirectories(Root).ToList()) DeleteFolder(folder);
        return (removed, failed);
    }

    static void Delete(string path)
    {
        // A missing path is ignored, but unlike DeleteFolder an IO error here reaches the caller.
        if (File.Exists(path)) File.Delete(path);
    }

    static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
}
