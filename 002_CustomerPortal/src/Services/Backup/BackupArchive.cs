/*
 * Builds and reads the portal's encrypted backup file. The sources come from CollectDataFiles and
 * can be passed through WithPortableKeys, whose temporary key files Clear removes afterwards.
 * WriteAsync writes a plain header, then streams a ZIP of the sources plus a manifest through
 * SealingStream, which cuts it into authenticated chunks. VerifyAsync decrypts the whole stream
 * with DecryptAsync into a temporary ZIP, unpacks the manifest's files while re-hashing them, and
 * inspects the unpacked database with CheckDatabase. Writer and reader share the header layout,
 * DeriveKeys, Nonce and Associated, so a change on one side must be matched on the other.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace CustomerPortal.Services.Backup;

/// <summary>
/// The backup file (.cpbak): a ZIP of the database snapshot and the data files with a manifest,
/// encrypted with a key derived from the backup password.
///
/// <para>
/// Layout: "CPBAK", the format byte, the key-derivation iterations, the salt and a check value
/// of the key (so a wrong password is told apart from a damaged file), then the ZIP in chunks,
/// each sealed with AES-GCM under its own number; the last chunk is marked, so a cut-off file is
/// noticed.
/// </para>
/// </summary>
public static class BackupArchive
{
    private static readonly byte[] Magic = "CPBAK"u8.ToArray();
    /// <summary>
    /// 42 bytes in all. The magic is at 0–4, the format byte at 5 and the little-endian iteration
    /// count at 6–9. The salt is at 10–25 and the key check at 26–41.
    /// </summary>
    private const int HeaderLength = 5 + 1 + 4 + 16 + 16;
    /// <summary>
    /// Largest plaintext per sealed chunk, 1 MiB. The reader rejects any length word above it,
    /// which also bounds its buffers.
    /// </summary>
    private const int ChunkSize = 1024 * 1024;
    /// <summary>
    /// Top bit of a chunk's length word, marking the last chunk. A final chunk of 300 bytes is
    /// stored as 0x8000012C, and masking the bit off gives 300 back. Lengths up to ChunkSize never
    /// reach this bit.
    /// </summary>
    private const int FinalFlag = 1 << 31;
    private const string ManifestName = "manifest.json";

    /// <summary>Every file of the data folder a backup carries besides the database: the keys and the
    /// portal's own files, but not the database's live files, the backups or the logs.</summary>
    public static List<BackupSource> CollectDataFiles(string dataDirectory)
    {
        // A missing data folder yields an empty list rather than an exception.
        if (!Directory.Exists(dataDirectory))
            return [];

        var root = Path.GetFullPath(dataDirectory);
        // Archive names are relative, with forward slashes. The "portal.db" prefix also drops its
        // -wal and -shm companions, and restore-done.json is left out only at the top level.
        // Ordinal order keeps the entry and manifest order stable between runs. TemporaryFile
        // stays null, so Clear leaves these files alone.
        return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => (Name: Path.GetRelativePath(root, f).Replace('\\', '/'), Path: f))
            .Where(f => !f.Name.StartsWith("portal.db", StringComparison.OrdinalIgnoreCase)
                        && !f.Name.StartsWith("backups/", StringComparison.OrdinalIgnoreCase)
                        && !f.Name.StartsWith("logs/", StringComparison.OrdinalIgnoreCase)
                        && f.Name != "restore-done.json")
            .OrderBy(f => f.Name, StringComparer.Ordinal)
            .Select(f => new BackupSource(f.Name, f.Path, null))
            .ToList();
    }

    /// <summary>
    /// The sources with every key of the key ring that is protected for this machine alone taken out
    /// of that protection (into a temporary file), so the backup can be restored on another machine.
    /// A key that can't be opened travels as it is and is counted as a failure.
    /// </summary>
    public static (List<BackupSource> Sources, int Portable, int Failures) WithPortableKeys(
        IEnumerable<BackupSource> sources, IServiceProvider services, ILogger logger)
    {
        var result = new List<BackupSource>();
        int portable = 0, failures = 0;
        foreach (var source in sources)
        {
            // Only .xml files under keys/ are candidates, and every other source passes through
            // unchanged.
            if (!source.ArchivePath.StartsWith("keys/", StringComparison.Ordinal)
                || !source.ArchivePath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                result.Add(source);
                continue;
            }

            try
            {
                var key = XElement.Load(source.FilePath);
                // A key not protected for this machine is already portable, so it is kept as it is
                // and not counted.
                if (!PortableKeys.IsWrapped(key))
                {
                    result.Add(source);
                    continue;
                }

                // The unwrapped key goes to a temporary file, never over the original. Recording
                // it as TemporaryFile lets Clear delete it once the backup is written.
                var temporary = Path.GetTempFileName();
                PortableKeys.Unwrap(key, services).Save(temporary);
                result.Add(new BackupSource(source.ArchivePath, temporary, temporary));
                portable++;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or CryptographicException
                                           or System.Xml.XmlException or InvalidOperationException)
            {
                // Only the listed exception types are caught here; any other exception propagates.
                // A caught failure archives the original file unchanged and counts it.
                logger.LogWarning("The key {Key} could not be made portable: {Message}", source.ArchivePath, ex.Message);
                result.Add(source);
                failures++;
            }
        }

        return (result, portable, failures);
    }

    /// <summary>Deletes the temporary files among the sources.</summary>
    public static void Clear(IEnumerable<BackupSource> sources)
    {
        // Sources without a temporary file are skipped. A failed delete is ignored so that the
        // remaining files are still tried.
        foreach (var source in sources.Where(s => s.TemporaryFile is not null))
        {
            try { File.Delete(source.TemporaryFile!); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Writes the encrypted backup of <paramref name="sources"/> to <paramref name="output"/>.</summary>
    public static async Task WriteAsync(Stream output, string password, IReadOnlyList<BackupSource> sources,
        BackupManifest manifest, int iterations, CancellationToken ct, int format = 2)
    {
        // A fresh salt for each backup gives a different key for each file, even with the same
        // password.
        var salt = RandomNumberGenerator.GetBytes(16);
        var (key, check) = DeriveKeys(password, salt, iterations);
        var header = new byte[HeaderLength];
        Magic.CopyTo(header, 0);
        // The format byte is written as given, 2 by default, while DecryptAsync accepts only 1 and
        // 2.
        header[5] = (byte)format;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(6), iterations);
        salt.CopyTo(header, 10);
        check.CopyTo(header, 26);
        // The header stays unencrypted because the reader needs the salt and iterations before it
        // can derive the key. Every chunk's tag still covers these exact bytes.
        await output.WriteAsync(header, ct);

        var files = new List<BackupManifestFile>();
        // The ZipArchive must be disposed first, because that writes its central directory into
        // the sealing stream. Only then does disposing the sealing stream seal the leftover bytes
        // as the final chunk. Reversing the order would leave the directory out of the file.
        await using (var sealing = new SealingStream(output, key, header))
        {
            using (var zip = new ZipArchive(sealing, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var source in sources)
                {
                    ct.ThrowIfCancellationRequested();
                    var entry = zip.CreateEntry(source.ArchivePath, CompressionLevel.Optimal);
                    await using var target = entry.Open();
                    await using var file = new FileStream(source.FilePath, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite, 81920, FileOptions.SequentialScan);
                    // Size and SHA-256 are taken from the same bytes that are written into the
                    // entry, so the manifest describes exactly what the archive carries.
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var buffer = new byte[81920];
                    long size = 0;
                    int read;
                    while ((read = await file.ReadAsync(buffer, ct)) > 0)
                    {
                        hash.AppendData(buffer, 0, read);
                        target.Write(buffer, 0, read);
                        size += read;
                    }

                    files.Add(new BackupManifestFile(source.ArchivePath, size, Convert.ToHexStringLower(hash.GetHashAndReset())));
                }

                // The manifest is the last entry, written after every file so its list is
                // complete. The with expression replaces any Format or Files the caller supplied.
                var manifestEntry = zip.CreateEntry(ManifestName, CompressionLevel.Optimal);
                await using var manifestStream = manifestEntry.Open();
                JsonSerializer.Serialize(manifestStream, manifest with { Format = format, Files = files });
            }
        }

        await output.FlushAsync(ct);
    }

    /// <summary>
    /// Opens the backup with the password, unpacks every file into <paramref name="unpackTo"/> and checks
    /// it against the manifest, and the database's integrity. A file that is not a backup, a wrong
    /// password or a damaged or cut-off file throws <see cref="BackupFormatException"/>.
    /// </summary>
    public static async Task<BackupCheckResult> VerifyAsync(Stream input, string password, string unpackTo, CancellationToken ct)
    {
        Directory.CreateDirectory(unpackTo);
        // The ZIP is read through ZipFile.OpenRead, which takes a file path, so the decrypted
        // payload needs a uniquely named file on disk. The finally block deletes that file.
        var payload = Path.Combine(unpackTo, ".payload-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            // The whole payload is decrypted and authenticated before any entry is read, so a
            // damaged or cut-off backup throws here and nothing is unpacked.
            await using (var target = new FileStream(payload, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await DecryptAsync(input, password, target, ct);

            var problems = new List<string>();
            BackupManifest manifest;
            using (var zip = ZipFile.OpenRead(payload))
            {
                // A ZIP without a manifest, or one whose manifest deserialises to null, counts as
                // damaged.
                var manifestEntry = zip.GetEntry(ManifestName)
                    ?? throw new BackupFormatException(BackupProblem.Damaged, "The backup file is damaged.");
                await using (var manifestStream = manifestEntry.Open())
                {
                    manifest = JsonSerializer.Deserialize<BackupManifest>(manifestStream)
                        ?? throw new BackupFormatException(BackupProblem.Damaged, "The backup file is damaged.");
                }

                var root = Path.GetFullPath(unpackTo);
                // Only files listed in the manifest are unpacked and checked, and ZIP entries
                // missing from it are ignored.
                foreach (var file in manifest.Files)
                {
                    ct.ThrowIfCancellationRequested();
                    var path = Path.GetFullPath(Path.Combine(root, file.Path));
                    var entry = zip.GetEntry(file.Path);
                    // A path that resolves outside the unpack folder, such as "../x", fails the
                    // test against root plus separator. It is reported as missing instead of being
                    // written.
                    if (entry is null || !path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    {
                        problems.Add($"{file.Path} is missing.");
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    await using var source = entry.Open();
                    await using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var buffer = new byte[81920];
                    long size = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct)) > 0)
                    {
                        hash.AppendData(buffer, 0, read);
                        await target.WriteAsync(buffer.AsMemory(0, read), ct);
                        size += read;
                    }

                    // A mismatch in byte count or in hash is recorded, and checking goes on with
                    // the next file, so every mismatch gets listed.
                    if (size != file.Size || Convert.ToHexStringLower(hash.GetHashAndReset()) != file.Sha256)
                        problems.Add($"{file.Path} does not match its checksum.");
                }
            }

            string? integrity = null;
            var counts = new Dictionary<string, long>();
            // When portal.db is missing or unreadable, integrity stays null and the counts stay
            // empty.
            var database = Path.Combine(unpackTo, "portal.db");
            if (!File.Exists(database))
            {
                problems.Add("portal.db is missing.");
            }
            else
            {
                try
                {
                    (integrity, counts) = CheckDatabase(database);
                    if (integrity != "ok")
                        problems.Add($"Database integrity: {integrity}");
                }
                catch (SqliteException ex)
                {
                    problems.Add($"The database can't be read: {ex.Message}");
                }
            }

            // Ok is true only when no problem at all was collected, the database check included.
            return new BackupCheckResult(problems.Count == 0, problems, integrity, manifest, counts);
        }
        catch (InvalidDataException)
        {
            // An InvalidDataException raised while reading the ZIP is reported as damage, like the
            // other damaged cases.
            throw new BackupFormatException(BackupProblem.Damaged, "The backup file is damaged.");
        }
        finally
        {
            File.Delete(payload);
        }
    }

    private static (string Integrity, Dictionary<string, long> Counts) CheckDatabase(string database)
    {
        // The database is opened read-only so the check cannot change the unpacked file. Pooling
        // is off so no connection stays open after the method returns.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = database,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check";
        // ExecuteScalar takes only the first row: "ok" for a sound database, otherwise the first
        // problem reported.
        var integrity = Convert.ToString(command.ExecuteScalar()) ?? "?";

        var tables = new List<string>();
        // Only those of the four tables that exist get counted, so a missing table is simply
        // absent from the counts. The names come from this fixed list, which is what goes into the
        // COUNT query text.
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name IN ('AspNetUsers', 'Customers', 'Persons', 'Documents') ORDER BY name";
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                tables.Add(reader.GetString(0));

        var counts = new Dictionary<string, long>();
        foreach (var table in tables)
        {
            command.CommandText = $"SELECT COUNT(*) FROM \"{table}\"";
            counts[table] = Convert.ToInt64(command.ExecuteScalar());
        }

        return (integrity, counts);
    }

    private static async Task DecryptAsync(Stream input, string password, Stream output, CancellationToken ct)
    {
        var header = new byte[HeaderLength];
        var got = await input.ReadAtLeastAsync(header, HeaderLength, throwOnEndOfStream: false, ct);
        // The magic is tested before the full length, so a short foreign file is reported as not a
        // backup rather than as a cut-off one.
        if (got < 6 || !header.AsSpan(0, 5).SequenceEqual(Magic))
            throw new BackupFormatException(BackupProblem.NotABackup, "This file is not a backup of the portal.");
        if (header[5] is < 1 or > 2)
            throw new BackupFormatException(BackupProblem.UnsupportedVersion, "This backup was made by a newer version of the portal.");
        if (got < HeaderLength)
            throw new BackupFormatException(BackupProblem.Truncated, "The backup file is incomplete.");

        var iterations = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(6));
        // A count of zero or less cannot be used for key derivation and means the header was
        // altered.
        if (iterations <= 0)
            throw new BackupFormatException(BackupProblem.Damaged, "The backup file is damaged.");
        var (key, check) = DeriveKeys(password, header.AsSpan(10, 16).ToArray(), iterations);
        // The stored check tells a wrong password apart from damage before any chunk is decrypted.
        // It is compared in fixed time.
        if (!CryptographicOperations.FixedTimeEquals(check, header.AsSpan(26, 16)))
            throw new BackupFormatException(BackupProblem.WrongPassword, "The password does not open this backup.");

        using var aes = new AesGcm(key, 16);
        var lengthBytes = new byte[4];
        var tag = new byte[16];
        var cipher = new byte[ChunkSize];
        var plain = new byte[ChunkSize];
        // Chunks are numbered from 0 in file order, and the number feeds the nonce, so a reordered
        // or repeated chunk fails authentication.
        for (long number = 0; ; number++)
        {
            // If the input ends before a chunk marked final, the file was cut off.
            if (await input.ReadAtLeastAsync(lengthBytes, 4, throwOnEndOfStream: false, ct) < 4)
                throw new BackupFormatException(BackupProblem.Truncated, "The backup file is incomplete.");
            var word = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
            var final = (word & FinalFlag) != 0;
            var length = word & ~FinalFlag;
            if (length > ChunkSize)
                throw new BackupFormatException(BackupProblem.Damaged, "The backup file is damaged.");
            // ReadAtLeastAsync keeps reading across short reads, so getting fewer bytes than
            // announced means the file ends mid-chunk.
            if (await input.ReadAtLeastAsync(cipher.AsMemory(0, length), length, throwOnEndOfStream: false, ct) < length
                || await input.ReadAtLeastAsync(tag, 16, throwOnEndOfStream: false, ct) < 16)
                throw new BackupFormatException(BackupProblem.Truncated, "The backup file is incomplete.");

            try
            {
                // The associated data is the full header plus the final flag. An altered header
                // field or a flipped final bit therefore fails the tag just as altered ciphertext
                // does.
                aes.Decrypt(Nonce(number), cipher.AsSpan(0, length), tag, plain.AsSpan(0, length), Associated(header, final));
            }
            catch (AuthenticationTagMismatchException)
            {
                throw new BackupFormatException(BackupProblem.Damaged, "The backup file is damaged.");
            }

            // Each chunk is written only after its own tag checks out. Earlier chunks are already
            // in the output when a later one fails.
            await output.WriteAsync(plain.AsMemory(0, length), ct);
            if (final)
                return;
        }
    }

    private static (byte[] Key, byte[] Check) DeriveKeys(string password, byte[] salt, int iterations)
    {
        // PBKDF2 with SHA-256 yields 64 bytes. The first 32 are the AES-256 key, and the last 32
        // only feed the check, so the stored check is not computed from the key itself.
        var bytes = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, 64);
        // The check is the first 16 bytes of an HMAC-SHA256 of a fixed label, keyed with the
        // second half.
        var check = HMACSHA256.HashData(bytes.AsSpan(32), "CustomerPortal backup key check"u8)[..16];
        return (bytes[..32], check);
    }

    private static byte[] Nonce(long number)
    {
        // The 12-byte nonce is four zero bytes followed by the chunk number big-endian; chunk 1
        // gives eleven zero bytes then 01. A fresh key per backup plus distinct numbers keeps
        // every nonce unique.
        var nonce = new byte[12];
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), number);
        return nonce;
    }

    /// <summary>
    /// The header followed by one byte, 1 for the final chunk and 0 otherwise, 43 bytes in all.
    /// </summary>
    private static byte[] Associated(byte[] header, bool final) => [.. header, final ? (byte)1 : (byte)0];

    /// <summary>Seals what is written to it chunk by chunk onto the file; disposing writes the last chunk.</summary>
    private sealed class SealingStream(Stream output, byte[] key, byte[] header) : Stream
    {
        private readonly AesGcm _aes = new(key, 16);
        private readonly byte[] _buffer = new byte[ChunkSize];
        private int _filled;
        private long _number;
        /// <summary>
        /// Counts the plaintext bytes accepted, which is what Position reports; the output's own
        /// position plays no part.
        /// </summary>
        private long _position;
        /// <summary>
        /// Stops a second Dispose from sealing another final chunk.
        /// </summary>
        private bool _closed;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _position; set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            while (buffer.Length > 0)
            {
                // A full buffer is sealed only once more data arrives, so the chunk sealed on
                // dispose holds the last bytes written. Exactly 1 MiB of input stays in the buffer
                // and becomes the only chunk, marked final.
                if (_filled == ChunkSize)
                    Seal(final: false);
                var take = Math.Min(buffer.Length, ChunkSize - _filled);
                buffer[..take].CopyTo(_buffer.AsSpan(_filled));
                _filled += take;
                _position += take;
                buffer = buffer[take..];
            }
        }

        private void Seal(bool final)
        {
            var cipher = new byte[_filled];
            var tag = new byte[16];
            // The chunk number advances once per sealed chunk, in step with the reader's counter.
            _aes.Encrypt(Nonce(_number++), _buffer.AsSpan(0, _filled), cipher, tag, Associated(header, final));
            var length = new byte[4];
            // The chunk goes out as the length word, then ciphertext of the same length, then the
            // 16-byte tag, the order DecryptAsync reads.
            BinaryPrimitives.WriteInt32LittleEndian(length, _filled | (final ? FinalFlag : 0));
            output.Write(length);
            output.Write(cipher);
            output.Write(tag);
            _filled = 0;
        }

        /// <summary>
        /// Bytes reach the output only when a chunk is sealed, so Flush has nothing to do.
        /// </summary>
        public override void Flush() { }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_closed)
            {
                _closed = true;
                Seal(final: true);
                _aes.Dispose();
            }

            base.Dispose(disposing);
        }

        public override ValueTask DisposeAsync()
        {
            // The async path runs the synchronous Dispose, so the final chunk goes out through
            // synchronous writes to the output.
            Dispose(true);
            GC.SuppressFinalize(this);
            return ValueTask.CompletedTask;
        }
    }
}
