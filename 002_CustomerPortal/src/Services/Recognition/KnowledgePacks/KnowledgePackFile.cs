/*
 * Builds and parses the zip behind a knowledge pack. Write turns each part's records into a
 * "<part>.json" body, hashes those exact bytes and lists name, file, count and hash in a manifest
 * that goes into the archive first. Read works the other way in a fixed order: it caps the sizes,
 * loads the flat entries, checks the manifest header, checks each listed part's checksum and
 * shape, and finally refuses any entry the manifest does not list. Every refusal is a
 * KnowledgePackException carrying a short code.
 */
namespace CustomerPortal.Services.Recognition.KnowledgePacks;

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>Thing 3: what the <c>.cpkennis</c> file is made of — a zip (portable, not a new format to read) with a table of
/// contents and one checksummed part per box. Written by the export, read by both the import and the viewer.</summary>
public static partial class KnowledgePackFile
{
    public const string Extension = ".cpkennis";
    /// <summary>
    /// Read compares the manifest's "format" value to this string and refuses the file as
    /// "not_a_pack" when they differ.
    /// </summary>
    public const string Format = "cpkennis";
    /// <summary>
    /// Read accepts manifests with version 1 up to this value and refuses a higher one as
    /// "newer_format".
    /// </summary>
    public const int FormatVersion = 1;

    /// <summary>A pack is only a couple of MB; any more is trouble, not a pack. Units above the cap are simply failures then.</summary>
    public const long MaxPackBytes = 10 * 1024 * 1024;

    /// <summary>
    /// Read counts the archive's entries before reading any of them.
    /// </summary>
    public const int MaxEntries = 32;
    public const long MaxEntryBytes = 32L * 1024 * 1024;
    /// <summary>
    /// Uncompressed bytes summed over all entries, so three 30 MB entries fail at the third (90 MB
    /// &gt; 64 MB), even though each is under the per-entry cap.
    /// </summary>
    public const long MaxTotalBytes = 64L * 1024 * 1024;
    public const int MaxRecordsPerPart = 20_000;

    /// <summary>
    /// Manifest and part bodies are both written indented, and each checksum covers exactly these
    /// bytes, so Read hashes the stored bytes rather than re-serializing anything.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>What one box holds — serialized the same way the per-recognizer <c>.json/.jsonl</c> ships are, so a viewer and
    /// another portal read the same shapes either way.</summary>
    public static byte[] Write(string name, DateOnly created, string? portalVersion,
        IReadOnlyList<(string Part, IReadOnlyList<JsonObject> Records)> parts)
    {
        var entries = new List<(string Name, byte[] Bytes)>();
        var manifest = new JsonArray();
        foreach (var (part, records) in parts)
        {
            // The records are deep-cloned because a JsonNode can have only one parent, and adding
            // the caller's objects directly would throw if they already sit in another array or
            // object.
            var body = new JsonObject
            {
                ["part"] = part,
                ["records"] = new JsonArray(records.Select(r => (JsonNode?)r.DeepClone()).ToArray()),
            };
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString(Json));
            // Read requires exactly this file name and a part name made only of 1–40 lowercase
            // letters, digits or hyphens, so other part names produce a pack Read refuses.
            var file = part + ".json";
            entries.Add((file, bytes));
            manifest.Add(new JsonObject
            {
                ["name"] = part,
                ["file"] = file,
                ["count"] = records.Count,
                ["sha256"] = Sha256(bytes),
            });
        }

        var document = new JsonObject
        {
            ["format"] = Format,
            ["formatVersion"] = FormatVersion,
            ["name"] = name,
            ["portalVersion"] = portalVersion,
            ["created"] = created.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            ["parts"] = manifest,
        };
        // The manifest is inserted at index 0, so it becomes the first zip entry.
        entries.Insert(0, ("manifest.json", Encoding.UTF8.GetBytes(document.ToJsonString(Json))));

