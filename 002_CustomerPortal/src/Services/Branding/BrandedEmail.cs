using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Branding;

/// <summary>
/// The wrapping every message the portal sends leaves in. Written by hand and
/// inlined — mail clients do not load stylesheets — with the brand's logo
/// attached inline to the message.
/// </summary>
public static partial class BrandedEmail
{
    /// <summary>How the logo is referenced from the HTML, and the attachment's content id.</summary>
    public const string LogoContentId = "brand-logo";

    /// <summary>
    /// Marks a button in a message's text: the label between two marks, then
    /// the URL, on a line of its own.
    /// </summary>
    private const char ButtonMark = '\u0001';

    /// <summary>A line quoted from the message a reply follows.</summary>
    private const char QuoteMark = '\u0002';

    /// <summary>
    /// The Graph message, with the logo attached inline. <paramref name="text"/>
    /// is the already-rendered plain text — one place decides what a message
    /// says, and the HTML is this wrapping around it.
    /// </summary>
    public static Dictionary<string, object?> Message(
        Brand brand, string to, string subject, string text, string? replyTo = null)
    {
        var message = new Dictionary<string, object?>
        {
            ["subject"] = subject,
            ["body"] = new { contentType = "HTML", content = Html(brand, text) },
            ["toRecipients"] = new[] { new { emailAddress = new { address = to } } },
        };
        // Blank or whitespace-only values add no replyTo, and replies go to the sender.
        if (!string.IsNullOrWhiteSpace(replyTo))
            message["replyTo"] = new[] { new { emailAddress = new { address = replyTo } } };

        // Without a logo no attachment is sent, and Wrap prints the name as text instead of a cid
        // image.
        if (brand.Logo is { } logo)
            message["attachments"] = new[]
            {
                new Dictionary<string, object?>
                {
                    // Graph reads this type tag to pick the attachment kind. With isInline and
                    // contentId it lets "cid:brand-logo" resolve.
                    ["@odata.type"] = "#microsoft.graph.fileAttachment",
                    ["name"] = "logo" + Extension(logo.ContentType),
                    ["contentType"] = logo.ContentType,
                    ["contentBytes"] = Convert.ToBase64String(logo.Content),
                    ["contentId"] = LogoContentId,
                    ["isInline"] = true,
                },
            };

        return message;
    }

    /// <summary>
    /// <paramref name="text"/> is the message itself, or markup inside the
    /// mark/quote convention — links, buttons, the quoted reply — and leaves
    /// in that shape. A button turns into a table MS-Outlook will keep as one;
    /// the quote keeps the marks' line breaks, whatever the renderer did to
    /// the rest.
    /// </summary>
    public static string Html(Brand brand, string text) => Wrap(brand, Body(text, brand.Palette.Primary));

    /// <summary>
    /// A message the staff composed — formatting the rich-text editor
    /// produced, allow-listed to safe tags. Links without a style get the
    /// brand's readable link colour.
    /// </summary>
    public static string FormattedHtml(Brand brand, string cleanHtml)
    {
        var linkColor = BrandTheme.Readable(brand.Palette.Primary, "#ffffff");
        // Insert(2) puts the style straight after "<a". The pattern skips anchors already styled,
        // so their styles are kept.
        var styled = AnchorWithoutStyle().Replace(cleanHtml, match => match.Value.Insert(2, $" style=\"color:{linkColor}\""));
        return Wrap(brand, styled);
    }

