// Stand-in for DeepL's translate API (POST /v2/translate, the route of both the free and the paid host).
// Accepted keys: one a line in <data>/deepl/keys.txt. The translation is made from the word list
// <data>/deepl/nl-en.tsv (Dutch, a tab, English, one pair a line): outside tags, each listed word or
// phrase is replaced, longest first; other text and all tags come back as they were sent.
using System.Text.Json;
using System.Text.RegularExpressions;

public static class DeepLRoutes
{
    public static void Map(WebApplication app, string dataDirectory)
    {
        var folder = Path.Combine(dataDirectory, "deepl");
        app.MapPost("/v2/translate", async (HttpRequest request) =>
        {
            var header = request.Headers.Authorization.ToString();
            var key = header.StartsWith("DeepL-Auth-Key ", StringComparison.Ordinal) ? header["DeepL-Auth-Key ".Length..].Trim() : "";
            var keys = File.Exists(Path.Combine(folder, "keys.txt"))
                ? File.ReadAllLines(Path.Combine(folder, "keys.txt")).Select(l => l.Trim()).Where(l => l.Length > 0).ToHashSet()
                : [];
            if (!keys.Contains(key))
                return Results.Json(new { message = "Wrong endpoint or authorization key." }, statusCode: 403);

            var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
            var words = File.Exists(Path.Combine(folder, "nl-en.tsv"))
                ? File.ReadAllLines(Path.Combine(folder, "nl-en.tsv")).Select(l => l.Split('\t')).Where(p => p.Length == 2 && p[0].Length > 0)
                    .OrderByDescending(p => p[0].Length).ToList()
                : [];
            var translations = body.GetProperty("text").EnumerateArray()
                .Select(t => new { detected_source_language = "NL", text = Translate(t.GetString() ?? "", words) })
                .ToList();
            return Results.Json(new { translations });
        });
    }

    // Text between tags is translated; the tags themselves pass unchanged.
    private static string Translate(string text, List<string[]> words) =>
        string.Concat(Regex.Split(text, "(<[^>]*>)").Select(part => part.StartsWith('<') ? part : words.Aggregate(part,
            (current, pair) => Regex.Replace(current, @"(?<!\w)" + Regex.Escape(pair[0]) + @"(?!\w)", pair[1], RegexOptions.IgnoreCase))));
}
