/*
 * Integration tests that drive the structure editor over HTTP the way a browser would. Each step
 * fetches the structure page, scrapes a form action, key or edge value with a regex, posts the
 * form with the antiforgery token, follows the redirect and reads the message paragraph.
 * BuildAsync sets up the starting structure for two tests: a company with two shareholders and a
 * director, plus a holding placed above it. The third test reads KVK extract PDFs through the
 * holdings card. Because every helper scrapes rendered HTML, a change to markup, attribute order
 * or message wording breaks these tests.
 */
using System.Net;
using System.Text.RegularExpressions;
using CustomerPortal.Tests.Kvk;

namespace CustomerPortal.Tests.Companies;

/// <summary>The structure editor's jobs, each from its form on /Admin/Customers/Structure, on a structure built there.</summary>
public class StructureJobsTests
{
    /// <summary>Posts a form of the page (its action taken from the page) with repeated fields; returns the message or error shown after the redirect.</summary>
    private static async Task<string> PostAsync(HttpClient owner, string page, string handler, params (string Name, string Value)[] fields)
    {
        // The action is read from the rendered page instead of built by hand, so the test fails if
        // the handler's form is not shown; \b keeps a handler name from matching a longer one that
        // begins with it.
        var html = await owner.GetStringAsync(page);
        var action = WebUtility.HtmlDecode(Regex.Match(html, $"action=\"([^\"]*handler={handler}\\b[^\"]*)\"").Groups[1].Value);
        Assert.NotEmpty(action);
        // Fields are a list of pairs rather than a dictionary so a name can repeat, as edge and
        // percent do; the token is fetched for the same page.
        var form = fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value))
            .Append(new("__RequestVerificationToken", await PortalFactory.TokenAsync(owner, page)));
        var sent = await owner.PostAsync(action, new FormUrlEncodedContent(form));
        // Every handler here is expected to answer with a redirect, and the message is read from
        // the page it points to.
        Assert.Equal(HttpStatusCode.Redirect, sent.StatusCode);
        return Shown(await owner.GetStringAsync(PortalFactory.Location(sent)));
    }

    /// <summary>
    /// Returns the decoded text of the first message or error paragraph, or an empty string when
    /// neither is shown.
    /// </summary>
    private static string Shown(string html) => WebUtility.HtmlDecode(Regex.Match(html, "<p class=\"(?:message|error)\">([^<]*)").Groups[1].Value);

    /// <summary>
    /// Finds the key of the box whose bold label, linked or not, equals name; a key is c: or p:
    /// followed by a lowercase hex-and-dash id.
    /// </summary>
    private static string Key(string html, string name) =>
        Regex.Match(html, $"data-key=\"([cp]:[0-9a-f-]+)\">\\s*<strong>(?:<a [^>]*>)?{name}<").Groups[1].Value;

    /// <summary>Acme BV built on its structure page: Jan (60) and Piet (40) own it, then a holding above takes their shares,
    /// and Kees is its director. Returns the owner, the page and the keys.</summary>
    private static async Task<(HttpClient Owner, string Page, Dictionary<string, string> Keys)> BuildAsync(PortalFactory portal)
    {
        var (owner, created) = await OnboardingJobTests.NewCompanyAsync(portal, "Acme BV", "87654321");
        // The company id is the last path segment of the redirect that followed its creation.
        var id = PortalFactory.Location(created).Split('/')[^1];
        var page = $"/Admin/Customers/Structure/{id}";
        var keys = new Dictionary<string, string> { ["Acme BV"] = "c:" + id };
        // Each NewPerson post redirects with a pick= query value, and that value, unescaped, is
        // the new person's key.
        foreach (var name in new[] { "Jan de Vries", "Piet Bakker", "Kees Smit" })
            keys[name] = Uri.UnescapeDataString(Regex.Match(PortalFactory.Location(await PortalFactory.PostFormAsync(owner, page,
                new Dictionary<string, string> { ["name"] = name }, "NewPerson")), "pick=([^&#]+)").Groups[1].Value);
        // The two shareholder lines total 60 + 40 = 100; the director line is posted with an empty
        // percent.
        await PostAsync(owner, page, "Link", ("from", keys["Jan de Vries"]), ("to", keys["Acme BV"]), ("role", "Shareholder"), ("percent", "60"));
        await PostAsync(owner, page, "Link", ("from", keys["Piet Bakker"]), ("to", keys["Acme BV"]), ("role", "Shareholder"), ("percent", "40"));
        await PostAsync(owner, page, "Link", ("from", keys["Kees Smit"]), ("to", keys["Acme BV"]), ("role", "Director"), ("percent", ""));

        // The holding form has one owners value per shareholder line, and both are posted so the
        // new holding takes over both.
        var owners = Regex.Matches(await owner.GetStringAsync(page), "name=\"owners\" value=\"([^\"]+)\"").Select(m => ("owners", m.Groups[1].Value)).ToArray();
        Assert.Equal(2, owners.Length);
        Assert.StartsWith("Acme Holding B.V. made above Acme BV",
            await PostAsync(owner, page, "Holding", [("name", "Acme Holding B.V."), ("client", "false"), .. owners]));
        // The holding's key exists only after it is created, so it is read back from the page.
        keys["Acme Holding B.V."] = Key(await owner.GetStringAsync(page), "Acme Holding B.V.");
        return (owner, page, keys);
    }

    [Fact]
    public async Task Shares_roles_and_the_contact_are_set_on_the_structure_page_and_the_ubos_follow()
    {
        using var portal = new PortalFactory();
        var (owner, page, keys) = await BuildAsync(portal);

        var html = await owner.GetStringAsync(page);
        // The shares form is cut out up to its closing tag so the edge lookups see only share
        // lines; lines maps each holder's label to the edge id of that line.
        var shares = Regex.Match(html, "handler=Percents.*?</form>", RegexOptions.Singleline).Value;
        var lines = Regex.Matches(shares, "name=\"edge\" value=\"([^\"]+)\" /><label>([^<]+) <").ToDictionary(m => m.Groups[2].Value, m => m.Groups[1].Value);
        Assert.Contains("Together 100 %", shares);
        (string, string)[] Shares(string jan, string piet) =>
            [("edge", lines["Jan de Vries"]), ("percent", jan), ("edge", lines["Piet Bakker"]), ("percent", piet)];
        // 70 + 40 = 110 is rejected as a whole and nothing is saved.
        Assert.StartsWith("Nothing was saved:", await PostAsync(owner, page, "Percents", Shares("70", "40")));
        Assert.StartsWith("The share must be a number", await PostAsync(owner, page, "Percents", Shares("70", "abc")));
        // An edge posted without its percent gets the no-longer-exists message.
        Assert.Equal("This line no longer exists.", await PostAsync(owner, page, "Percents", ("edge", lines["Jan de Vries"])));
        // 70 + 30 = 100 is accepted.
        Assert.Equal("Saved.", await PostAsync(owner, page, "Percents", Shares("70", "30")));
        var ubos = Regex.Match(await owner.GetStringAsync(page), "id=\"structure-ubo\".*?</div>", RegexOptions.Singleline).Value;
        // Both holders are over the 25 % line and are listed as UBOs with the figures shown.
        Assert.Contains("Jan de Vries 100 — Shareholder with more than 25 %", ubos);
        Assert.Contains("Piet Bakker 30 — Shareholder with more than 25 %", ubos);

        Assert.Contains("Kees Smit is director. Make contact person?", await owner.GetStringAsync(page));
        // personId is the person key without its two-character prefix.
        var kees = keys["Kees Smit"][2..];
        Assert.Equal("Fill in a valid email address.", await PostAsync(owner, page, "MakeContact", ("personId", kees), ("email", "geen-adres")));
        Assert.Equal("Kees Smit is now the contact person of Acme BV.", await PostAsync(owner, page, "MakeContact", ("personId", kees), ("email", "kees@acme.test")));
        // Once the contact person is set, the prompt's form is no longer rendered.
        Assert.DoesNotContain("handler=MakeContact", await owner.GetStringAsync(page));

        // The pattern finds the hidden edge of the role form in the director's table row, whose
        // select has Director selected, without crossing into the next row.
        var director = Regex.Match(await owner.GetStringAsync(page),
            "<td>Kees Smit</td>\\s*<td>\\s*<form[^>]*>\\s*<input type=\"hidden\" name=\"edge\" value=\"([^\"]+)\" />\\s*<select name=\"role\">(?:(?!</tr>).)*?<option value=\"Director\" selected",
            RegexOptions.Singleline).Groups[1].Value;
        Assert.Equal("Role changed.", await PostAsync(owner, page, "Fix", ("edge", director), ("role", "SupervisoryDirector")));
        // Reposting the old edge after the change gets the no-longer-exists message, so the old
        // edge id is no longer valid once the role changes.
        Assert.Equal("This line no longer exists.", await PostAsync(owner, page, "Fix", ("edge", director), ("role", "Director")));
        Assert.Contains("<option value=\"SupervisoryDirector\" selected", await owner.GetStringAsync(page));

        // A shareholder line with an empty percent shows up as an issue whose form offers a
        // percent input for that holder.
        await PostAsync(owner, page, "Link", ("from", keys["Kees Smit"]), ("to", keys["Acme BV"]), ("role", "Shareholder"), ("percent", ""));
        var issue = Regex.Match(await owner.GetStringAsync(page), "Acme BV: a percentage is missing on a line.*?</div>", RegexOptions.Singleline).Value;
        Assert.Matches("<label>Kees Smit <input name=\"percent\"[^>]*/></label><button type=\"submit\">Fill in the percentage</button>", issue);
    }

    [Fact]
    public async Task A_person_is_separated_and_removed_and_a_removed_holding_is_deleted_for_good()
    {
        using var portal = new PortalFactory();
        var (owner, page, keys) = await BuildAsync(portal);
        // The director is also linked to the holding so there is a second company to separate him
        // from.
        await PostAsync(owner, page, "Link", ("from", keys["Kees Smit"]), ("to", keys["Acme Holding B.V."]), ("role", "Director"), ("percent", ""));

        // The separate link is reached the way a user would: from the person's link on the
        // structure page, then from the person view.
        var personView = WebUtility.HtmlDecode(Regex.Match(await owner.GetStringAsync(page), "<a href=\"([^\"]+)\">Kees Smit</a>").Groups[1].Value);
        var separate = WebUtility.HtmlDecode(Regex.Match(await owner.GetStringAsync(personView), "<a href=\"([^\"]+)\">Separate from Acme Holding B.V.</a>").Groups[1].Value);
        var dialog = await owner.GetStringAsync(separate);
        Assert.Contains("Separate Kees Smit from Acme Holding B.V.?", WebUtility.HtmlDecode(dialog));
        (string, string)[] pair = [("person", keys["Kees Smit"]), ("company", keys["Acme Holding B.V."])];
        Assert.StartsWith("Kees Smit is no longer linked to Acme Holding B.V.", await PostAsync(owner, separate, "UnlinkPerson", pair));
        // Repeating the same separation gives a plain message rather than an error.
        Assert.Equal("This person is no longer linked to this company.", await PostAsync(owner, separate, "UnlinkPerson", pair));

        // The remove link carries the escaped person key in its remove= query value.
        var removeKees = WebUtility.HtmlDecode(Regex.Match(await owner.GetStringAsync(page), $"<a href=\"([^\"]+remove={Uri.EscapeDataString(keys["Kees Smit"])}[^\"]*)\"").Groups[1].Value);
        // Before removal, the preview lists the company the person is still linked to.
        Assert.Contains("<li>Acme BV: ", await owner.GetStringAsync(removeKees));
        Assert.StartsWith("Kees Smit is no longer in this structure.", await PostAsync(owner, removeKees, "Remove", ("box", keys["Kees Smit"])));

        var removeHolding = WebUtility.HtmlDecode(Regex.Match(await owner.GetStringAsync(page), $"<a href=\"([^\"]+remove={Uri.EscapeDataString(keys["Acme Holding B.V."])}[^\"]*)\"").Groups[1].Value);
        var plan = WebUtility.HtmlDecode(await owner.GetStringAsync(removeHolding));
        Assert.Contains("These links end:", plan);
        Assert.Contains("Acme Holding B.V. → Acme BV", plan);
        // PostFormAsync is used to get the raw redirect, which points to the purge dialog rather
        // than back to the structure page.
        var removed = await PortalFactory.PostFormAsync(owner, removeHolding, new Dictionary<string, string> { ["box"] = keys["Acme Holding B.V."] }, "Remove");
        var purge = PortalFactory.Location(removed);
        Assert.EndsWith("#structure-purge", purge);
        var purgeDialog = WebUtility.HtmlDecode(await owner.GetStringAsync(purge));
        Assert.Contains("Acme Holding B.V. is no longer in this structure.", purgeDialog);
        // The purge dialog lists the persons still linked to the removed holding.
        Assert.Contains("Jan de Vries: ", purgeDialog);

        // The company whose structure page this is cannot be purged; the removed holding can, and
        // its persons stay.
        Assert.StartsWith("This company cannot be deleted", await PostAsync(owner, purge, "Purge", ("company", keys["Acme BV"])));
        Assert.Equal("Acme Holding B.V. is deleted. The persons stay.", await PostAsync(owner, purge, "Purge", ("company", keys["Acme Holding B.V."])));
        Assert.DoesNotContain("Acme Holding B.V.", await owner.GetStringAsync(page));
    }

    /// <summary>Sends a KVK extract PDF with these lines through the Extract form of the Structure page's holdings card.</summary>
    internal static async Task<HttpResponseMessage> ReadHoldingExtractAsync(HttpClient owner, string page, params string[] lines)
    {
        var shown = await owner.GetStringAsync(page);
        // The extract form posts multipart data, so its action and token are scraped here instead
        // of going through PostAsync.
        var extract = WebUtility.HtmlDecode(Regex.Match(shown, "action=\"([^\"]*KvkHolding[^\"]*handler=Extract[^\"]*)\"").Groups[1].Value);
        var form = new MultipartFormDataContent { { new StringContent(Regex.Match(shown, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value), "__RequestVerificationToken" } };
        // The PDF body is built from the given lines and sent as the file field.
        form.Add(new ByteArrayContent(KvkJobTests.Pdf(lines)), "file", "uittreksel.pdf");
        return await owner.PostAsync(extract, form);
    }

    [Fact]
    public async Task The_holdings_card_reads_an_extract_and_its_holding_is_declined()
    {
        using var portal = new PortalFactory();
        var (owner, created) = await OnboardingJobTests.NewCompanyAsync(portal, "Acme BV", "87654321");
        var page = "/Admin/Customers/Structure/" + PortalFactory.Location(created).Split('/')[^1];

        // The extract repeats the company's own KVK number and names a sole shareholder with a
        // different number.
        var read = await ReadHoldingExtractAsync(owner, page, "Uittreksel Handelsregister Kamer van Koophandel", "KvK-nummer 87654321", "Statutaire naam Acme B.V.",
            "Enig aandeelhouder", "Naam Acme Holding B.V.", "KvK-nummer 55667788");
        Assert.Contains("it names a company above it", Shown(await owner.GetStringAsync(PortalFactory.Location(read))));
        // The suggestion stays on the structure page after the redirect.
        Assert.Contains("The KvK register suggests Acme Holding B.V. (KvK 55667788) above Acme BV.", WebUtility.HtmlDecode(await owner.GetStringAsync(page)));

        // A KVK number that is not eight digits is refused before anything is made.
        Assert.Equal("A KvK number has 8 digits.", await PostAsync(owner, page, "Yes", ("kvk", "123"), ("client", "false")));
        // Declining records the choice, so the suggestion and its No form disappear.
        Assert.Equal("Noted: Acme Holding B.V. is not proposed again for Acme BV.", await PostAsync(owner, page, "No", ("kvk", "55667788"), ("name", "Acme Holding B.V.")));
        Assert.DoesNotContain("handler=No", await owner.GetStringAsync(page));

        // An organisation the extract names as shareholder and as director is proposed as director too.
        await ReadHoldingExtractAsync(owner, page, "Uittreksel Handelsregister Kamer van Koophandel", "KvK-nummer 87654321", "Statutaire naam Acme B.V.",
            "Aandeelhouder", "Naam Beta Holding B.V.", "KvK-nummer 11223344", "Bestuurder", "Naam Beta Holding B.V.", "KvK-nummer 11223344");
        Assert.Contains("Also director", await owner.GetStringAsync(page));
    }
}
