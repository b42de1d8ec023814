using System.IO.Compression;
using System.Threading;
using CustomerPortal.Services.Uploads;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// Unpacks a bulk intake ZIP without trusting its headers — a ZIP bomb or a
/// hostile name mustn't reach further than the folder it lands in. The
/// counted limits are enforced as bytes arrive, because the figures in the
/// headers are the attacker's own.
/// </summary>
public static class BulkZip
{
    /// <summary>
    /// Ceiling on the central directory's entry count, checked once in Check and again in Unpack
    /// against the running total, which counts files from nested zips too.
    /// </summary>
    public const int MaxEntries = 20000;

    /// <summary>Decompressed size may grow this much relative to what the zip weighs.</summary>
    public const int MaxRatio = 100;

    /// <summary>Entries smaller than this can't be a meaningful bomb and skip the ratio check.</summary>
    public const long RatioFloor = 1L << 20;

    /// <summary>
    /// Matched against the last path segment only, case-insensitively, so a ".DS_Store" in any
    /// subfolder is dropped as well.
    /// </summary>
    private static readonly HashSet<string> Noise = new(StringComparer.OrdinalIgnoreCase)
    {
        ".DS_Store", "Thumbs.db", "desktop.ini",
    };

    /// <summary>The most the entries may unpack to, slices and all.</summary>
    public static long MaxUnpackedBytes(long zipBytes)
        => zipBytes + zipBytes / 2 + (256L << 20);

    /// <summary>
    /// Backslashes count as separators here, so "a\..\..\b" is caught the same as "a/../../b". A
    /// colon catches drive letters such as "C:x". A part that merely contains dots, like "..a",
    /// passes.
    /// </summary>
    public static bool LeavesFolder(string name)
    {
        var normalised = name.Replace('\\', '/');
        return normalised.StartsWith('/')
            || normalised.Contains(':')
            || normalised.Split('/').Any(part => part == "..");
    }

    public static bool IsNoise(string path)
    {
        // Names are normalised the same way as in LeavesFolder so a resource fork written with
        // backslashes is still recognised.
        var normalised = path.Replace('\\', '/');
        var slash = normalised.LastIndexOf('/');
        var name = normalised[(slash + 1)..];
        return normalised.StartsWith("__MACOSX/", StringComparison.OrdinalIgnoreCase)
            || normalised.Contains("/__MACOSX/", StringComparison.OrdinalIgnoreCase)
            || Noise.Contains(name)
            || name.StartsWith("~$", StringComparison.Ordinal)
            || name.StartsWith("._", StringComparison.Ordinal);
    }

    /// <summary>
    /// Walks the headers and refuses the zip before a single byte is read out
    /// of it — too many entries, a path that leaves the folder, or a ratio no
    /// honest occupancy file produces. Works on any stream, not just a file on
    /// disk, so a zip that never touches the disk can be vetted there too.
    /// </summary>
    public static void Check(ZipArchive archive, long zipBytes)
    {
        // Counts every entry, folders and noise included, so a zip of 20001 empty folders is
        // refused here.
        if (archive.Entries.Count > MaxEntries)
            throw new BulkZipRejectedException("too_many_entries", $"More than {MaxEntries} entries.");

        long unpacked = 0;
        foreach (var entry in archive.Entries)
        {
            if (LeavesFolder(entry.FullName))
                throw new BulkZipRejectedException("path_traversal", "An entry's path leaves the ZIP.");
            // An entry claiming a positive size with zero or negative compressed length can't be
            // measured, so it is refused outright. Math.Max only guards the division. Example: 200
            // MB from 1 MB is a ratio of 200, over 100, refused.
            if (entry.Length > RatioFloor
                && (entry.CompressedLength <= 0
                    || entry.Length / System.Math.Max(1, entry.CompressedLength) > MaxRatio))
                throw new BulkZipRejectedException("zip_bomb", "An entry is packed too tightly.");
            // Declared sizes are summed here, and Write still checks the real bytes against each
            // declaration. Example: a 10 MB zip may declare up to 10 + 5 + 256 = 271 MB in all.
            unpacked += entry.Length;
            if (unpacked > MaxUnpackedBytes(zipBytes))
                throw new BulkZipRejectedException("zip_bomb", "The ZIP unpacks to far more than its own size.");
        }
    }

    /// <summary>
    /// Unpacks into <paramref name="folder"/>, never under the path that came
    /// out of the zip, and returns an entry per file — written or not.
    /// <paramref name="hasRoom"/> is asked as bytes arrive; <paramref name="each"/>
    /// is called for every entry as it's handled, and a false return winds back
    /// — a vetting run landing past what its run may import stops there, rather
    /// than reading the whole archive out just to count it.
    /// </summary>
    public static List<BulkZipEntry> Unpack(string zipPath, string folder, Func<long, bool> hasRoom, CancellationToken ct, Func<BulkZipEntry, bool>? each = null)
    {
        // Files are named by a fresh Guid inside folder, so nothing from the entry's own path ever
        // reaches the file system.
        Directory.CreateDirectory(folder);
        var result = new List<BulkZipEntry>();
        ZipArchive archive;
        try { archive = ZipFile.OpenRead(zipPath); }
        catch (InvalidDataException)
        {
            throw new BulkZipRejectedException("not_a_zip", "Not a readable ZIP.");
        }
        using (archive)
        {
            // Runs before any entry is opened, so a rejected zip leaves nothing behind except the
            // empty folder.
            Check(archive, new FileInfo(zipPath).Length);
            try { UnpackEntries(archive, "", folder, 0, hasRoom, result, each, ct); }
            catch (StopUnpacking) { }
        }
        return result;
    }

