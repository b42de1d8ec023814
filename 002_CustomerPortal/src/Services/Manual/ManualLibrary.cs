using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Extensions.AutoIdentifiers;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace CustomerPortal.Services.Manual;

/// <summary>
/// De ingebedde handleiding: de hoofdstukken in Markdown (een bestand per hoofdstuk met een
/// korte voorrede) plus schermafbeeldingen en hulpbestanden, als ingebedde bronnen in deze assembly.
/// </summary>
public sealed partial class ManualLibrary
{
    /// <summary>Voorvoegsel van de ingebedde bronnen in deze assembly.</summary>
    public const string ResourcePrefix = "CustomerPortal.Handleiding.";

    /// <summary>De vaste wortel-pagina van de handleiding in de portal.</summary>
    public const string PortalBase = "/handleiding";

    /// <summary>De map met de schermafbeeldingen.</summary>
    public const string ImageFolder = "afbeeldingen";

    /// <summary>De ingebedde handleiding, eenmalig gelezen.</summary>
    public static ManualLibrary Embedded => EmbeddedLibrary.Value;

    /// <summary>De hoofdstukken, in de voorgeschreven volgorde.</summary>
    public IReadOnlyList<ManualChapter> Chapters { get; }

    /// <summary>Alle delen van alle hoofdstukken, voor het zoeken.</summary>
    public IReadOnlyList<ManualSection> Sections { get; }

    /// <summary>De namen van alle schermafbeeldingen.</summary>
    public IReadOnlyCollection<string> ImageNames => _images.Keys;

    /// <summary>De namen van de overige ingebedde bestanden (stijl, werkscript ...).</summary>
    public IReadOnlyCollection<string> AssetNames => _assets.Keys;

    /// <summary>Het eerste hoofdstuk.</summary>
    public ManualChapter Home => Chapters[0];

    public ManualLibrary(IEnumerable<ManualChapter> chapters, IReadOnlyDictionary<string, byte[]> images, IReadOnlyDictionary<string, byte[]> assets)
    {
        // Sorted by Order, then by slug with ordinal comparison, so chapters with equal Order
        // always appear in the same order; the first one becomes Home, which throws when there are
        // no chapters.
        Chapters = chapters.OrderBy(c => c.Order).ThenBy(c => c.Slug, StringComparer.Ordinal).ToList();
        // Copied with a case-insensitive comparer, so Image("Foo.PNG") finds "foo.png"; two keys
        // differing only in case make this constructor throw.
        _images = new Dictionary<string, byte[]>(images, StringComparer.OrdinalIgnoreCase);
        _assets = new Dictionary<string, byte[]>(assets, StringComparer.OrdinalIgnoreCase);

        var sections = new List<ManualSection>();
        foreach (var chapter in Chapters)
        {
            var document = Markdig.Markdown.Parse(chapter.Markdown, _pipeline);
            // De ankers van alle blokken en de kopjes van niveau 2 en 3.
            var headings = new List<ManualHeading>();
            var anchors = new HashSet<string>(StringComparer.Ordinal);
            foreach (var block in document.Descendants<Block>())
            {
                // Every block id counts, not only level 2 and 3 headings, so Anchors also holds
                // ids of level 1 and deeper headings and of explicit attributes.
                if (block.GetAttributes().Id is { Length: > 0 } id) anchors.Add(id);
            }
            foreach (var heading in document.Descendants<HeadingBlock>().Where(h => h.Level is 2 or 3))
            {
                // A heading without an id gets an empty string, which yields a section link of
                // just "#".
                headings.Add(new ManualHeading(heading.Level, heading.GetAttributes().Id ?? "", PlainText(heading.Inline)));
            }
            chapter.Headings = headings;
            chapter.Anchors = anchors;
            sections.AddRange(SectionsOf(chapter, document));
        }
        Sections = sections;
    }

