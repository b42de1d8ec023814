using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CustomerPortal.Services.Backup;

/// <summary>
/// What the backup job has done, remembered between runs in
/// <c>offsite/state.json</c> under the backups folder.
/// </summary>
public sealed record BackupRunState
{
    /// <summary>
    /// Hash from FingerprintOf; comparing it with a fresh one shows whether the data changed since
    /// it was taken.
    /// </summary>
    public string? Fingerprint { get; init; }

    public DateTimeOffset? FingerprintUtc { get; init; }

    public string? LastHourlySlot { get; init; }

    public DateTimeOffset? LastHourlyUtc { get; init; }

    public bool? LastHourlyOk { get; init; }

    public string? LastHourlyFile { get; init; }

    public string? LastHourlyError { get; init; }

    public DateTimeOffset? LastSkippedUtc { get; init; }

    /// <summary>Where this state lives.</summary>
    public static string PathFor(DataPaths paths) => Path.Combine(paths.Backups, "offsite", "state.json");

    public static BackupRunState Read(DataPaths paths)
    {
        // Best-effort: a missing or unreadable state file means "nothing remembered".
        try
        {
            var path = PathFor(paths);
            // A file holding the JSON literal null deserializes to null, which also falls back to
            // an empty state.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<BackupRunState>(File.ReadAllText(path)) ?? new BackupRunState()
                : new BackupRunState();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Other exception types are not caught here and reach the caller.
            return new BackupRunState();
        }
    }

    /// <summary>
    /// Written to a temporary file that is then moved over the old one, so an
    /// interrupted write does not leave a half-written state file behind.
    /// </summary>
    public void Write(DataPaths paths)
    {
        // Best-effort: a state that cannot be written is skipped.
        try
        {
            var path = PathFor(paths);
            // The folder may not exist yet on the first run; the result is never null since the
            // path always has a parent folder.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this));
            // Overwrite replaces the old file in one move, so a reader sees either the old state
            // or the new one, never a mix.
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// SHA-256 over the database, its WAL file and every data file the backup would
    /// copy: name, size and last-write time in ticks. Only metadata is read.
    /// </summary>
    public static string FingerprintOf(string dataDirectory)
    {
        var builder = new StringBuilder();
        // A missing file still adds its name line, so a file appearing or vanishing changes the
        // hash.
        foreach (var file in new[] { "portal.db", "portal.db-wal" })
            Add(builder, file, Path.Combine(dataDirectory, file));
        foreach (var source in BackupArchive.CollectDataFiles(dataDirectory))
            Add(builder, source.ArchivePath, source.FilePath);

        // Lowercase hex of 32 bytes, always 64 characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    private static void Add(StringBuilder builder, string name, string path)
    {
        var file = new FileInfo(path);
        builder.Append(name).Append('|');
        // Only size and write time are read, so an edit that keeps both unchanged is not detected.
        if (file.Exists)
            builder.Append(file.Length.ToString(CultureInfo.InvariantCulture)).Append('|')
                   .Append(file.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture));
        // Each entry ends in a newline, e.g. "portal.db|4096|638…\n"; the separators keep name,
        // size and ticks from running together.
        builder.Append('\n');
    }
}
