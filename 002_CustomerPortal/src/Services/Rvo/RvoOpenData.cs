using System.Globalization;
using System.Text.Json;

namespace CustomerPortal.Services.Rvo;

/// <summary>
/// The open data of RVO.nl ("Subsidies en financiering"): the paged JSON list of schemes, read
/// into <see cref="RvoItem"/>s.
/// </summary>
public static class RvoOpenData
{
    /// <summary>Where the list is read; the setting <c>Rvo:OpenDataUrl</c> sets it at start.</summary>
    public static string BaseAddress { get; set; } = "https://www.rvo.nl/api/v1/opendata/subsidies";

    /// <summary>The address of one page of the list, counted from zero.</summary>
    public static string PageUrl(int page) =>
        BaseAddress + (BaseAddress.Contains('?') ? "&" : "?") + "page=" + page.ToString(CultureInfo.InvariantCulture);

    /// <summary>The schemes on one page. Empty when the page holds none or cannot be read.</summary>
    public static List<RvoItem> Parse(string body)
    {
        var items = new List<RvoItem>();
        if (Rows(body) is not { } rows) return items;
        foreach (var row in rows)
        {
            var id = Text(row, "id", "uuid", "nid");
            var title = Text(row, "title", "name");
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(title)) continue;
            items.Add(new RvoItem(id.Trim(), title.Trim(), Text(row, "url", "link") ?? "",
                Text(row, "intro", "summary", "description"), Text(row, "type") ?? "",
                List(row, "sectors", "sector"), List(row, "targets", "targetGroups", "target_groups"),
                List(row, "subjects", "themes"), List(row, "tags"), List(row, "countries", "country"),
                Moment(Text(row, "created")), Moment(Text(row, "changed", "modified", "updated")),
                Text(row, "status"), Day(Text(row, "opensOn", "opens", "openingDate", "start")),
                Day(Text(row, "closesOn", "closes", "closingDate", "deadline", "end"))));
        }
        return items;
    }

    /// <summary>The start of a page as it came, cut at <paramref name="max"/> characters, for the settings page.</summary>
    public static string? Sample(string body, int max) =>
        string.IsNullOrWhiteSpace(body) ? null : body.Length <= max ? body : body[..max];

    /// <summary>The field names of the first scheme in a stored sample, each with its value as an example.</summary>
    public static List<(string Name, string Example)> Fields(string? sample)
    {
        var fields = new List<(string, string)>();
        if (string.IsNullOrWhiteSpace(sample) || Rows(sample) is not { } rows || rows.Count == 0) return fields;
        foreach (var p in rows[0].EnumerateObject())
        {
            var example = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText();
            fields.Add((p.Name, example.Length <= 120 ? example : example[..120] + "…"));
        }
        return fields;
    }

    /// <summary>"open", "soon", "closed" or "other" for the status text RVO gives a scheme.</summary>
    public static string StatusKind(string? status)
    {
        var s = (status ?? "").Trim().ToLowerInvariant();
        if (s.Length == 0) return "other";
        if (s.Contains("binnenkort") || s.Contains("soon") || s.Contains("verwacht")) return "soon";
        if (s.Contains("gesloten") || s.Contains("closed") || s.Contains("niet meer") || s.Contains("beëindigd")) return "closed";
        if (s.Contains("open")) return "open";
        return "other";
    }

    /// <summary>Whether the title or intro says the scheme is closed.</summary>
    public static bool LooksClosed(string? title, string? intro)
    {
        var text = ((title ?? "") + " " + (intro ?? "")).ToLowerInvariant();
        return text.Contains("gesloten") || text.Contains("is beëindigd") || text.Contains("niet meer aanvragen")
            || text.Contains("kunt u niet meer");
    }

    // The page is a list of schemes, or an object holding one under a usual name.
    private static List<JsonElement>? Rows(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
                foreach (var name in new[] { "items", "results", "data", "subsidies" })
                    if (root.TryGetProperty(name, out var inner) && inner.ValueKind == JsonValueKind.Array)
                    {
                        root = inner;
                        break;
                    }
            return root.ValueKind == JsonValueKind.Array
                ? root.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).Select(e => e.Clone()).ToList()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static JsonElement? Field(JsonElement row, string[] names)
    {
        foreach (var p in row.EnumerateObject())
            if (names.Any(n => string.Equals(n, p.Name, StringComparison.OrdinalIgnoreCase))
                && p.Value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
                return p.Value;
        return null;
    }

    private static string? Text(JsonElement row, params string[] names) => Field(row, names) switch
    {
        { ValueKind: JsonValueKind.String } v => v.GetString(),
        { ValueKind: JsonValueKind.Number } v => v.GetRawText(),
        { ValueKind: JsonValueKind.Object } v => Name(v),
        _ => null,
    };

    private static List<string> List(JsonElement row, params string[] names) => Field(row, names) switch
    {
        { ValueKind: JsonValueKind.Array } v => v.EnumerateArray()
            .Select(e => e.ValueKind == JsonValueKind.Object ? Name(e) : e.ValueKind == JsonValueKind.String ? e.GetString() : null)
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()).ToList(),
        { ValueKind: JsonValueKind.String } v => (v.GetString() ?? "").Split([',', ';', '\n'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
        _ => [],
    };

    private static string? Name(JsonElement o) =>
        o.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()
        : o.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()
        : null;

    private static DateTimeOffset? Moment(string? s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var m) ? m : null;

    private static DateOnly? Day(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null
        : DateOnly.TryParseExact(s.Trim(), ["yyyy-MM-dd", "d-M-yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d
        : Moment(s) is { } m ? DateOnly.FromDateTime(m.UtcDateTime) : null;
}
