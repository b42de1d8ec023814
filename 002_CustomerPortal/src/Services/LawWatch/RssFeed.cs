using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CustomerPortal.Services.LawWatch;

/// <summary>Reads the items of an RSS 2.0 feed (the Belastingdienst news feeds).</summary>
public static class RssFeed
{
    /// <summary>
    /// The feed's items; the identity is the guid, else the link. Markup in the description is
    /// dropped. A body that is no XML throws a <see cref="LawWatchFetchException"/>.
    /// </summary>
    public static List<SourceItem> Parse(string body)
    {
        XDocument document;
        try
        {
            document = XDocument.Parse(body);
        }
        catch (System.Xml.XmlException ex)
        {
            throw new LawWatchFetchException("RSS: " + ex.Message, ex);
        }

        var items = new List<SourceItem>();
        foreach (var item in document.Descendants().Where(e => e.Name.LocalName == "item"))
        {
            string? Field(string name) =>
                item.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() is { Length: > 0 } v ? v : null;

            var link = Field("link") ?? "";
            var identity = Field("guid") ?? link;
            if (identity.Length == 0) continue;
            DateTimeOffset? published = DateTimeOffset.TryParse(Field("pubDate"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var at) ? at : null;
            var summary = WebUtility.HtmlDecode(Regex.Replace(Field("description") ?? "", "<[^>]+>", " ")).Trim();
            items.Add(new SourceItem(identity, Field("title") ?? link, link, summary, published));
        }
        return items;
    }
}
