/*
 * Covers the law watch's pure rules: topic tagging from keyword and law rules, rule parsing with
 * problem lines, BWB id normalizing, and RSS parsing. Rules are written as "key: value" lines, and
 * the parsed rule sets are then passed to LawTopics.Tag along with an item's title and law id.
 */
using CustomerPortal.Services.LawWatch;

namespace CustomerPortal.Tests.Tax;

/// <summary>The rules the law watch's fetch and matching rest on: topic rules, feeds and SRU answers.</summary>
public class LawWatchRulesTests
{
    [Fact]
    public void Topics_come_from_the_law_and_from_whole_or_prefixed_phrases_without_accents()
    {
        // A trailing * makes a phrase match as a prefix, so "hypotheek*" tags a title starting
        // with "Hypotheekrenteaftrek".
        var keywords = LawTopics.ParseKeywordRules("own-home: hypotheek*\nwwft: cliëntenonderzoek\nvat: kor");
        var laws = LawTopics.ParseLawRules("BWBR0002629: vat");

        Assert.Equal(["own-home"], LawTopics.Tag("Hypotheekrenteaftrek daalt", null, null, keywords, laws));
        // Accents are dropped before matching, so the rule "cliëntenonderzoek" matches the title's
        // "clientenonderzoek".
        Assert.Equal(["wwft"], LawTopics.Tag("Nieuw clientenonderzoek", null, null, keywords, laws));
        // "kor" is a whole word: "korting" does not raise it, the law does.
        Assert.Empty(LawTopics.Tag("Korting op de heffing", null, null, keywords, laws));
        // The third argument is the item's law id; in lower case it still maps to the BWBR rule's
        // topic even though the title matches no keyword.
        Assert.Equal(["vat"], LawTopics.Tag("Korting", null, "bwbr0002629", keywords, laws));
    }

    [Fact]
    public void Rule_lines_without_a_key_or_with_a_law_that_is_no_BWB_id_are_problems()
    {
        var problems = new List<string>();
        // A comment line is skipped and a line with no colon is reported word for word; the good
        // line is still parsed.
        LawTopics.ParseKeywordRules("# comment\nbox3: sparen\nno colon", problems);
        LawTopics.ParseLawRules("BWBR0011353: box3\nWET123: vat", problems);
        // Both parsers add to the same list, in parse order: the keyword problem first, then the
        // law line whose key is no BWB id.
        Assert.Equal(["no colon", "WET123: vat"], problems);
        // Six digits after BWBR is too short, so the result is null; a valid id is trimmed and
        // upper-cased.
        Assert.Null(BwbIds.Normalize("BWBR001135"));
        Assert.Equal("BWBR0011353", BwbIds.Normalize(" bwbr0011353 "));
    }

    [Fact]
    public void A_feed_gives_its_items_and_an_answer_that_is_no_xml_fails_the_fetch()
    {
        var items = RssFeed.Parse("""
            <rss version="2.0"><channel>
            <item><title>Eerste</title><link>https://x.invalid/1</link><description>&lt;b&gt;Vet&lt;/b&gt; nieuws</description><pubDate>Mon, 07 Dec 2026 10:00:00 GMT</pubDate></item>
            <item><title>Tweede</title><guid>id-2</guid></item>
            </channel></rss>
            """);
        // An item's identity is its link, or its guid when it has no link.
        Assert.Equal(["https://x.invalid/1", "id-2"], items.Select(i => i.Identity));
        // The escaped description is decoded and each tag becomes a space; "<b>Vet</b> nieuws"
        // becomes " Vet  nieuws", and trimming leaves the double space.
        Assert.Equal("Vet  nieuws", items[0].Summary);
        // The RSS pubDate is read as a UTC DateTimeOffset.
        Assert.Equal(new DateTimeOffset(2026, 12, 7, 10, 0, 0, TimeSpan.Zero), items[0].PublishedAt);
        // An HTML error page is no feed, so parsing throws LawWatchFetchException and the fetch
        // fails.
        Assert.Throws<LawWatchFetchException>(() => RssFeed.Parse("<html>502 Bad Gateway"));
    }
}
