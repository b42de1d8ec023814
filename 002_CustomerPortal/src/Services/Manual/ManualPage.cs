/*
 * Builds a complete HTML page for one manual chapter and the JavaScript search-index script.
 * Render appends fixed markup and chapter data from ManualLibrary to one StringBuilder, in this
 * order: header, chapter list, the chapter body and a previous/next pager. Every link goes through
 * library.Href with the same link style, so portal and static output differ only there and in the
 * portal-only return button. Chapter text is HTML-encoded before insertion, while the body is
 * appended as ready HTML.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using Markdig.Renderers.Html;

namespace CustomerPortal.Services.Manual;

/// <summary>
/// De handleiding als opmaak: één hoofdstuk per pagina, met op elke pagina de inhoudsopgave,
/// een zoekveld en bij het huidige hoofdstuk de eigen delen.
///
/// In het portal staat de handleiding onder /handleiding (<see cref="ManualLinkStyle.Portal"/>);
/// <see cref="ManualLinkStyle.Static"/> geeft een los bestand per hoofdstuk.
/// </summary>
public static class ManualPage
{
    /// <summary>De naam van het product in de titel en de voetregel.</summary>
    public const string ProductName = "Klantportaal";

    /// <summary>De HTML van één hoofdstuk.</summary>
    public static string Render(ManualLibrary library, ManualChapter chapter, ManualLinkStyle style, bool signedIn = true)
    {
        // Titles, summary, audience and heading ids and texts all pass through this helper before
        // they enter the markup.
        string E(string text) => ManualLibrary.Encode(text);

        var chapters = library.Chapters.ToList();
        // IndexOf uses equality, so a chapter not in the list gives -1: no previous link, and the
        // next link points to the first chapter.
        var index = chapters.IndexOf(chapter);
        // For five chapters, index 0 gives no previous chapter and index 4 gives no next one,
        // because 4 < 4 is false.
        var before = index > 0 ? library.Chapters[index - 1] : null;
        var after = index < library.Chapters.Count - 1 ? library.Chapters[index + 1] : null;

        var page = new StringBuilder();
        // With a $$ raw string, only double braces are interpolation holes, so single braces would
        // stay literal text.
        page.Append($$"""
            <!DOCTYPE html>
            <html lang="nl">
            <head>
            <meta charset="utf-8" />
            <meta name="viewport" content="width=device-width, initial-scale=1" />
            <title>{{E(chapter.Title)}} - Handleiding {{ProductName}}</title>
            <meta name="description" content="{{E(chapter.Summary ?? "Handleiding van het Klantportaal")}}" />
            <link rel="stylesheet" href="{{ManualLibrary.AssetHref("handleiding.css", style)}}" />
            <script src="{{ManualLibrary.AssetHref("handleiding.js", style)}}"></script>
            <script src="{{ManualLibrary.AssetHref("zoekindex.js", style)}}" defer></script>
            </head>
            <body>
            <a class="hb-skip" href="#inhoud">Naar de inhoud</a>
            <header class="hb-top">
            <a class="hb-brand" href="{{library.Href(library.Home, null, style)}}"><span class="hb-logo" aria-hidden="true">?</span> Handleiding {{ProductName}}</a>
            <div class="hb-search" role="search">
            <label class="hb-visually-hidden" for="hb-zoek">Zoeken in de handleiding</label>
            <input type="search" id="hb-zoek" placeholder="Zoeken, bijvoorbeeld: back-up" autocomplete="off" aria-controls="hb-resultaten" />
            <ol id="hb-resultaten" class="hb-results" hidden></ol>
            </div>
            <div class="hb-actions">
            <button type="button" class="hb-button" data-hb-print>Afdrukken / PDF</button>
            """);
        // Only the portal style gets a way back to the portal root; static files stand alone.
        if (style == ManualLinkStyle.Portal) page.Append("<a class=\"hb-button hb-button-quiet\" href=\"/\">Naar het portaal</a>\n");
        page.Append("""
            </div>
            </header>
            <div class="hb-layout">
            <nav class="hb-nav" aria-label="Hoofdstukken">
            <button type="button" class="hb-nav-toggle" data-hb-nav aria-expanded="false" aria-controls="hb-chapters">Hoofdstukken</button>
            <ol id="hb-chapters" class="hb-chapters">
            """);
        foreach (var entry in library.Chapters)
        {
            var current = entry == chapter;
            page.Append($"""
                <li{(current ? " class=\"hb-current\"" : "")}><a href="{library.Href(entry, null, style)}"{(current ? " aria-current=\"page\"" : "")}>{E(entry.Title)}</a>
                """);
            // The Any check keeps an empty list out of the markup when the current chapter has no
            // level-2 headings.
            if (current && entry.Headings.Any(h => h.Level == 2))
            {
                page.Append("<ol class=\"hb-parts\">");
                foreach (var heading in entry.Headings.Where(h => h.Level == 2))
                {
                    // Each part links by fragment to the heading id on the same page.
                    page.Append($"<li><a href=\"#{E(heading.Id)}\">{E(heading.Text)}</a></li>");
                }
                page.Append("</ol>");
            }
            page.Append("</li>\n");
        }
        page.Append("""
            </ol>
            </nav>
            <main id="inhoud" class="hb-main">

            """);
        // The pattern accepts only a non-null, non-empty string, so null or "" writes no audience
        // paragraph.
        if (chapter.Audience is { Length: > 0 } audience)
        {
            page.Append($"<p class=\"hb-audience\">{E(audience)}</p>\n");
        }
        // Appended without encoding, because BodyHtml returns finished HTML.
        page.Append(library.BodyHtml(chapter, style));
        page.Append("""

            <nav class="hb-pager" aria-label="Vorige en volgende">
            """);
        // The first chapter shows only a next link, the last only a previous one, and a single
        // chapter leaves the pager empty.
        if (before != null)
        {
            page.Append($"<a class=\"hb-prev\" href=\"{library.Href(before, null, style)}\" rel=\"prev\"><small>Vorige</small>{E(before.Title)}</a>");
        }
        if (after != null)
        {
            page.Append($"<a class=\"hb-next\" href=\"{library.Href(after, null, style)}\" rel=\"next\"><small>Volgende</small>{E(after.Title)}</a>");
        }
        // The version appears only for signed-in users.
        page.Append($"""
            </nav>
            </main>
            </div>
            <footer class="hb-footer">Handleiding {ProductName}{(signedIn ? E(VersionText()) : "")} &middot; Afdrukken of opslaan als pdf: Ctrl+P</footer>
            </body>
            </html>
            """);
        return page.ToString();
    }

    /// <summary>Het script met de zoekindex: de doorzoekbare delen van alle hoofdstukken, met titel, deeltitel en verwijzing.</summary>
    public static string SearchIndexScript(ManualLibrary library, ManualLinkStyle style)
    {
        // Each section becomes an object whose property names become the JSON keys, and its href
        // carries the section id so a hit opens that part.
        var index = library.Sections.Select(s => new
        {
            chapter = s.Chapter.Title,
            section = s.Title,
            href = library.Href(s.Chapter, s.Id, style),
            text = s.Text
        });
        // Assigning to a window property makes the index global once the deferred script runs.
        return "window.HANDLEIDING_ZOEKINDEX = " + JsonSerializer.Serialize(index) + ";\n";
    }

    /// <summary>De versie van deze assembly, voor de voetregel van elke pagina.</summary>
    private static string VersionText()
    {
        // The attribute can be missing, so the version may be null.
        var version = typeof(ManualPage).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrEmpty(version)) return "";
        // The part after '+' is dropped, so "1.4.2+abc" gives " · versie 1.4.2". Because plus must
        // be above 0, a leading '+' keeps the whole string.
        var plus = version.IndexOf('+');
        return " · versie " + (plus > 0 ? version[..plus] : version);
    }
}