    /// <summary>Het hoofdstuk met deze slug (zonder onderscheid tussen hoofdletters en kleine letters); zonder slug het eerste hoofdstuk.</summary>
    public ManualChapter? Find(string? slug) => slug is { Length: > 0 }
        ? Chapters.FirstOrDefault(c => string.Equals(c.Slug, slug, StringComparison.OrdinalIgnoreCase))
        : Home;

    /// <summary>De ingebedde schermafbeelding met deze naam, of niets.</summary>
    public byte[]? Image(string name) => _images.GetValueOrDefault(name);

    /// <summary>Het ingebedde hulpbestand met deze naam, of niets.</summary>
    public byte[]? Asset(string name) => _assets.GetValueOrDefault(name);

    /// <summary>De verwijzing naar een hoofdstuk (en desgewenst een onderdeel), in beide opmaaksoorten.</summary>
    public string Href(ManualChapter chapter, string? anchor, ManualLinkStyle style)
    {
        // In standalone files the first chapter is written as index.html and every other chapter
        // as slug.html; portal routes always use the slug.
        var page = style == ManualLinkStyle.Portal ? (PortalBase + "/" + chapter.Slug) : (chapter == Home ? "index.html" : chapter.Slug + ".html");
        return string.IsNullOrEmpty(anchor) ? page : page + "#" + anchor;
    }

    /// <summary>De verwijzing naar een schermafbeelding, in beide opmaaksoorten.</summary>
    public static string ImageHref(string file, ManualLinkStyle style) =>
        style == ManualLinkStyle.Portal ? $"{PortalBase}/{ImageFolder}/{file}" : $"{ImageFolder}/{file}";

    /// <summary>De verwijzing naar een ingesloten stijl- of werkbestand, in beide opmaaksoorten.</summary>
    public static string AssetHref(string file, ManualLinkStyle style) =>
        style == ManualLinkStyle.Portal ? $"/handleiding/{file}" : file;

    /// <summary>Het lichaam van dit hoofdstuk in HTML, eenmalig gebouwd en daarna onthouden.</summary>
    public string BodyHtml(ManualChapter chapter, ManualLinkStyle style) => _html.GetOrAdd((chapter.Slug, style), _ => Render(chapter, style));

    private string Render(ManualChapter chapter, ManualLinkStyle style)
    {
        var document = Markdig.Markdown.Parse(chapter.Markdown, _pipeline);

        // Links are rewritten on the parsed tree before rendering, so Markdig still encodes the
        // new URLs when it writes them.
        foreach (var leaf in document.Descendants<LinkInline>())
        {
            var url = leaf.Url ?? "";
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Elke verwijzing naar iets buiten de handleiding opent in een nieuw tabblad.
                var attributes = leaf.GetAttributes();
                // AddPropertyIfNotExist keeps a target or rel that the author already set in the
                // Markdown.
                attributes.AddPropertyIfNotExist("target", "_blank");
                attributes.AddPropertyIfNotExist("rel", "noopener noreferrer");
                attributes.AddClass("extern");
            }
            else if (leaf.IsImage && url.StartsWith(ImageFolder + "/", StringComparison.Ordinal))
            {
                // "afbeeldingen/scherm.png" keeps only "scherm.png" and becomes
                // "/handleiding/afbeeldingen/scherm.png" in the portal or stays relative in a
                // file.
                leaf.Url = ImageHref(url[(ImageFolder.Length + 1)..], style);
            }
            else if (ChapterLink().Match(url) is { Success: true } link && Find(link.Groups["slug"].Value) is { } target)
            {
                // A link is rewritten only when the slug matches a chapter; a link to an unknown
                // chapter keeps its ".md" URL.
                leaf.Url = Href(target, link.Groups["anchor"].Success ? link.Groups["anchor"].Value : null, style);
            }
        }

        using var writer = new StringWriter();
        var renderer = new HtmlRenderer(writer);
        _pipeline.Setup(renderer);
        renderer.Render(document);
        writer.Flush();