    /// <summary>The frame every message leaves in — logo, body and the company's footer, tinted by a curated palette.</summary>
    private static string Wrap(Brand brand, string bodyHtml)
    {
        var settings = brand.Settings;
        var name = WebUtility.HtmlEncode(brand.DisplayName);
        var primary = brand.Palette.Primary;
        // Only a curated palette tints the backgrounds. Otherwise fixed greys are used, whatever
        // the accent.
        var background = brand.Palette.Curated ? BrandTheme.Mix("#f4f5f7", brand.Palette.Accent, 0.14) : "#f4f5f7";
        var panel = brand.Palette.Curated ? BrandTheme.Mix("#f8f9fa", brand.Palette.Accent, 0.08) : "#f8f9fa";
        // The muted grey is adjusted against the tinted panel it sits on, not against white.
        var muted = brand.Palette.Curated ? BrandTheme.Readable("#6c757d", panel) : "#6c757d";
        var logo = brand.Logo is null
            ? $"<span style=\"font-size:20px;font-weight:bold;color:{BrandTheme.Readable(primary, "#ffffff")}\">{name}</span>"
            : $"<img src=\"cid:{LogoContentId}\" alt=\"{name}\" style=\"max-height:56px;max-width:240px;border:0\">";

        var footer = new List<string>();
        // Each footer part appears only when set, and an empty footer drops the whole row.
        if (settings.CompanyName is not null)
            footer.Add("<strong>" + WebUtility.HtmlEncode(settings.CompanyName) + "</strong>");
        if (settings.Address is not null) footer.Add(Lines(settings.Address));
        var contact = new[] { settings.Phone, settings.Email, settings.Website }
            .Where(v => v is not null).Select(v => WebUtility.HtmlEncode(v!)).ToList();
        if (contact.Count > 0) footer.Add(string.Join(" &middot; ", contact));
        if (settings.FooterNote is not null) footer.Add(Lines(settings.FooterNote));

        var html = new StringBuilder();
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head>")
            .Append($"<body style=\"margin:0;padding:0;background:{background};font-family:{WebUtility.HtmlEncode(BrandTheme.FontStack(settings.Font))}\">")
            .Append($"<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"background:{background}\"><tr>" +
                    $"<td align=\"center\" style=\"padding:24px 12px\">")
            .Append("<table role=\"presentation\" width=\"600\" cellpadding=\"0\" cellspacing=\"0\" style=\"max-width:600px;width:100%;background:#ffffff;border-top:4px solid " + primary + "\">")
            .Append($"<tr><td style=\"padding:20px 24px 12px\">{logo}</td></tr>")
            .Append($"<tr><td style=\"padding:0 24px 24px;font-size:14px;line-height:1.5;color:#212529\">{bodyHtml}</td></tr>");

        if (footer.Count > 0)
            html.Append($"<tr><td style=\"padding:16px 24px;background:{panel};font-size:12px;line-height:1.5;color:{muted}\">"
                + string.Join("<br>", footer) + "</td></tr>");

        html.Append("</table></td></tr></table></body></html>");
        return html.ToString();
    }

    /// <summary>
    /// A button as a message asks for one on its own line: the label between
    /// two marks, then the URL.
    /// </summary>
    public static string Button(string label, string url) => $"{ButtonMark}{Plain(label)}{ButtonMark}{url}";

    /// <summary>
    /// Text safe to put in a message: control characters go. Without
    /// <paramref name="keepLines"/> tabs and line breaks become spaces first;
    /// with it, tabs and line feeds stay.
    /// </summary>
    public static string Plain(string text, bool keepLines = false)
        => new((text ?? "")
            .Select(c => !keepLines && c is '\t' or '\n' or '\r' ? ' ' : c)
            .Where(c => (keepLines && c is '\t' or '\n') || !char.IsControl(c))
            .ToArray());

    /// <summary>What is marked as a reply — each line marked, so a mail
    /// client cannot make one mark swallow the lines under it.</summary>
    public static string Quote(string text)
        => string.Join("\n", text
            .ReplaceLineEndings("\n")
            .Split('\n')
            .Select(line => $"{QuoteMark}> {new string(line.Where(c => !char.IsControl(c)).ToArray())}"));