    /// <summary>
    /// How many files the zip holds — folders and noise left out, and 0 when
    /// the zip can't be read.
    /// </summary>
    public static int CountFiles(string zipPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            // Folders and noise are excluded, so the count matches the entries Unpack would
            // handle, blocked ones included.
            return archive.Entries.Count(e => !e.FullName.EndsWith('/') && !e.FullName.EndsWith('\\') && !IsNoise(e.FullName));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            return 0;
        }
    }

    private static void UnpackEntries(ZipArchive archive, string prefix, string folder, int depth, Func<long, bool> hasRoom, List<BulkZipEntry> result, Func<BulkZipEntry, bool>? each, CancellationToken ct)
    {
        void note(BulkZipEntry noted)
        {
            result.Add(noted);
            // The entry is recorded before the callback sees it, so the one that stops the walk is
            // in the result.
            if (each is not null && !each(noted)) throw new StopUnpacking();
        }

        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // The prefix carries the outer zip's entry path, so inner files read as
            // "outer.zip/inner/file".
            var path = prefix + entry.FullName.Replace('\\', '/');
            // Folder entries create nothing; a file's folders survive only in its recorded path.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) continue;
            if (IsNoise(entry.FullName)) continue;

            var name = FileChecks.CleanName(entry.Name) ?? "file";
            var extension = FileChecks.Extension(name);
            var id = Guid.NewGuid();
            if (UploadRules.Blocked.Contains(extension))
            {
                note(new BulkZipEntry(Trim(path), name, entry.Length, "", Written: false, SkipReason: "blocked", Id: id));
                continue;
            }
            // One level, named so a doubly-wrapped delivery can say why its
            // inner folders didn't become their own.
            if (extension == ".zip" && depth >= 1)
            {
                note(new BulkZipEntry(Trim(path), name, entry.Length, "", Written: false, SkipReason: "nested_too_deep", Id: id));
                continue;
            }
            // result holds skipped entries too, so blocked files count toward the limit.
            if (result.Count >= MaxEntries)
                throw new BulkZipRejectedException("too_many_entries", $"More than {MaxEntries} entries.");
            // Asked with the declared length. Write enforces that the real bytes never exceed it,
            // so the answer holds.
            if (!hasRoom(entry.Length))
                throw new BulkZipRejectedException("disk_full", "Not enough free disk space to unpack.");
            // An entry that won't inflate is the file's problem, not the
            // zip's — the rest of the delivery still unpacks.
            var target = Path.Combine(folder, id.ToString("N"));
            string sha;
            try { sha = Write(entry, target, ct); }
            catch (InvalidDataException)
            {
                // Write may have left a partial file, and the Guid name would otherwise be
                // orphaned in the folder.
                File.Delete(target);
                note(new BulkZipEntry(Trim(path), name, entry.Length, "", Written: false, SkipReason: "unreadable_entry", Id: id));
                continue;
            }
            if (extension == ".zip")
            {
                try
                {
                    using var inner = ZipFile.OpenRead(target);
                    // An inner zip is vetted against its own size, so nesting can't borrow room
                    // from the outer zip's budget.
                    Check(inner, new FileInfo(target).Length);
                    UnpackEntries(inner, path + "/", folder, depth + 1, hasRoom, result, each, ct);
                }
                catch (InvalidDataException) { note(new BulkZipEntry(Trim(path), name, entry.Length, "", Written: false, SkipReason: "unreadable_entry", Id: id)); }
                finally { File.Delete(target); }
                continue;
            }
            note(new BulkZipEntry(Trim(path), name, new FileInfo(target).Length, sha, Written: true, SkipReason: null, Id: id));
        }
    }

    /// <summary>Trimmed from the front — the tail is the file's own name.</summary>
    private static string Trim(string path)
        => path.Length <= 1000 ? path : path[^1000..];

    private static string Write(ZipArchiveEntry entry, string target, CancellationToken ct)
    {
        using var source = entry.Open();
        // CreateNew fails rather than overwrite, which a Guid collision could otherwise cause
        // silently.
        using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920);
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long written = 0;
        int read;

        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            written += read;
            // Bytes arriving are the truth, whatever the header said.
            if (written > entry.Length)
            {
                // Disposed first so the handle is closed and the delete can succeed.
                output.Dispose();
                File.Delete(target);
                throw new BulkZipRejectedException("zip_bomb", "An entry unpacks to more than it declared.");
            }
            output.Write(buffer, 0, read);
            hash.AppendData(buffer, 0, read);
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// Winds back out of the walk once the caller's callback has seen enough.
    /// </summary>
    private sealed class StopUnpacking : Exception { }
}

public sealed class BulkZipRejectedException : Exception
{
    public BulkZipRejectedException(string code, string message)
        : base(message) => Code = code;

    public string Code { get; }
}

public sealed record BulkZipEntry(string Path, string FileName, long Size, string Sha256, bool Written, string? SkipReason, Guid Id);
