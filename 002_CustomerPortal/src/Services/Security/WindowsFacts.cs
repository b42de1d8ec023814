using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CustomerPortal.Services.Security;

/// <summary>
/// Decoded output of the security-probe helper script. Unknowns (null) reach the application as
/// 'not collected on this device' — never as a failure and never as 'off'.
/// </summary>
public sealed record WindowsFacts
{
    public const string FromService = "service";
    public const string FromProbe = "probe";

    public DateTimeOffset CollectedAt { get; init; }
    /// <summary>
    /// Payloads without a source are treated as coming from the service.
    /// </summary>
    public string Source { get; init; } = FromService;
    public string? Account { get; init; }
    public bool Elevated { get; init; }
    public EditionFacts? Edition { get; init; }
    public List<VolumeFacts>? Volumes { get; init; }
    public DefenderFacts? Defender { get; init; }
    public List<AntivirusFacts>? Antivirus { get; init; }
    public FirewallFacts? Firewall { get; init; }
    public PortalRuleFacts? PortalRule { get; init; }
    public LastUpdateFacts? LastUpdate { get; init; }
    public Dictionary<string, string> Errors { get; init; } = new();

    // The collector may write numbers as strings.
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    // WMI/PowerShell arrays are not guaranteed to serialize as arrays: a one-item collection
    // comes through as a scalar. These are the collections the application enumerates.
    private static readonly string[] ListProperties = ["volumes", "antivirus", "remote"];

    /// <summary>
    /// Decodes one payload. Returns null for empty input, for a JSON document that is not an
    /// object, and for text that is not JSON.
    /// </summary>
    public static WindowsFacts? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            // JsonDocument is disposable, and the element it produces is used only inside this
            // block. Normalize returns a separate element, not one tied to this document.
            using var document = JsonDocument.Parse(json.Trim());
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            // Unknown properties are ignored by default, and the Web defaults match keys
            // case-insensitively.
            return Normalize(document.RootElement).Deserialize<WindowsFacts>(Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The canonical encoding, readable by <see cref="Parse"/>.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    private static JsonElement Normalize(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return element;
        }
        // The tree is re-parsed into a mutable JsonNode because JsonElement is read-only. The
        // result is serialized back so that Deserialize reads the rewritten shape.
        var root = JsonNode.Parse(element.GetRawText())!.AsObject();
        Normalize(root);
        return JsonSerializer.SerializeToElement(root);
    }

    internal static void Normalize(JsonObject o)
    {
        // Iterates over a snapshot copy, because replacing o[key] while enumerating the live
        // object would invalidate the enumerator.
        foreach (var (key, node) in o.ToList())
        {
            // Wraps a lone object or value under a list key in a one-item array. An explicit null
            // stays null, and an array is left as it is, so normalizing twice gives the same
            // result.
            if (ListProperties.Contains(key, StringComparer.OrdinalIgnoreCase) && node is JsonObject or JsonValue)
            {
                // The node is deep-cloned because it is still attached to o, and a node can belong
                // to only one parent.
                o[key] = new JsonArray(node.DeepClone());
            }
            // Re-reads o[key] rather than reusing node, so that a freshly wrapped array is also
            // descended into.
            if (o[key] is JsonObject child)
            {
                Normalize(child);
            }
            else if (o[key] is JsonArray items)
            {
                // Only objects inside arrays are recursed into; nested arrays and bare values
                // inside an array are left untouched.
                foreach (var item in items.OfType<JsonObject>())
                {
                    Normalize(item);
                }
            }
        }
    }
}

public sealed record EditionFacts(string? ProductName, string? EditionId, string? InstallationType, string? Build)
{
    /// <summary>
    /// Returns false, not null, when EditionId is missing.
    /// </summary>
    public bool IsHome => EditionId?.StartsWith("Core", StringComparison.OrdinalIgnoreCase) == true;
    public bool IsServer => string.Equals(InstallationType, "Server", StringComparison.OrdinalIgnoreCase)
        || string.Equals(InstallationType, "Server Core", StringComparison.OrdinalIgnoreCase);
}
