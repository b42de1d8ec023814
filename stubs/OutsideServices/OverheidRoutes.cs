// Stand-in for the overheid.nl SRU search of the basic law database (zoekservice.overheid.nl/sru/Search, collection BWB)
// and for the Belastingdienst RSS news feeds the law watch reads.
// SRU: /sru/Search answers searchRetrieve queries "dcterms.identifier==X", optionally "and dcterms.modified>=YYYY-MM-DD"
// or "and overheidbwb.geldigheidsdatum==YYYY-MM-DD", from <data>/overheid/bwb.json: a JSON list of law versions
// { "identifier", "title", "start", "end" (optional), "modified" }. An unknown query form gets an SRU diagnostic.
// RSS: /rss/{name} renders <data>/overheid/rss/{name}.json (a JSON list of { "title", "link", "guid", "description",
// "pubDate" }) as an RSS 2.0 feed; a missing file is 404.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

public static partial class OverheidRoutes
{
    public sealed record LawVersion(string Identifier, string Title, string Start, string? End, string? Modified);

    public sealed record FeedItem(string Title, string Link, string? Guid, string? Description, string? PubDate);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    [GeneratedRegex(@"^dcterms\.identifier==(\S+)(?: and (dcterms\.modified>=|overheidbwb\.geldigheidsdatum==)(\d{4}-\d{2}-\d{2}))?$")]
    private static partial Regex Query();

    public static void Map(WebApplication app, string dataDirectory)
    {
        var folder = Path.Combine(dataDirectory, "overheid");

        app.MapGet("/sru/Search", (HttpRequest request) =>
        {
            XNamespace sru = "http://docs.oasis-open.org/ns/search-ws/sruResponse";
            var query = request.Query["query"].ToString();
            var match = Query().Match(query);
            if (!match.Success)
                return Xml(new XElement(sru + "searchRetrieveResponse",
                    new XElement(sru + "diagnostics", new XElement("diagnostic",
                        new XElement("message", "Query not supported: " + query)))));

            var path = Path.Combine(folder, "bwb.json");
            var all = File.Exists(path) ? JsonSerializer.Deserialize<List<LawVersion>>(File.ReadAllText(path), Json) ?? [] : [];
            var day = match.Groups[3].Success ? DateOnly.ParseExact(match.Groups[3].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture) : (DateOnly?)null;
            var found = all.Where(v => v.Identifier == match.Groups[1].Value).Where(v => day is not { } d
                || (match.Groups[2].Value.StartsWith("dcterms")
                    ? v.Modified is { } m && DateOnly.Parse(m[..10], CultureInfo.InvariantCulture) >= d
                    : DateOnly.Parse(v.Start, CultureInfo.InvariantCulture) <= d
                      && (v.End is null || DateOnly.Parse(v.End, CultureInfo.InvariantCulture) >= d)));
            if (int.TryParse(request.Query["maximumRecords"], out var max)) found = found.Take(max);
            var records = found.Select(v => new XElement(sru + "record", new XElement(sru + "recordData",
                new XElement("owmskern", new XElement("identifier", v.Identifier), new XElement("title", v.Title),
                    v.Modified is null ? null : new XElement("modified", v.Modified)),
                new XElement("bwbipm", new XElement("geldigheidsperiode_startdatum", v.Start),
                    v.End is null ? null : new XElement("geldigheidsperiode_einddatum", v.End))))).ToList();
            return Xml(new XElement(sru + "searchRetrieveResponse",
                new XElement(sru + "numberOfRecords", records.Count), new XElement(sru + "records", records)));
        });

        app.MapGet("/rss/{name}", (string name) =>
        {
            var path = Path.Combine(folder, "rss", Path.GetFileName(name) + ".json");
            if (!File.Exists(path)) return Results.NotFound();
            var items = JsonSerializer.Deserialize<List<FeedItem>>(File.ReadAllText(path), Json) ?? [];
            return Xml(new XElement("rss", new XAttribute("version", "2.0"), new XElement("channel",
                new XElement("title", name),
                items.Select(i => new XElement("item", new XElement("title", i.Title), new XElement("link", i.Link),
                    new XElement("guid", i.Guid ?? i.Link), new XElement("description", i.Description ?? ""),
                    i.PubDate is null ? null : new XElement("pubDate", i.PubDate))))));
        });
    }

    private static IResult Xml(XElement root) =>
        Results.Text(new XDocument(root).ToString(), "application/xml; charset=utf-8");
}