        // Een schermafbeelding die alleen in een alinea staat, wordt een figuur met bijschrift, en klikbaar.
        var html = writer.ToString();
        // This works on the rendered HTML, so it depends on Markdig writing attributes exactly as
        // src, alt and optional title; an image with other attributes or inside more text stays as
        // it is.
        html = LoneImage().Replace(html, m =>
        {
            var src = m.Groups["src"].Value;
            var alt = m.Groups["alt"].Value;
            // The caption falls back to the alt text; both are taken from already encoded HTML, so
            // they are not encoded again.
            var caption = m.Groups["title"].Success ? m.Groups["title"].Value : alt;
            return $"<figure class=\"screenshot\"><a href=\"{src}\" target=\"_blank\" rel=\"noopener\"><img src=\"{src}\" alt=\"{alt}\" loading=\"lazy\" /></a><figcaption>{caption}</figcaption></figure>";
        });
        return html;
    }

    /// <summary>De delen van het hoofdstuk: een stuk tekst per kopje van niveau 2 of 3.</summary>
    private IEnumerable<ManualSection> SectionsOf(ManualChapter chapter, MarkdownDocument document)
    {
        string? id = null;
        var title = chapter.Title;
        var text = new StringBuilder();
        foreach (var block in document)
        {
            if (block is HeadingBlock heading && (heading.Level is 2 or 3))
            {
                // The first yield holds the text before the first level 2 or 3 heading, under the
                // chapter title with a null id; it is yielded even when that text is empty.
                yield return new ManualSection(chapter, id, title, Squash(text.ToString()));
                id = heading.GetAttributes().Id;
                title = PlainText(heading.Inline);
                text.Clear();
            }
            else
            {
                if (block is HeadingBlock { Level: 1 }) continue;   // de titel van het hoofdstuk telt niet mee

                // De leestekst van dit blok, zonder de opmaaktekens van Markdown.
                if (block is HtmlBlock) continue;           // HTML-blokken horen niet bij de leestekst
                // The substring is clamped to the end of the Markdown in case a block span runs
                // past it.
                text.Append(' ').Append(MarkdownToText(chapter.Markdown.Substring(block.Span.Start, Math.Max(0, Math.Min(block.Span.Length, chapter.Markdown.Length - block.Span.Start)))));
            }
        }
        yield return new ManualSection(chapter, id, title, Squash(text.ToString()));
    }

    private static string Squash(string text)
    {
        var compact = Whitespace().Replace(text, " ").Trim();
        // The search text is cut to 700 characters after whitespace is collapsed, which keeps the
        // index small.
        return compact.Length > 700 ? compact[..700] : compact;
    }

    private static string MarkdownToText(string markdown)
    {
        var text = MarkdownImage().Replace(markdown, "$1");
        text = MarkdownLink().Replace(text, "$1");
        // Attribute openers and container fences are blanked before the mark regex strips the
        // remaining symbols.
        text = text.Replace("{#", " ").Replace(":::", " ");
        return MarkdownMarks().Replace(text, " ");
    }

    private static string PlainText(ContainerInline? inline)
    {
        if (inline is null) return "";
        var text = new StringBuilder();
        foreach (var child in inline.Descendants<Inline>())
        {
            // Only literal and code text count, so a heading title loses emphasis markers but
            // keeps their words.
            if (child is LiteralInline literal) text.Append(literal.Content.ToString());
            else if (child is CodeInline code) text.Append(code.Content);
        }
        return text.ToString().Trim();
    }

    /// <summary>Alle hoofdstukken uit de ingebedde bronnen van deze assembly.</summary>
    public static ManualLibrary FromAssembly(Assembly assembly)
    {
        var chapters = new List<ManualChapter>();
        var images = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)))
        {
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            var file = name[ResourcePrefix.Length..];
            // Resource names carry a kind after the prefix: "md." for chapters, "img." for images
            // and "asset." for other files; any other name is skipped.
            if (file.StartsWith("md.", StringComparison.Ordinal)) chapters.Add(ParseChapter(file.Substring(3), Encoding.UTF8.GetString(buffer.ToArray())));
            else if (file.StartsWith("img.", StringComparison.Ordinal)) images[file.Substring(4)] = buffer.ToArray();
            else if (file.StartsWith("asset.", StringComparison.Ordinal)) assets[file.Substring(6)] = buffer.ToArray();
        }
        return new ManualLibrary(chapters, images, assets);
    }

    private static readonly Lazy<ManualLibrary> EmbeddedLibrary = new(() => FromAssembly(typeof(ManualLibrary).Assembly));

    /// <summary>Een hoofdstuk uit een bronbestand: de voorrede tussen streepjes, dan de Markdown zelf.</summary>
    public static ManualChapter ParseChapter(string fileName, string source)
    {
        // Line endings are normalised and a byte order mark is removed before the front matter is
        // checked, which has to start at the first character.
        source = source.Replace("\r\n", "\n").TrimStart('\uFEFF');
        var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var body = source;
        // The front matter runs from an opening "---" line to the next "\n---\n"; without a
        // closing line the whole source is treated as body.
        if (source.StartsWith("---\n", StringComparison.Ordinal) && source.IndexOf("\n---\n", 4, StringComparison.Ordinal) is > 0 and var end)
        {
            foreach (var line in source.Substring(4, end - 4).Split('\n'))
            {
                var colon = line.IndexOf(':');
                // Only the first colon splits, so a value may contain colons; a later duplicate
                // key overwrites an earlier one.
                if (colon > 0) meta[line[..colon].Trim()] = line[(colon + 1)..].Trim().Trim('"');
            }
            // end + 5 skips the closing "\n---\n".
            body = source[(end + 5)..];
        }

        var slug = meta.GetValueOrDefault("slug") ?? Path.GetFileNameWithoutExtension(fileName);
        return new ManualChapter
        {
            Slug = slug,
            Title = meta.GetValueOrDefault("title") ?? slug,
            Order = int.TryParse(meta.GetValueOrDefault("order"), out var order) ? order : 99,
            Summary = meta.GetValueOrDefault("summary"),
            Audience = meta.GetValueOrDefault("audience"),
            Markdown = body
        };
    }

    public static string Encode(string text) => System.Net.WebUtility.HtmlEncode(text);

    // Verwijzingen naar een ander hoofdstuk: "beheren.md" of "./beheren.md", eventueel met een anker.
    [GeneratedRegex(@"^(?:\./)?(?<slug>[a-z0-9-]+)\.md(?:#(?<anchor>[A-Za-z0-9_-]+))?$")]
    private static partial Regex ChapterLink();

    [GeneratedRegex(@"<p><img src=""(?<src>[^""]+)"" alt=""(?<alt>[^""]*)""(?: title=""(?<title>[^""]*)"")? ?/></p>")]
    private static partial Regex LoneImage();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    [GeneratedRegex(@"!\[([^\]]*)\]\([^)]*\)")]
    private static partial Regex MarkdownImage();

    [GeneratedRegex(@"\[([^\]]*)\]\([^)]*\)")]
    private static partial Regex MarkdownLink();

    [GeneratedRegex(@"[*_`#>|]+|<!--.*?-->|\{[^}]*\}")]
    private static partial Regex MarkdownMarks();

    private readonly Dictionary<string, byte[]> _images;
    private readonly Dictionary<string, byte[]> _assets;
    private readonly MarkdownPipeline _pipeline = new MarkdownPipelineBuilder().UseAutoIdentifiers(AutoIdentifierOptions.GitHub).UseAdvancedExtensions().Build();
    private readonly ConcurrentDictionary<(string Slug, ManualLinkStyle Style), string> _html = new();
}
