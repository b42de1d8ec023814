namespace CustomerPortal.Services.Recognition.KnowledgePacks;

using System.Text.Json.Nodes;

/// <summary>Thing 3: a named, dated bundle of the record boxes of one or more recognizer parts — the portal exports one to
/// a <c>.cpkennis</c> file and restores one out of it, so knowledge (the lists a recognizer works from) can be carried
/// across installations and set aside in between. The file is a zip: <c>manifest.json</c> plus one checksummed part per
/// recognizer.</summary>
public sealed record KnowledgePack(string Name, DateOnly Created, string? PortalVersion, int FormatVersion,
    IReadOnlyList<PackPartInfo> Parts, IReadOnlyDictionary<string, List<JsonObject>> Records);

/// <summary>Thing 3: what the manifest says about one part — its name, file, record count and checksum.</summary>
public sealed record PackPartInfo(string Name, string File, int Count, string Sha256);
