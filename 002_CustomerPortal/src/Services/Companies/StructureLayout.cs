using System.Text.Json;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// Where the boxes of a company's structure drawing were put and the zoom it was left at, stored
/// as JSON in <c>Customer.StructureLayout</c>.
/// </summary>
public sealed class StructureLayout
{
    public const decimal MinZoom = 0.25m;
    public const decimal MaxZoom = 2m;

    public decimal Zoom { get; set; } = 1m;

    public Dictionary<string, LayoutPoint> Positions { get; set; } = new(StringComparer.Ordinal);

    public static decimal ClampZoom(decimal zoom) => Math.Clamp(zoom, MinZoom, MaxZoom);

    /// <summary>The stored layout; an empty one when nothing or nothing readable is stored.</summary>
    public static StructureLayout Read(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new StructureLayout();
        try
        {
            var layout = JsonSerializer.Deserialize<StructureLayout>(json) ?? new StructureLayout();
            layout.Positions = new Dictionary<string, LayoutPoint>(layout.Positions ?? [], StringComparer.Ordinal);
            layout.Zoom = ClampZoom(layout.Zoom);
            return layout;
        }
        catch (JsonException)
        {
            return new StructureLayout();
        }
    }

    public string Write() => JsonSerializer.Serialize(this);

    /// <summary>Drops the places of boxes that are not among <paramref name="keys"/>.</summary>
    public void Prune(IEnumerable<string> keys)
    {
        var keep = keys.ToHashSet(StringComparer.Ordinal);
        foreach (var key in Positions.Keys.Where(k => !keep.Contains(k)).ToList())
            Positions.Remove(key);
    }

    /// <summary>
    /// The positions the drawing's script posts: a JSON object of box keys to <c>{x, y}</c>.
    /// Null when it cannot be read.
    /// </summary>
    public static Dictionary<string, LayoutPoint>? ParsePositions(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, LayoutPoint>(StringComparer.Ordinal);
        try
        {
            var map = JsonSerializer.Deserialize<Dictionary<string, LayoutPoint>>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return map == null ? null : new Dictionary<string, LayoutPoint>(map, StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