        using var memory = new MemoryStream();
        // With leaveOpen the memory stream outlives the archive, and the archive is disposed at
        // the end of this block before ToArray, since the zip's central directory is written on
        // dispose.
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (entryName, bytes) in entries)
            {
                var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
                // Every entry's time is the pack's created date at midnight UTC rather than the
                // moment of export.
                entry.LastWriteTime = new DateTimeOffset(created.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
                using var stream = entry.Open();
                stream.Write(bytes);
            }
        }

        return memory.ToArray();
    }

    /// <summary>
    /// Gives 64 lowercase hex characters, and Read compares them ordinally, so a manifest hash
    /// written in uppercase fails as "checksum".
    /// </summary>
    public static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>Opens a pack, checking it as it goes: size, entry count, the manifest, every part's checksum, the records'
    /// shape. Throws <see cref="KnowledgePackException"/> with a message key when the file is no pack or is to be refused.</summary>
    public static KnowledgePack Read(byte[] content)
    {
        // An empty file is reported with the same "too_large" code as an oversized one.
        if (content.Length == 0 || content.Length > MaxPackBytes)
        {
            throw new KnowledgePackException("too_large");
        }

        var entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        try
        {
            using var memory = new MemoryStream(content, writable: false);
            using var archive = new ZipArchive(memory, ZipArchiveMode.Read);
            if (archive.Entries.Count > MaxEntries)
            {
                throw new KnowledgePackException("too_many_files");
            }

            long total = 0;
            foreach (var entry in archive.Entries)
            {
                // Names must be flat lowercase "x.json" with no folders. A repeated entry name
                // also fails here, because the ordinal dictionary already holds it.
                if (!FileName().IsMatch(entry.FullName) || entries.ContainsKey(entry.FullName))
                {
                    throw new KnowledgePackException("bad_file_name");
                }

                var bytes = ReadAtMost(entry, MaxEntryBytes);
                total += bytes.Length;
                if (total > MaxTotalBytes)
                {
                    throw new KnowledgePackException("too_large");
                }

                entries[entry.FullName] = bytes;
            }
        }
        catch (InvalidDataException)
        {
            // A corrupt or non-zip stream surfaces as InvalidDataException.
            // KnowledgePackExceptions thrown inside the try are not caught here and keep their own
            // codes.
            throw new KnowledgePackException("not_a_pack");
        }

        if (!entries.TryGetValue("manifest.json", out var bodyBytes))
        {
            throw new KnowledgePackException("not_a_pack");
        }

        // ParseObject yields null both for invalid JSON and for a root that is not an object.
        var document = ParseObject(bodyBytes) ?? throw new KnowledgePackException("not_a_pack");
        if (Text(document, "format") != Format)
        {
            throw new KnowledgePackException("not_a_pack");
        }

        // The version must be a JSON number that fits an int and is at least 1. A quoted "1" fails
        // TryGetValue<int> and counts as not a pack.
        if (document["formatVersion"] is not JsonValue version || !version.TryGetValue<int>(out var formatVersion) || formatVersion < 1)
        {
            throw new KnowledgePackException("not_a_pack");
        }
        if (formatVersion > FormatVersion)
        {
            throw new KnowledgePackException("newer_format"); // another portal wrote it — this one does not guess
        }

        var name = Text(document, "name")?.Trim();
        // The name is trimmed first and must then be 1–100 characters. The date must match
        // yyyy-MM-dd exactly.
        if (string.IsNullOrEmpty(name) || name.Length > 100
            || !DateOnly.TryParseExact(Text(document, "created"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var created))
        {
            throw new KnowledgePackException("not_a_pack");
        }

        var portalVersion = Text(document, "portalVersion");
        // An over-long portal version is cut to 40 characters instead of refusing the pack.
        if (portalVersion is not null && portalVersion.Length > 40)
        {
            portalVersion = portalVersion[..40];
        }

        var partInfo = new List<PackPartInfo>();
        var records = new Dictionary<string, List<JsonObject>>(StringComparer.Ordinal);
        if (document["parts"] is not JsonArray partsArray)
        {
            throw new KnowledgePackException("not_a_pack");
        }

        foreach (var node in partsArray)
        {
            // Each manifest entry must be an object with a valid name, the file name derived from
            // it, an int count and a string hash. The same part may not appear twice.
            if (node is not JsonObject part
                || Text(part, "name") is not { } partName || !PartName().IsMatch(partName)
                || Text(part, "file") != partName + ".json"
                || part["count"] is not JsonValue countValue || !countValue.TryGetValue<int>(out var count)
                || Text(part, "sha256") is not { } expected
                || records.ContainsKey(partName))
            {
                throw new KnowledgePackException("not_a_pack");
            }

            if (!entries.TryGetValue(partName + ".json", out var partBytes))
            {
                throw new KnowledgePackException("missing_part");
            }

            // The hash is checked over the raw stored bytes before they are parsed.
            if (!string.Equals(Sha256(partBytes), expected, StringComparison.Ordinal))
            {
                throw new KnowledgePackException("checksum");
            }

            var body = ParseObject(partBytes);
            // Example: a manifest count of 3 against 4 stored records fails here, as does any
            // non-object record or more than 20,000 records.
            if (body is null || Text(body, "part") != partName
                || body["records"] is not JsonArray recordsArray || recordsArray.Count != count
                || recordsArray.Count > MaxRecordsPerPart
                || recordsArray.Any(r => r is not JsonObject))
            {
                throw new KnowledgePackException("not_a_pack");
            }

            partInfo.Add(new PackPartInfo(partName, partName + ".json", count, expected));
            // The records are cloned out of the parsed array, so the returned objects have no
            // parent and can be attached elsewhere.
            records[partName] = recordsArray.Select(r => (JsonObject)r!.DeepClone()!).ToList();
        }

        // Example: "extra.json" present but not listed gives "extra", which has no record list, so
        // the pack is refused.
        if (entries.Keys.Any(f => f != "manifest.json" && !records.ContainsKey(Path.GetFileNameWithoutExtension(f)!))) // nothing extra, nothing hidden
        {
            throw new KnowledgePackException("bad_file_name");
        }

        return new KnowledgePack(name, created, portalVersion, formatVersion, partInfo, records);
    }

    /// <summary>
    /// Returns null for a missing key, a JSON null or a value that is not a string.
    /// </summary>
    private static string? Text(JsonObject o, string key) => o[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static JsonObject? ParseObject(byte[] bytes)
    {
        try
        {
            // Nesting deeper than 16 levels throws JsonException, which becomes null below.
            var node = JsonNode.Parse(bytes, documentOptions: new JsonDocumentOptions { MaxDepth = 16 });
            return node as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Reads at most <paramref name="max"/> bytes of one entry — a packed zip bomb is cut off, not unzipped.</summary>
    private static byte[] ReadAtMost(ZipArchiveEntry entry, long max)
    {
        // entry.Length is the uncompressed size the zip header claims, so an oversized entry is
        // refused before any decompression.
        if (entry.Length > max) // the advertised size already says no
        {
            throw new KnowledgePackException("too_large");
        }

        using var stream = entry.Open();
        using var memory = new MemoryStream();
        var buffer = new byte[81_920];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The bytes actually read are checked as well: with a 32 MB cap, a chunk that would
            // bring the total to 32 MB plus one byte throws before it is written.
            if (memory.Length + read > max)
            {
                throw new KnowledgePackException("too_large");
            }

            memory.Write(buffer, 0, read);
        }

        return memory.ToArray();
    }

    /// <summary>
    /// One to 40 lowercase letters, digits or hyphens, then ".json". Dots, slashes and uppercase
    /// letters do not match, and matching times out after 1000 ms.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9-]{1,40}\.json$", RegexOptions.None, 1000)]
    private static partial Regex FileName();

    [GeneratedRegex(@"^[a-z0-9-]{1,40}$", RegexOptions.None, 1000)]
    private static partial Regex PartName();
}
