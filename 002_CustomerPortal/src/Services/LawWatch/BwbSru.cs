using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace CustomerPortal.Services.LawWatch;

/// <summary>
/// The BWB collection of wetten.overheid.nl, through its standard SRU
/// interface: What has been changed in a law since a date, and what a law is
/// called, straight from its own record.
/// </summary>
public static class BwbSru
{
    /// <summary>The SRU endpoint; the start sets it from the setting LawWatch:SruBaseUrl.</summary>
    public static string BaseUrl { get; set; } = "https://zoekservice.overheid.nl/sru/Search";

    /// <summary>
    /// The parameter that names the collection. It is not in the published
    /// interface description; without it the search runs across the data
    /// sources and answers that it is malformed. Proof of protocol is given at
    /// go-live, Part 13 A.3.
    /// </summary>
    public const string Connection = "x-connection";

    /// <summary>
    /// What was used first, a romanization that came from the web form
    /// rather than from the description. Anyone who has testified against
    /// the service since speaks of x-connection, which is the romanization
    /// the published description uses for its query example.
    /// </summary>
    public const string OldConnection = "xconnection";

    /// <summary>
    /// What has been changed in <paramref name="bwbId"/> since
    /// <paramref name="since"/> (time machine form, PRD 10.1.1). More than one
    /// version can be valid in one period.
    /// </summary>
    public static string ChangesUrl(
        string bwbId,
        DateOnly since,
        string connection = Connection)
        => Url(
            $"dcterms.identifier=={bwbId} and dcterms.modified>={since:yyyy-MM-dd}",
            50,
            connection);

    /// <summary>
    /// The record of a law now in force, which is where its title comes from
    /// (PRD 10.1.3).
    /// </summary>
    public static string LookupUrl(string bwbId, string connection = Connection)
        => Url($"dcterms.identifier=={bwbId}", 1, connection);

    /// <summary>
    /// Is the answer a diagnostic that the interface parameter was wrong.
    /// Distinguished from every other fault so that the other name is tried.
    /// </summary>
    public static bool IsUnsupportedParameter(string message)
        => message?.Contains("Unsupported Parameter", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// The query is escaped as one value, so its spaces, "==" and "&gt;=" travel intact; the
    /// identifier goes in as given.
    /// </summary>
    private static string Url(string query, int max, string connection)
        => $"{BaseUrl}?operation=searchRetrieve&version=2.0&{connection}=BWB" +
           $"&maximumRecords={max}&query={Uri.EscapeDataString(query)}";

    /// <summary>
    /// The law and the date of that version, as wetten.overheid.nl gives the
    /// article the same address a browser uses.
    /// </summary>
    public static string PageUrl(string bwbId, DateOnly? from)
        => $"https://wetten.overheid.nl/{bwbId}" +
           $"{(from is { } d ? "/" + d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "")}";

    /// <summary>
    /// The answer in XML. A diagnostic answer is raised rather than parsed to
    /// nothing, so that it is a run that reads failed rather than one that
    /// found nothing.
    /// </summary>
    public static List<SourceItem> Parse(string xml)
    {
        // Invalid XML is raised here as a fetch failure before any record is read.
        var document = LoadXml(xml);

        // Elements are matched by local name only, so the answer's namespace prefixes do not
        // matter.
        var diagnostic = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "diagnostic");

        if (diagnostic is not null)
        {
            // The message is preferred, then the details, then a fixed text, so the failure always
            // names something.
            var message =
                diagnostic.Descendants().FirstOrDefault(e => e.Name.LocalName == "message")?.Value
                ?? diagnostic.Descendants().FirstOrDefault(e => e.Name.LocalName == "details")?.Value
                ?? "SRU diagnostic";

            // A diagnostic is a non-OK outcome the service reported, not an
            // unreadable answer, so it is raised as a fetch failure.
            throw new LawWatchFetchException("wetten.overheid.nl: " + message.Trim());
        }

        var items = new List<SourceItem>();

        foreach (var record in document.Descendants().Where(e => e.Name.LocalName == "record"))
        {
            // A record without a usable identifier or start date has no identity and is skipped.
            var identifier = BwbIds.Normalize(Field("identifier", record));

            var start = Date(Field("geldigheidsperiode_startdatum", record));

            if (identifier is null || start is null)
            {
                continue;
            }

            var title = Field("title", record) ?? identifier;

            var end = Date(Field("geldigheidsperiode_einddatum", record));

            var modified = Date(Field("modified", record));

            // An end date in year 9999 stands for an open end and is worded as "valid from"
            // without an end.
            var summary = end is { } until && until.Year < 9999
                ? $"{title}: versie geldig van {start:yyyy-MM-dd} tot en met {until:yyyy-MM-dd}."
                : $"{title}: versie geldig vanaf {start:yyyy-MM-dd}.";

            // For example identifier X with start 2024-01-01 becomes identity "X/2024-01-01", so a
            // later version of the same law is a new item.
            items.Add(new SourceItem(
                Identity: $"{identifier}/{start:yyyy-MM-dd}",
                Title: title,
                Url: PageUrl(identifier, start),
                Summary: summary,
                PublishedAt: modified is { } m
                    ? new DateTimeOffset(m.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero)
                    : null,
                EffectiveDate: start,
                LawId: identifier,
                LawTitle: title));
        }

        // The time machine form returns one record per valid version leg in
        // the period, so two legs that start on the same day would be two
        // items with the same identity and the confirmation of an employee on
        // one of them would cover the other as well. The first of a kind is
        // kept.
        return items
            .GroupBy(i => i.Identity)
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>
    /// Only the first ten characters are read, so a value such as "2024-01-01T00:00:00Z" or one
    /// carrying a zone still yields the day; anything shorter or otherwise shaped gives null.
    /// </summary>
    private static DateOnly? Date(string? value)
        => value is { Length: >= 10 }
            && DateOnly.TryParseExact(
                value[..10],
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var day)
            ? day
            : null;

    /// <summary>
    /// Reads an xml document the answer is put into. An answer that is not
    /// valid XML (an HTML error page, a truncated body) is a coded fetch
    /// failure that names the parse failure, never an uncaught exception that
    /// loses the run.
    /// </summary>
    internal static XDocument LoadXml(string xml)
    {
        try
        {
            // DTD handling off (XML security rule): no external entity and no
            // external document type may be consulted, as wetten.overheid.nl's
            // answer never needs one.
            using var input = new StringReader(xml);

            // Prohibit makes a DOCTYPE itself an XmlException, which is raised below as a fetch
            // failure.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };

            using var reader = XmlReader.Create(input, settings);

            return XDocument.Load(reader);
        }
        catch (XmlException ex)
        {
            throw new LawWatchFetchException("The answer is not valid XML: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Only the first matching descendant counts; an empty or whitespace-only value is treated as
    /// absent.
    /// </summary>
    private static string? Field(string name, XElement record)
    {
        var value = record.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();

        return value is { Length: > 0 } ? value : null;
    }
}