    /// <summary>
    /// Quotes are taken first, so any button or URL inside a quote stays plain encoded text.
    /// </summary>
    private static string Body(string text, string primary)
    {
        var html = new StringBuilder();
        var at = 0;
        foreach (Match quote in QuotePattern().Matches(text))
        {
            html.Append(Buttons(text[at..quote.Index], primary));
            var lines = quote.Value.TrimEnd('\n').Split('\n').Select(l => l.Length >= 3 ? l[3..] : "");
            html.Append($"<div style=\"margin:8px 0 12px;padding:10px 14px;border-left:4px solid {primary};background:#f8f9fa;font-style:italic\">")
                .Append(string.Join("<br>", lines.Select(WebUtility.HtmlEncode)))
                .Append("</div>");
            // The parts between matches go through the same chain (Buttons, then Links, then
            // Lines), so every character is encoded exactly once.
            at = quote.Index + quote.Length;
        }
        html.Append(Buttons(text[at..], primary));
        return html.ToString();
    }

    private static string Buttons(string text, string primary)
    {
        var html = new StringBuilder();
        var at = 0;
        foreach (Match button in ButtonPattern().Matches(text))
        {
            html.Append(Links(text[at..button.Index], primary));
            var label = WebUtility.HtmlEncode(button.Groups[1].Value);
            // Encoded for the attribute. The pattern already requires https with no whitespace,
            // angle brackets or quotes.
            var url = WebUtility.HtmlEncode(button.Groups[2].Value);
            html.Append("<table role=\"presentation\" cellpadding=\"0\" cellspacing=\"0\" style=\"margin:4px 0\"><tr>")
                .Append($"<td style=\"border-radius:6px;background:{primary}\">")
                .Append($"<a href=\"{url}\" style=\"display:inline-block;padding:12px 24px;font-size:15px;font-weight:bold;color:{BrandTheme.TextOn(primary)};text-decoration:none;border-radius:6px\">{label}</a></td></tr></table>");
            at = button.Index + button.Length;
        }
        html.Append(Links(text[at..], primary));
        return html.ToString();
    }

    /// <summary>
    /// URLs in the message become links, for the people reading in a mail
    /// client.
    /// </summary>
    private static string Links(string text, string primary)
    {
        var color = BrandTheme.Readable(primary, "#ffffff");
        var html = new StringBuilder();
        var at = 0;
        // Only https URLs become links. An http address stays as plain text.
        foreach (Match url in LinkPattern().Matches(text))
        {
            html.Append(Lines(text[at..url.Index]));
            var href = WebUtility.HtmlEncode(url.Value);
            html.Append($"<a href=\"{href}\" style=\"color:{color}\">{href}</a>");
            at = url.Index + url.Length;
        }
        html.Append(Lines(text[at..]));
        return html.ToString();
    }

    /// <summary>The message's line breaks, survived the encoding.</summary>
    private static string Lines(string text)
        => WebUtility.HtmlEncode(new string(text.ReplaceLineEndings("\n").Where(c => !char.IsControl(c) || c is '\t' or '\n').ToArray()))
            .Replace("\n", "<br>", StringComparison.Ordinal);

    /// <summary>
    /// An unknown type gives an empty extension, and the attachment is then just "logo".
    /// </summary>
    public static string Extension(string contentType) => contentType switch
    {
        "image/png" => ".png",
        "image/jpeg" => ".jpg",
        "image/gif" => ".gif",
        "image/webp" => ".webp",
        _ => "",
    };

    [GeneratedRegex(@"https://[^\s<>""]+")]
    private static partial Regex LinkPattern();

    /// <summary>
    /// The lookahead after "&lt;a" needs whitespace or "&gt;", so tags like "&lt;abbr&gt;" are not
    /// matched.
    /// </summary>
    [GeneratedRegex(@"<a(?![^>]*\sstyle=)(?=[\s>])[^>]*>")]
    private static partial Regex AnchorWithoutStyle();

    /// <summary>One line standing, between marks, as a button all its own.</summary>
    [GeneratedRegex("^\u0001([^\u0001\n]+)\u0001(https://[^\\s<>\"]+)\n?", RegexOptions.Multiline)]
    private static partial Regex ButtonPattern();

    /// <summary>The lines the reply's text was marked on, set together.</summary>
    [GeneratedRegex("(?:^\u0002[^\n]*(?:\n|$))+", RegexOptions.Multiline)]
    private static partial Regex QuotePattern();
}
