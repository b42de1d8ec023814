/*
 * Cleans mailing HTML bodies down to a whitelist of tags, attributes and CSS declarations, builds
 * HTML from plain text, and derives the plain-text alternative from HTML. Sanitize scans the input
 * by hand, encodes text, drops whole dangerous elements, and tracks the tags it has written so
 * each one it opens gets a close tag. ReadAttributes, Keep, Href, Src and Style decide which
 * attribute values survive. Src rewrites the portal's own images into the exact relative
 * `src="/Admin/Mailings/Image/{guid}"` form that ImageIds and ForEmail later match. ToText
 * tokenizes the HTML to produce the plain-text body, and HasContent relies on it to judge
 * emptiness.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Mailings;

public static partial class MailingHtml
{
    /// <summary>
    /// Used both to build URLs and as literal text inside the regex patterns below, so it must
    /// contain no regex metacharacters.
    /// </summary>
    public const string ImagePath = "/Admin/Mailings/Image/";

    /// <summary>
    /// The "D" format is the hyphenated 36-character form, which is what OwnImage and
    /// ImageReference capture.
    /// </summary>
    public static string ImageUrl(Guid id) => ImagePath + id.ToString("D");

    /// <summary>
    /// The "N" format gives 32 hex digits, so the id is "img-" plus 32 characters, well inside
    /// CidPattern's 100-character limit.
    /// </summary>
    public static string ContentId(Guid id) => "img-" + id.ToString("N");

    /// <summary>
    /// Tags whose markup may be written out; a tag in neither this set nor Dropped loses its markup
    /// but keeps its inner text.
    /// </summary>
    private static readonly HashSet<string> Allowed = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "br", "div", "span", "b", "strong", "i", "em", "u", "s", "strike", "sub", "sup",
        "font", "small", "big", "ul", "ol", "li", "a", "img", "hr", "blockquote", "pre", "code",
        "h1", "h2", "h3", "h4", "h5", "h6", "table", "thead", "tbody", "tfoot", "tr", "td", "th",
        "caption", "colgroup", "col"
    };

    /// <summary>
    /// Elements removed together with everything up to their matching close tag.
    /// </summary>
    private static readonly HashSet<string> Dropped = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "style", "iframe", "frame", "frameset", "object", "embed", "applet",
        "noscript", "noembed", "template", "svg", "math", "head", "title", "textarea",
        "select", "option", "xml", "meta", "link", "base", "audio", "video", "canvas", "button"
    };

    /// <summary>
    /// These are never pushed onto Sanitize's open-tag list, so no close tag is generated for them.
    /// </summary>
    private static readonly HashSet<string> Void = new(StringComparer.OrdinalIgnoreCase) { "br", "img", "hr", "col" };

    /// <summary>
    /// Read only by ToText, to decide where paragraph breaks go.
    /// </summary>
    private static readonly HashSet<string> Block = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "ul", "ol", "li", "blockquote", "pre", "h1", "h2", "h3", "h4", "h5", "h6",
        "table", "tr", "hr", "caption"
    };

    /// <summary>
    /// The "*" entry applies to every allowed tag and Keep adds the tag's own entry to it; an
    /// allowed tag without an entry gets only the global four.
    /// </summary>
    private static readonly Dictionary<string, string[]> Attributes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["*"] = ["style", "align", "dir", "title"],
        ["a"] = ["href"],
        ["img"] = ["src", "alt", "width", "height"],
        ["font"] = ["face", "color", "size"],
        ["table"] = ["width", "border", "cellpadding", "cellspacing", "bgcolor"],
        ["td"] = ["colspan", "rowspan", "width", "height", "valign", "bgcolor"],
        ["th"] = ["colspan", "rowspan", "width", "height", "valign", "bgcolor"],
        ["tr"] = ["valign", "bgcolor"],
        ["col"] = ["width", "span"],
        ["colgroup"] = ["width", "span"],
        ["ol"] = ["start", "type"],
        ["li"] = ["value"]
    };

    /// <summary>
    /// Style keeps a declaration only if its property is listed here.
    /// </summary>
    private static readonly HashSet<string> CssProperties = new(StringComparer.OrdinalIgnoreCase)
    {
        "color", "background-color", "font-family", "font-size", "font-weight", "font-style",
        "font-variant", "text-decoration", "text-decoration-line", "text-align", "text-indent",
        "text-transform", "line-height", "letter-spacing", "vertical-align", "white-space",
        "list-style-type", "margin", "margin-top", "margin-right", "margin-bottom", "margin-left",
        "padding", "padding-top", "padding-right", "padding-bottom", "padding-left", "border",
        "border-top", "border-right", "border-bottom", "border-left", "border-color",
        "border-style", "border-width", "border-collapse", "border-spacing", "width", "height",
        "max-width", "min-width", "float"
    };

    // The second alternative accepts bare color names.
    [GeneratedRegex(@"^#[0-9a-fA-F]{3,8}$|^[a-zA-Z]{3,20}$|^rgba?\([\d\s.,%]+\)$")]
    private static partial Regex ColorPattern();

    /// <summary>
    /// Word characters, spaces, commas, apostrophes and hyphens, e.g. "Arial, 'Times New Roman'".
    /// </summary>
    [GeneratedRegex(@"^[\w\s,'\-]{1,100}$")]
    private static partial Regex FontPattern();

    // Width, start and similar: "150", "50%" or "2px".
    [GeneratedRegex(@"^\d{1,4}(?:\.\d+)?(?:%|px)?$")]
    private static partial Regex SizePattern();

    /// <summary>
    /// Rejects semicolons, colons, double quotes, backslashes and angle brackets in a CSS value; an
    /// empty value matches, but Style has already discarded those.
    /// </summary>
    [GeneratedRegex(@"^[#\w\s,.%()'\-+!/]*$")]
    private static partial Regex CssValuePattern();

    /// <summary>
    /// The whole href must be a single placeholder such as "{{ first name }}".
    /// </summary>
    [GeneratedRegex(@"^\{\{\s*[\w ]{1,40}\s*\}\}$")]
    private static partial Regex PlaceholderOnly();

    [GeneratedRegex(@"^(?:https?://[^/\s""'<>]+)?" + ImagePath + @"([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})(?:\?[^""'<>\s]*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex OwnImage();

    /// <summary>
    /// A cid: reference to an embedded part of the message.
    /// </summary>
    [GeneratedRegex(@"^cid:[A-Za-z0-9._@\-]{1,100}$")]
    private static partial Regex CidPattern();

    /// <summary>
    /// Matches only the double-quoted, relative form Sanitize writes via ImageUrl, so any match
    /// parses as a GUID.
    /// </summary>
    [GeneratedRegex("src=\"" + ImagePath + "([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\"")]
    private static partial Regex ImageReference();

    /// <summary>
    /// Only https addresses are turned into links by FromPlain; http ones stay plain text.
    /// </summary>
    [GeneratedRegex("https://[^\\s<>\"]+")]
    private static partial Regex LinkPattern();

    /// <summary>
    /// Scans left to right, alternating between text runs and tags, and writes only whitelisted
    /// tags with validated attributes.
    /// </summary>
    public static string Sanitize(string? html)
    {
        // Null, empty or whitespace-only input yields an empty string.
        if (string.IsNullOrWhiteSpace(html)) return "";
        var output = new System.Text.StringBuilder(html.Length);
        // Names of written tags not yet closed, innermost last.
        var open = new List<string>();
        var index = 0;
        while (index < html.Length)
        {
            // Text before the next "<", or all remaining text if there is none, goes through Text
            // to be encoded.
            var lt = html.IndexOf('<', index);
            if (lt < 0)
            {
                Text(output, html[index..]);
                break;
            }
            Text(output, html[index..lt]);
            index = lt;
            // A comment is skipped; an unterminated one swallows the rest of the input.
            if (Starts(html, index, "<!--"))
            {
                var end = html.IndexOf("-->", index + 4, StringComparison.Ordinal);
                index = end < 0 ? html.Length : end + 3;
                continue;
            }
            // An unterminated declaration likewise consumes everything that follows.
            if (index + 1 < html.Length && html[index + 1] is '!' or '?')
            {
                // Doctype, CDATA and processing instructions.
                var end = html.IndexOf('>', index);
                index = end < 0 ? html.Length : end + 1;
                continue;
            }
            // The tag name is ASCII letters and digits and must start with a letter, so "a < b" or
            // "<3" leaves the "<" as text, encoded as "&lt;".
            var closing = index + 1 < html.Length && html[index + 1] == '/';
            var nameStart = index + (closing ? 2 : 1);
            var nameEnd = nameStart;
            while (nameEnd < html.Length && char.IsAsciiLetterOrDigit(html[nameEnd])) nameEnd++;
            if (nameEnd == nameStart || !char.IsAsciiLetter(html[nameStart]))
            {
                // A stray "<" stays in the text as an encoded character.
                Text(output, "<");
                index++;
                continue;
            }
            // Attributes are read for closing tags too, so that the whole tag is consumed.
            var name = html[nameStart..nameEnd].ToLowerInvariant();
            var (attributes, next) = ReadAttributes(html, nameEnd);
            index = next;

            if (closing)
            {
                // A close tag with no open match is ignored. For "<b><i>x</b>", the output is
                // "<b><i>x</i></b>", and a later "</i>" is dropped.
                var match = open.LastIndexOf(name);
                if (match >= 0)
                {
                    // Close anything still open inside it first.
                    for (var i = open.Count - 1; i >= match; i--) output.Append("</").Append(open[i]).Append('>');
                    open.RemoveRange(match, open.Count - match);
                }
                continue;
            }
            // The name holds only ASCII letters and digits, so inserting it into the pattern needs
            // no escaping. A self-closed "<script/>" removes only the tag. An unclosed dropped
            // element removes the rest of the document.
            if (Dropped.Contains(name))
            {
                // Everything up to the matching close tag goes, markup too.
                var close = Regex.Match(html[index..], @"</\s*" + name + @"\s*>", RegexOptions.IgnoreCase);
                if (!html[..index].EndsWith("/>", StringComparison.Ordinal))
                    index = close.Success ? index + close.Index + close.Length : html.Length;
                continue;
            }
            // Text between the tags of an unknown element is still emitted by the next Text call.
            if (!Allowed.Contains(name)) continue; // unknown tag markup is dropped, its text is kept

            var kept = Keep(name, attributes);
            if (kept == null) continue; // an image without a known source gives nothing to show
            output.Append('<').Append(name);
            foreach (var (key, value) in kept)
                output.Append(' ').Append(key).Append("=\"").Append(WebUtility.HtmlEncode(value)).Append('"');
            output.Append('>');
            if (!Void.Contains(name)) open.Add(name);
        }
        // Tags still open at the end are closed innermost first.
        for (var i = open.Count - 1; i >= 0; i--) output.Append("</").Append(open[i]).Append('>');
        return output.ToString().Trim();
    }

    /// <summary>
    /// Ordinal comparison at a position, done without taking a substring.
    /// </summary>
    private static bool Starts(string text, int at, string value) =>
        string.CompareOrdinal(text, at, value, 0, value.Length) == 0;

    /// <summary>
    /// Decodes, removes control characters except tab and newline (carriage returns go), then
    /// re-encodes. For example "&amp;#x3C;b&amp;#x3E;" becomes "&lt;b&gt;" and is written as
    /// "&amp;lt;b&amp;gt;".
    /// </summary>
    private static void Text(System.Text.StringBuilder output, string text)
    {
        if (text.Length == 0) return;
        // Decoding first gives the entity "&#x3C;" the same treatment as a literal angle
        // bracket, so stray markup cannot be smuggled through as an entity.
        var safe = new string(WebUtility.HtmlDecode(text)
            .Where(c => c == '\t' || c == '\n' || !char.IsControl(c)).ToArray());
        output.Append(WebUtility.HtmlEncode(safe));
    }

    // Reads "name=value" pairs up to the tag close, leaving the name lowercased.
    // Quoted values may hold spaces and ">"; a "/" between attributes is skipped
    // and a value ended directly by the next name starts a second attribute.
    private static (List<(string Name, string Value)> Attributes, int Next) ReadAttributes(string html, int i)
    {
        // The index ends just past the first unquoted ">".
        var attributes = new List<(string, string)>();
        while (i < html.Length)
        {
            while (i < html.Length && (char.IsWhiteSpace(html[i]) || html[i] == '/')) i++;
            // Input ending inside a tag returns html.Length, so the unfinished tag consumes the
            // rest.
            if (i >= html.Length) break;
            if (html[i] == '>') return (attributes, i + 1);
            var nameStart = i;
            while (i < html.Length && !char.IsWhiteSpace(html[i]) && html[i] is not ('/' or '=' or '>')) i++;
            var name = html[nameStart..i].ToLowerInvariant();
            while (i < html.Length && char.IsWhiteSpace(html[i])) i++;
            var value = "";
            if (i < html.Length && html[i] == '=')
            {
                i++;
                while (i < html.Length && char.IsWhiteSpace(html[i])) i++;
                // An unterminated quote takes the remainder of the input as the value.
                if (i < html.Length && html[i] is '"' or '\'')
                {
                    var quote = html[i];
                    var end = html.IndexOf(quote, i + 1);
                    end = end < 0 ? html.Length : end;
                    value = html[(i + 1)..end];
                    i = Math.Min(html.Length, end + 1);
                }
                else
                {
                    var end = i;
                    while (i < html.Length && !char.IsWhiteSpace(html[i]) && html[i] != '>') i++;
                    value = html[end..i];
                }
            }
            // A value is decoded so that Keep validates the real characters. An attribute with no
            // value gets an empty one, which Keep later drops. A bare "=x" has an empty name and
            // is skipped.
            if (name.Length > 0) attributes.Add((name, WebUtility.HtmlDecode(value)));
        }
        return (attributes, html.Length);
    }

    // Whitelisted attributes with validated values. Links admit http(s), mailto,
    // tel and bare placeholders; images admit this portal's own image endpoints
    // and cid: parts, anything else dropping the image.
    private static List<(string Name, string Value)>? Keep(string tag, List<(string Name, string Value)> attributes)
    {
        // The tag's own whitelist is combined with the global one.
        var allowed = Attributes["*"].Concat(Attributes.GetValueOrDefault(tag) ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var output = new List<(string Name, string Value)>();
        // Only the first occurrence of a name counts, even when its value fails validation, so a
        // later valid duplicate is still discarded.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, raw) in attributes)
        {
            if (!allowed.Contains(name) || !seen.Add(name)) continue; // an injected duplicate is dropped
            // Control characters are removed and the value trimmed before any pattern check.
            var value = new string(raw.Where(c => !char.IsControl(c)).ToArray()).Trim();
            // Every whitelisted attribute name has an arm here; the default arm returns null, so
            // the attribute is dropped.
            var kept = name switch
            {
                "style" => Style(value),
                "href" => Href(value),
                "src" => Src(value),
                "color" or "bgcolor" => ColorPattern().IsMatch(value) ? value : null,
                "face" => FontPattern().IsMatch(value) ? value : null,
                "start" or "width" or "value" or "span" or "size" or "colspan" or "rowspan"
                    or "height" or "border" or "cellpadding" or "cellspacing" =>
                    SizePattern().IsMatch(value) ? value : null,
                "align" => value.ToLowerInvariant() is "left" or "right" or "center" or "justify"
                    ? value.ToLowerInvariant() : null,
                "valign" => value.ToLowerInvariant() is "top" or "middle" or "bottom" or "baseline"
                    ? value.ToLowerInvariant() : null,
                "dir" => value.ToLowerInvariant() is "ltr" or "rtl" ? value.ToLowerInvariant() : null,
                "type" => value is "1" or "a" or "A" or "i" or "I" ? value : null,
                "title" or "alt" => value.Length <= 300 ? value : value[..300],
                _ => null
            };
            // An attribute whose value is null or empty after validation is omitted.
            if (!string.IsNullOrEmpty(kept)) output.Add((name, kept));
        }
        // An img whose src was rejected or absent produces no tag at all.
        if (tag == "img" && !output.Any(a => a.Name == "src")) return null;
        return output;
    }

    /// <summary>
    /// Returns the value unchanged when accepted, otherwise null.
    /// </summary>
    private static string? Href(string value)
    {
        // A lone placeholder is kept as is.
        if (PlaceholderOnly().IsMatch(value)) return value;
        // Whitespace is removed before the prefix test, so a scheme split by spaces or tabs must
        // still be one of the four; the comparison ignores case.
        var lower = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
        return lower.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
               lower.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
               lower.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ||
               lower.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)
            ? value : null;
    }

    /// <summary>
    /// Returns a canonical value or null.
    /// </summary>
    private static string? Src(string value)
    {
        // Only this portal's own mailing images may be referenced directly.
        var image = OwnImage().Match(value);
        if (image.Success && Guid.TryParse(image.Groups[1].Value, out var id)) return ImageUrl(id);
        return CidPattern().IsMatch(value) ? value : null;
    }

    // Declarations only: a property whitelist, plain values, and nothing that can
    // load a resource or execute something.
    private static string? Style(string value)
    {
        var kept = new List<string>();
        foreach (var declaration in value.Split(';'))
        {
            // A declaration without a property before its colon is skipped.
            var colon = declaration.IndexOf(':');
            if (colon <= 0) continue;
            var property = declaration[..colon].Trim().ToLowerInvariant();
            var propertyValue = declaration[(colon + 1)..].Trim();
            var lower = propertyValue.ToLowerInvariant();
            // For "color:red;background:url(x)", only "color: red" is kept, since background is
            // not listed and url( is refused anyway.
            if (!CssProperties.Contains(property) || propertyValue.Length == 0 || propertyValue.Length > 200
                || !CssValuePattern().IsMatch(propertyValue) || lower.Contains("url(")
                || lower.Contains("expression") || lower.Contains("javascript") || lower.Contains("/*")
                || lower.Contains("image")) continue;
            kept.Add(property + ": " + propertyValue);
        }
        // Returning null makes Keep drop the style attribute.
        return kept.Count == 0 ? null : string.Join("; ", kept);
    }

    // Every image a body refers to by its own endpoint.
    public static IReadOnlySet<Guid> ImageIds(string? html) => string.IsNullOrEmpty(html)
        ? new HashSet<Guid>()
        : ImageReference().Matches(html).Select(m => Guid.Parse(m.Groups[1].Value)).ToHashSet();

    // Each of the portal's own image references becomes the cid of the message's
    // embedded copy.
    public static string ForEmail(string html) => ImageReference()
        .Replace(html, m => "src=\"cid:" + ContentId(Guid.Parse(m.Groups[1].Value)) + "\"");

    /// <summary>
    /// An image counts as content even when the body has no visible text.
    /// </summary>
    public static bool HasContent(string? html) =>
        !string.IsNullOrWhiteSpace(html) && (html.Contains("<img", StringComparison.OrdinalIgnoreCase)
                                             || !string.IsNullOrWhiteSpace(ToText(html)));

    // A plain-text body becomes paragraphs, with links turned into real ones so
    // the plain-text alternative of the message is unchanged.
    public static string FromPlain(string? text)
    {
        var normalized = MailingTemplates.Clean(text);
        // An empty cleaned text yields an empty body.
        if (normalized.Length == 0) return "";
        var paragraphs = Regex.Split(normalized, @"\n{2,}");
        var output = new System.Text.StringBuilder();
        foreach (var paragraph in paragraphs)
        {
            // The text and each address are encoded as links are added, so the only markup in the
            // result is the generated "<a>", "<p>" and "<br>" tags.
            var encoded = new System.Text.StringBuilder();
            var last = 0;
            // Links are matched on the raw paragraph, so an "&" in an address is written as
            // "&amp;" in both the href and the shown text.
            foreach (Match m in LinkPattern().Matches(paragraph))
            {
                encoded.Append(WebUtility.HtmlEncode(paragraph[last..m.Index]));
                var url = WebUtility.HtmlEncode(m.Value);
                encoded.Append($"<a href=\"{url}\">{url}</a>");
                last = m.Index + m.Length;
            }
            encoded.Append(WebUtility.HtmlEncode(paragraph[last..]));
            var body = encoded.ToString();
            output.Append("<p>").Append(body.Replace("\n", "<br>", StringComparison.Ordinal)).Append("</p>");
        }
        return output.ToString();
    }

    // The plain-text alternative of a body.
    public static string ToText(string? html)
    {
        // Null or empty input yields an empty string.
        if (string.IsNullOrEmpty(html)) return "";
        var output = new System.Text.StringBuilder();
        // The href of the open anchor and the output length where its text began.
        string? link = null;
        var linkStart = 0;
        // One entry per open list: whether it is ordered, and the last number written.
        var lists = new Stack<(bool Ordered, int Index)>();
        foreach (Match token in TokenPattern().Matches(html))
        {
            if (token.Groups["text"].Success)
            {
                // Runs of whitespace collapse to one space, and leading spaces are trimmed at the
                // start of a line.
                var text = WhitespacePattern().Replace(WebUtility.HtmlDecode(token.Value), " ");
                if (output.Length == 0 || output[^1] == '\n') text = text.TrimStart();
                output.Append(text);
                continue;
            }
            var name = token.Groups["name"].Value.ToLowerInvariant();
            var closing = token.Groups["close"].Success;
            switch (name)
            {
                case "br":
                    TrimLineEnd(output);
                    output.Append('\n');
                    break;
                // "<ol><li>a<li>b</ol>" yields "1. a" and "2. b" on separate lines; items in
                // unordered lists, or outside any list, get "- ".
                case "li" when !closing:
                    NewLine(output);
                    if (lists.Count > 0 && lists.Peek().Ordered)
                    {
                        var (ordered, number) = lists.Pop();
                        lists.Push((ordered, number + 1));
                        output.Append(number + 1).Append(". ");
                    }
                    else output.Append("- ");
                    break;
                case "ul" or "ol":
                    // An unmatched close tag leaves an empty stack as it is.
                    if (closing) { if (lists.Count > 0) lists.Pop(); } else lists.Push((name == "ol", 0));
                    Paragraph(output);
                    break;
                // Cells after the first on a line are joined with " | ", so "<tr><td>A<td>B" gives
                // "A | B".
                case "td" or "th" when !closing:
                    if (output.Length > 0 && output[^1] != '\n') output.Append(" | ");
                    break;
                // AttributeOf only finds double-quoted values, which is how Sanitize writes them.
                case "a" when !closing:
                    link = AttributeOf(token.Value, "href");
                    linkStart = output.Length;
                    break;
                case "a" when link != null:
                    // Output can shrink after the anchor opened, because TrimLineEnd removes
                    // trailing spaces, so the start is clamped.
                    linkStart = Math.Min(linkStart, output.Length);
                    var shown = output.ToString(linkStart, output.Length - linkStart).Trim();
                    if (!string.Equals(shown, link, StringComparison.OrdinalIgnoreCase)
                        && !link.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                        output.Append(shown.Length == 0 ? link : " (" + link + ")");
                    link = null;
                    break;
                // An image appears only through its alt text, in square brackets.
                case "img" when !closing:
                    var alt = AttributeOf(token.Value, "alt");
                    if (alt is { Length: > 0 }) output.Append('[').Append(alt).Append(']');
                    break;
                case "hr":
                    Paragraph(output);
                    output.Append("----------");
                    Paragraph(output);
                    break;
                // tr and li (including the closing li) end the line. Closing td/th and tbody/thead
                // add nothing. Other block tags leave a blank line.
                default:
                    if (Block.Contains(name) || name is "td" or "th" or "tbody" or "thead")
                    {
                        if (name is "tr" or "li") NewLine(output);
                        else if (name is not ("td" or "th" or "tbody" or "thead")) Paragraph(output);
                    }
                    break;
            }
        }
        // Non-breaking spaces become spaces, spaces before a line break go, and three or more
        // newlines collapse to one blank line.
        return Regex.Replace(Regex.Replace(output.ToString().Replace('\u00A0', ' '), @"[ \t]+\n", "\n"),
            @"\n{3,}", "\n\n").Trim();
    }

    /// <summary>
    /// Only spaces are removed, not tabs or newlines.
    /// </summary>
    private static void TrimLineEnd(System.Text.StringBuilder text)
    {
        while (text.Length > 0 && text[^1] == ' ') text.Length--;
    }

    /// <summary>
    /// Adds a line break unless the output is empty or already ends with one.
    /// </summary>
    private static void NewLine(System.Text.StringBuilder text)
    {
        TrimLineEnd(text);
        if (text.Length > 0 && text[^1] != '\n') text.Append('\n');
    }

    /// <summary>
    /// Leaves the output ending in a blank line: "abc" and "abc\n" both become "abc\n\n". Empty
    /// output stays empty.
    /// </summary>
    private static void Paragraph(System.Text.StringBuilder text)
    {
        NewLine(text);
        if (text.Length > 0 && (text.Length < 2 || text[^1] != '\n' || text[^2] != '\n')) text.Append('\n');
    }

    /// <summary>
    /// Requires whitespace before the name and a double-quoted value. The name is inserted into the
    /// pattern unescaped, and the callers pass plain literals.
    /// </summary>
    private static string? AttributeOf(string tag, string name)
    {
        var match = Regex.Match(tag, @"\s" + name + @"=""([^""]*)""", RegexOptions.IgnoreCase);
        return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
    }

    // One pass over tags and text keeps output in source order.
    [GeneratedRegex("(?<tag><(?<close>/)?(?<name>[a-zA-Z][a-zA-Z0-9]*)[^>]*>)|(?<text>[^<]+)")]
    private static partial Regex TokenPattern();

    /// <summary>
    /// Used by ToText to collapse any whitespace run into a single space.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespacePattern();
}
