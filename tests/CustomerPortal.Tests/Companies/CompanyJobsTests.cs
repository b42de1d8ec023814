/*
 * Integration tests that drive the portal over HTTP as a signed-in owner, and in one case as an
 * invited client, then check the pages, redirects and database rows that come back. Each test
 * builds its own PortalFactory or M365Portal and disposes it at the end. Most tests start with
 * OwnerWithAdvisorAsync because a new client needs an advisor id, and that id is only read back
 * from the refused form. A new client's id is taken from the redirect Location by splitting on '/'
 * and '?' and taking segment 4. Several tests write files into the StubData folder before querying
 * the portal; nothing here deletes them, so they stay there for later tests.
 */
using System.Net;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Tests.M365;
using CustomerPortal.Tests.Recognition;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.Companies;

/// <summary>The client and company jobs, through the program as a signed-in owner.</summary>
public class CompanyJobsTests
{
    // The stand-in program for outside services reads its answers from this folder (see README).
    private static readonly string StubData = Environment.GetEnvironmentVariable("STUB_DATA") ?? "/tmp/stubdata";

    /// <summary>Posts the new-client form; the first refused post shows the advisors to choose from.</summary>
    /// The form's GET goes on to the new-company wizard, so the antiforgery token comes from another staff form.
    internal static async Task<HttpResponseMessage> NewClientAsync(HttpClient owner, string name, string? advisor) =>
        await owner.PostAsync("/Admin/Customers/Edit", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__RequestVerificationToken"] = await PortalFactory.TokenAsync(owner, "/Admin/Woz"),
            ["Input.DisplayName"] = name, ["Input.AccountManagerId"] = advisor ?? "", ["Input.PreferredLanguage"] = "nl",
        }));

    /// <summary>
    /// Signs in a new owner unless one is passed in, creates an active advisor, and then posts a
    /// client with no advisor. That post is refused and the form is shown again with the advisor
    /// select, so the advisor id can be read from it. The Assert fails the test if no id was found.
    /// </summary>
    internal static async Task<(HttpClient Owner, string Advisor)> OwnerWithAdvisorAsync(PortalFactory portal, HttpClient? signedIn = null)
    {
        // The M365 test passes the client from ConnectAsync here, so its session is reused and no
        // second owner is created.
        var owner = signedIn ?? await portal.CreateOwnerAsync();
        await PortalFactory.PostFormAsync(owner, "/Admin/AccountManagers/Edit", new Dictionary<string, string>
            { ["Input.DisplayName"] = "Anna Advisor", ["Input.Email"] = "anna@office.test", ["Input.IsActive"] = "true" });
        // The name "Nobody" is never meant to be created; only the body of the refused form is
        // kept.
        var refused = await (await NewClientAsync(owner, "Nobody", null)).Content.ReadAsStringAsync();
        // Singleline lets the lazy .*? run across lines and stop at the first option after the
        // select's name; only upper-case hex and dashes of length 36 match, so the first
        // GUID-shaped option value is taken.
        var advisor = Regex.Match(refused, "name=\"Input.AccountManagerId\".*?<option value=\"([0-9A-F-]{36})\"", RegexOptions.Singleline).Groups[1].Value;
        Assert.NotEmpty(advisor);
        return (owner, advisor);
    }

    /// <summary>
    /// Creates three clients, checks that a fourth is refused under the evaluation licence, deletes
    /// one client, and checks that the fourth can then be added and that the list search works.
    /// </summary>
    [Fact]
    public async Task Client_list_filters_by_search_and_a_fourth_active_client_is_refused_in_evaluation()
    {
        using var portal = new PortalFactory();
        var (owner, advisor) = await OwnerWithAdvisorAsync(portal);
        var ids = new List<string>();
        // A Location such as /Admin/Customers/<page>/<id>?... splits into "", Admin, Customers,
        // <page>, <id>, so index 4 is the id that later URLs use.
        foreach (var name in new[] { "Acme BV", "Beta BV", "Gamma BV" })
            ids.Add(PortalFactory.Location(await NewClientAsync(owner, name, advisor)).Split('/', '?')[4]);

        // With three active clients already saved, this post gets the form back with the licence
        // message instead of a redirect.
        var fourth = await NewClientAsync(owner, "Delta BV", advisor);
        Assert.Contains("allows 3 active customers", await fourth.Content.ReadAsStringAsync());
        // An ordinary mail still queued for the deleted client is cancelled with its body cleared.
        var queued = new EmailOutboxMessage { Id = Guid.NewGuid(), To = "gamma@example.test", Subject = "Documents", BodyText = "Gamma's figures",
            RelatedCustomerId = Guid.Parse(ids[2]), Status = EmailStatus.Pending, CreatedAt = DateTimeOffset.UtcNow, NextAttemptAt = DateTimeOffset.UtcNow.AddHours(1) };
        // The mail row is written straight to the database in its own scope, so it is saved before
        // the delete runs; its RelatedCustomerId is the third client's id.
        using (var scope = portal.Services.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<AppDbContext>().EmailOutbox.Add(queued);
            await scope.ServiceProvider.GetRequiredService<AppDbContext>().SaveChangesAsync();
        }
        // The "Delete" handler of the company page is expected to redirect to the client list.
        var deleted = await PortalFactory.PostFormAsync(owner, $"/Admin/Customers/Company/{ids[2]}", new Dictionary<string, string>(), "Delete");
        Assert.Equal("/Admin/Customers", PortalFactory.Location(deleted));
        // A fresh scope gives a new AppDbContext, so the status is read from the database rather
        // than from the entity object added above.
        using (var scope = portal.Services.CreateScope())
        {
            var mail = await scope.ServiceProvider.GetRequiredService<AppDbContext>().EmailOutbox.SingleAsync(m => m.Id == queued.Id);
            // Comparing tuples checks both the cancelled status and the emptied body in one
            // assertion.
            Assert.Equal((EmailStatus.Cancelled, ""), (mail.Status, mail.BodyText));
        }
        // Deleting the third client frees a place under the limit, so the same fourth post now
        // redirects.
        Assert.Equal(HttpStatusCode.Redirect, (await NewClientAsync(owner, "Delta BV", advisor)).StatusCode);

        // The lower-case search "acme" still finds "Acme BV", while "Beta BV" is filtered out; the
        // licence banner stays on the page.
        var list = await owner.GetStringAsync("/Admin/Customers?Search=acme");
        Assert.Contains("licence-banner", list);
        Assert.Contains("Acme BV", list);
        Assert.DoesNotContain("Beta BV", list);
    }

    /// <summary>
    /// Follows a new client through its dossier: a refused document upload, validation and saving
    /// of general data, a location, shielding, and a structure drawn from a template.
    /// </summary>
    [Fact]
    public async Task Dossier_company_data_and_structure_template_of_a_new_client()
    {
        using var portal = new PortalFactory();
        var (owner, advisor) = await OwnerWithAdvisorAsync(portal);
        var created = await NewClientAsync(owner, "Acme BV", advisor);
        var details = PortalFactory.Location(created);
        var id = details.Split('/', '?')[4];

        Assert.Contains("Acme BV", await owner.GetStringAsync(details));
        // The upload uses a minimal PDF body; on a plain PortalFactory the page it redirects to
        // shows the SharePoint refusal message, which the next lines check.
        var upload = new MultipartFormDataContent
        {
            { new StringContent(await PortalFactory.TokenAsync(owner, details)), "__RequestVerificationToken" },
            { new ByteArrayContent("%PDF-1.4\n%%EOF\n"u8.ToArray()), "files", "statuten.pdf" },
        };
        var added = await owner.PostAsync($"/Admin/Customers/AddDocument/{id}", upload);
        Assert.Contains("SharePoint did not accept", await owner.GetStringAsync(PortalFactory.Location(added)));
        var company = $"/Admin/Customers/Company/{id}";
        var general = new Dictionary<string, string> { ["Input.KvkNumber"] = "1234", ["Input.LegalName"] = "Acme B.V." };
        // A 4-digit KvK number is refused with the "8 digits" message, and nothing is saved.
        Assert.Contains("8 digits", await (await PortalFactory.PostFormAsync(owner, company + "?Edit=general", general)).Content.ReadAsStringAsync());
        general["Input.KvkNumber"] = "12345678";
        general["Input.LegalForm"] = "3";
        // This post builds its own form with a token from the company page and copies general into
        // a new dictionary, so the token is never added to general itself.
        await owner.PostAsync(company + "?section=general", new FormUrlEncodedContent(new Dictionary<string, string>(general)
            { ["__RequestVerificationToken"] = await PortalFactory.TokenAsync(owner, company) }));
        var shown = await owner.GetStringAsync(company);
        Assert.Contains("Acme B.V.", shown);
        Assert.Contains("<dd>Anna Advisor</dd>", shown);
        // No employer value was entered, so the page is expected to show "No".
        Assert.Contains("<dt>Employer</dt><dd>No</dd>", shown);
        // The change log records legal form 3 going from not set to the BV label.
        Assert.Contains("Legal form: Not set → Private limited company (BV)", shown);
        // The edit form shows option 3 as selected again, which confirms that the numeric value
        // was stored.
        Assert.Contains("<option value=\"3\" selected=\"selected\">", await owner.GetStringAsync(company + "?Edit=general"));
        // Posts the SaveLocation handler with a fixed address and the given postcode; the phone
        // number defaults to empty.
        async Task<string> SaveLocation(string postcode, string phone = "") => await (await PortalFactory.PostFormAsync(owner, company, new Dictionary<string, string>
            { ["Location.Name"] = "Winkel", ["Location.Street"] = "Damrak", ["Location.HouseNumber"] = "12", ["Location.Postcode"] = postcode,
              ["Location.City"] = "Amsterdam", ["Location.Country"] = "NL", ["Location.Phone"] = phone }, "SaveLocation")).Content.ReadAsStringAsync();
        // A 2-character postcode is refused with the "four digits" message.
        Assert.Contains("four digits", await SaveLocation("99"));
        await SaveLocation("1011 AB");
        Assert.Contains("Damrak 12, 1011 AB", await owner.GetStringAsync(company));
        // The first location form edits the saved location: a new phone number alone is saved too.
        await SaveLocation("1011 AB", "020 1234567");
        // The saved phone number appears as an input value on the company page.
        Assert.Contains("value=\"020 1234567\"", await owner.GetStringAsync(company));

        var shield = $"/Admin/Customers/Shield/{id}";
        // Shields the client for the scraped advisor; the Shield page then shows a checked box.
        await PortalFactory.PostFormAsync(owner, shield, new Dictionary<string, string> { ["Shielded"] = "true", ["Advisors"] = advisor });
        Assert.Contains("checked", await owner.GetStringAsync(shield));

        var page = $"/Admin/Customers/Structure/{id}";
        // The "Template" handler with HoldingOperating is expected to redirect, and the structure
        // page then contains "d:holding".
        var drawn = await PortalFactory.PostFormAsync(owner, page, new Dictionary<string, string> { ["template"] = "HoldingOperating" }, "Template");
        Assert.Equal(HttpStatusCode.Redirect, drawn.StatusCode);
        Assert.Contains("d:holding", await owner.GetStringAsync(page));
        Assert.Contains("Acme BV", await owner.GetStringAsync("/Admin/Structures"));
        // Setting the kind to Holding on the structures overview redirects to a URL containing
        // "company-structure".
        var kind = await PortalFactory.PostFormAsync(owner, "/Admin/Structures", new Dictionary<string, string> { ["companyId"] = id, ["kind"] = "Holding" }, "Kind");
        Assert.Contains("company-structure", PortalFactory.Location(kind));
    }

    /// <summary>
    /// Uploads a share register that staff prepared as a PDF, waits for it to be read, applies its
    /// first shareholder to the structure, and then checks the notice that appears once the
    /// client's KvK number differs from the register's.
    /// </summary>
    [Fact]
    public async Task A_share_register_uploaded_by_staff_is_read_and_its_shareholder_taken_into_the_structure()
    {
        // M365Portal is used here instead of PortalFactory, and its ConnectAsync client is the
        // owner for the whole test.
        using var portal = new M365Portal();
        var (owner, advisor) = await OwnerWithAdvisorAsync(portal, await portal.ConnectAsync());
        var details = PortalFactory.Location(await NewClientAsync(owner, "Acme BV", advisor));
        var id = details.Split('/', '?')[4];
        // A Word document with Dutch register lines is built and turned into PDF bytes; its KvK
        // number differs from the 12345678 set later.
        var register = OfficeReading.ToPdf(RecognitionJobsTests.Docx("Register van aandeelhouders van Acme BV", "KvK-nummer: 87654321", "Naam: Jan de Vries",
            "Geboortedatum: 01-02-1970", "Aantal aandelen: 100", "Datum van verkrijging: 01-03-2020"), ".docx");
        var upload = new MultipartFormDataContent
        {
            { new StringContent(await PortalFactory.TokenAsync(owner, details)), "__RequestVerificationToken" },
            { new ByteArrayContent(register), "files", "aandeelhoudersregister.pdf" },
        };
        await owner.PostAsync($"/Admin/Customers/AddDocument/{id}", upload);
        // Takes the first CompanyDocument link on the details page and turns &amp; back into &, so
        // the query string is sent correctly.
        var review = Regex.Match(await owner.GetStringAsync(details), "href=\"(/Admin/Customers/CompanyDocument/[^\"]+)\"").Groups[1].Value.Replace("&amp;", "&");
        // Polls at most 60 times at 500 ms, about 30 seconds, while the review page answers 404;
        // the loop stops either way, and the next assertion fails if the page never appeared.
        for (var i = 0; i < 60 && (await owner.GetAsync(review)).StatusCode == HttpStatusCode.NotFound; i++) await Task.Delay(500);

        Assert.Contains("Jan de Vries", await owner.GetStringAsync(review));
        // The key "share:7" names no row in the reading, so Apply gives an error page; "share:0"
        // below takes the first shareholder.
        var unknown = await PortalFactory.PostFormAsync(owner, review, new Dictionary<string, string> { ["key"] = "share:7", ["choice"] = "new" }, "Apply");
        // The apostrophe is HTML-encoded in the response, so the encoded form is searched for.
        Assert.Contains("can&#x27;t be taken over", await unknown.Content.ReadAsStringAsync());
        var taken = await PortalFactory.PostFormAsync(owner, review, new Dictionary<string, string> { ["key"] = "share:0", ["choice"] = "new" }, "Apply");
        Assert.Equal(HttpStatusCode.Redirect, taken.StatusCode);
        Assert.Contains("Jan de Vries", await owner.GetStringAsync($"/Admin/Customers/Structure/{id}"));

        // The client's KvK number now differs from the one in the register, and the review page
        // then shows a notice starting "This document is about".
        await PortalFactory.PostFormAsync(owner, $"/Admin/Customers/Company/{id}?Edit=general", new Dictionary<string, string> { ["Input.KvkNumber"] = "12345678" });
        Assert.Contains("This document is about", await owner.GetStringAsync(review));
    }

    /// <summary>
    /// Imports a CSV through three steps (upload, column mapping, preview and confirm), checks that
    /// valid and invalid rows are split, then checks that a repeated contact becomes a single
    /// person.
    /// </summary>
    [Fact]
    public async Task Import_maps_the_csv_columns_creates_the_valid_rows_and_lists_the_errors()
    {
        using var portal = new PortalFactory();
        var (owner, advisor) = await OwnerWithAdvisorAsync(portal);

        // Each upload takes a fresh token from the import page, sets HasHeader, and sends the text
        // as UTF-8 under the given file name.
        async Task<HttpResponseMessage> Upload(string name, string content)
        {
            var form = new MultipartFormDataContent
            {
                { new StringContent(await PortalFactory.TokenAsync(owner, "/Admin/Customers/Import")), "__RequestVerificationToken" },
                { new StringContent("true"), "HasHeader" },
                { new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(content)), "Upload", name },
            };
            return await owner.PostAsync("/Admin/Customers/Import", form);
        }

        // Semicolon-separated rows: the first has a valid 8-digit KvK number, the second has only
        // 4 digits.
        var columns = PortalFactory.Location(await Upload("clients.csv", "Naam;KvK-nummer\nAcme BV;12345678\nBeta BV;1234\n"));
        Assert.Contains("KvK-nummer", await owner.GetStringAsync(columns));
        // Maps column 0 to the name and column 1 to the KvK number, and gives every row the
        // scraped advisor.
        var preview = PortalFactory.Location(await PortalFactory.PostFormAsync(owner, columns, new Dictionary<string, string>
            { ["Sheet"] = "0", ["Header"] = "true", ["Columns[name]"] = "0", ["Columns[kvk]"] = "1", ["DefaultAccountManagerId"] = advisor }));
        // The preview already flags the short KvK number before anything is created.
        Assert.Contains("8 digits", await owner.GetStringAsync(preview));
        // An empty post on the preview confirms the import and redirects to the result page.
        var result = PortalFactory.Location(await PortalFactory.PostFormAsync(owner, preview, new Dictionary<string, string>()));
        Assert.Contains("Acme BV", await owner.GetStringAsync(result));
        // The Errors handler lists only the refused rows: the short-KvK client appears there, and
        // the created client does not.
        var errors = await owner.GetStringAsync(result + "?handler=Errors");
        Assert.Contains("Beta BV", errors);
        Assert.DoesNotContain("Acme BV", errors);

        // An .xls upload with these few bytes gets a 200 page back instead of the redirect to
        // column mapping that the CSV gets.
        Assert.Equal(HttpStatusCode.OK, (await Upload("clients.xls", "\u00d0\u00cf\u0011\u00e0 old")).StatusCode);

        // Two new companies with the same new contact share one person.
        var contacts = PortalFactory.Location(await Upload("contacts.csv", "Naam;Contact;E-mail\nGamma BV;Jan Jansen;jan@gamma.test\nDelta BV;Jan Jansen;jan@gamma.test\n"));
        // Both rows carry the same contact name and email and are mapped to the contact columns.
        var contactPreview = PortalFactory.Location(await PortalFactory.PostFormAsync(owner, contacts, new Dictionary<string, string>
            { ["Sheet"] = "0", ["Header"] = "true", ["Columns[name]"] = "0", ["Columns[contactName]"] = "1", ["Columns[contactEmail]"] = "2", ["DefaultAccountManagerId"] = advisor }));
        await PortalFactory.PostFormAsync(owner, contactPreview, new Dictionary<string, string>());
        using var scope = portal.Services.CreateScope();
        // CompanyRoles is included so that the count below is loaded from the database.
        var persons = await scope.ServiceProvider.GetRequiredService<AppDbContext>().Persons.Include(p => p.CompanyRoles).Where(p => p.Email == "jan@gamma.test").ToListAsync();
        // Assert.Single fails on zero or several persons; the one person must hold a role in both
        // new companies.
        Assert.Equal(2, Assert.Single(persons).CompanyRoles.Count);
    }

    /// <summary>The WOZ-API stand-in's key and one address with a WOZ value.</summary>
    private static async Task WozStandInAsync()
    {
        // Creates the folder if needed, then writes a key file and two addresses on one postcode;
        // only house number 1 has a woz entry, with waarde 412000.
        Directory.CreateDirectory(StubData);
        await File.WriteAllTextAsync(Path.Combine(StubData, "woz-keys.json"), "{\"test-woz-key\": 5}");
        await File.WriteAllTextAsync(Path.Combine(StubData, "addresses.json"), """
            [{"postcode":"7311KZ","huisnummer":1,"straat":"Marktplein","woonplaats":"Apeldoorn","nummeraanduidingId":"0200200000075716",
              "wozobjectnummer":"020000012345","woz":[{"peildatum":"2024-01-01","waarde":412000}]},
             {"postcode":"7311KZ","huisnummer":3,"straat":"Marktplein","woonplaats":"Apeldoorn"}]
            """);
    }

    /// <summary>
    /// Saves a wrong key, a correct key and then no key on the BAG page, checking the test result
    /// after each, and checks that the address endpoint works only while a valid key is saved.
    /// </summary>
    [Fact]
    public async Task The_BAG_key_is_saved_on_its_page_and_the_BAG_answers_an_address()
    {
        await WozStandInAsync();
        // The key file lists the single key the BAG check accepts here.
        await File.WriteAllTextAsync(Path.Combine(StubData, "bag-keys.txt"), "test-bag-key\n");
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        // Saves one field and expects a redirect, runs the "Test" handler, and returns the BAG
        // page so the outcome message can be checked.
        async Task<string> SaveAndTestAsync(string field, string value)
        {
            Assert.Equal(HttpStatusCode.Redirect, (await PortalFactory.PostFormAsync(owner, "/Admin/Bag", new Dictionary<string, string> { [field] = value })).StatusCode);
            await PortalFactory.PostFormAsync(owner, "/Admin/Bag", new Dictionary<string, string>(), "Test");
            return await owner.GetStringAsync("/Admin/Bag");
        }

        Assert.Contains("The Kadaster did not accept the BAG API key.", await SaveAndTestAsync("Input.ApiKey", "another-key"));
        Assert.Contains("The Kadaster accepted the BAG API key.", await SaveAndTestAsync("Input.ApiKey", "test-bag-key"));
        // With the accepted key, the bag endpoint answers JSON whose street comes from the
        // addresses file for number 1.
        Assert.Contains("\"street\":\"Marktplein\"", await owner.GetStringAsync("/api/bag?postcode=7311KZ&number=1"));
        Assert.Contains("No BAG API key is saved.", await SaveAndTestAsync("Input.ClearKey", "true"));
        // Once the key is cleared, the same query answers 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await owner.GetAsync("/api/bag?postcode=7311KZ&number=1")).StatusCode);
    }

    /// <summary>
    /// Saves the WOZ key, then looks up an address that has a value and one that is missing from
    /// the addresses file.
    /// </summary>
    [Fact]
    public async Task Woz_key_is_saved_and_a_lookup_reads_the_value_from_woz_api()
    {
        await WozStandInAsync();
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();

        Assert.Equal(HttpStatusCode.Redirect, (await PortalFactory.PostFormAsync(owner, "/Admin/Woz",
            new Dictionary<string, string> { ["Input.ApiKey"] = "test-woz-key" })).StatusCode);
        // The postcode is sent with a space; the result must contain "412" from the waarde 412000
        // given for number 1.
        var found = await PortalFactory.PostFormAsync(owner, "/Admin/Woz/Lookup",
            new Dictionary<string, string> { ["Postcode"] = "7311 KZ", ["nr"] = "1" });
        Assert.Contains("412", await found.Content.ReadAsStringAsync());

        // House number 99 is missing from the addresses file, so the page shows the woz-problem
        // block.
        var missing = await PortalFactory.PostFormAsync(owner, "/Admin/Woz/Lookup",
            new Dictionary<string, string> { ["Postcode"] = "7311 KZ", ["nr"] = "99" });
        Assert.Contains("woz-problem", await missing.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Looks up a WOZ value for a client and adopts it into the tax overview by posting the Adopt
    /// form that the answer page offers, then checks that a changed amount is refused.
    /// </summary>
    [Fact]
    public async Task A_woz_value_found_for_a_client_is_adopted_into_the_tax_overview()
    {
        await WozStandInAsync();
        using var portal = new PortalFactory();
        var (owner, advisor) = await OwnerWithAdvisorAsync(portal);
        var id = PortalFactory.Location(await NewClientAsync(owner, "Acme BV", advisor)).Split('/', '?')[4];
        await PortalFactory.PostFormAsync(owner, "/Admin/Woz", new Dictionary<string, string> { ["Input.ApiKey"] = "test-woz-key" });

        // The cid parameter ties the lookup to the client, which is what makes the answer page
        // offer Adopt forms.
        var lookup = $"/Admin/Woz/Lookup?cid={id}";
        var found = await (await PortalFactory.PostFormAsync(owner, lookup, new Dictionary<string, string> { ["Postcode"] = "7311 KZ", ["nr"] = "1" })).Content.ReadAsStringAsync();
        // The search's answer page offers each value's Adopt form: post it as a browser does, with its hidden fields.
        var adopt = Regex.Match(found, "<form method=\"post\" action=\"([^\"]*handler=Adopt[^\"]*)\">(.*?)</form>", RegexOptions.Singleline);
        Assert.True(adopt.Success);
        // The form action is HTML-decoded, so an &amp; in its query string becomes &.
        var action = WebUtility.HtmlDecode(adopt.Groups[1].Value);
        // This pattern needs type before name, so it reads the value's hidden fields; the
        // antiforgery input has its name first, so the next line reads it separately.
        var fields = Regex.Matches(adopt.Groups[2].Value, "<input type=\"hidden\" name=\"([^\"]+)\" value=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        fields["__RequestVerificationToken"] = Regex.Match(adopt.Groups[2].Value, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var adopted = await owner.PostAsync(action, new FormUrlEncodedContent(fields));
        // The redirect carries a tax-year parameter and the #tab-tax anchor, and its page shows
        // the tax estimate.
        Assert.Contains("ty=2025#tab-tax", PortalFactory.Location(adopted));
        Assert.Contains("tax-estimate", await owner.GetStringAsync(PortalFactory.Location(adopted)));
        Assert.Contains("Marktplein 1", await owner.GetStringAsync(lookup + "&ty=2025"));
        // Changing only the amount to 0 and reposting the same form gives 404.
        fields["amount"] = "0";
        Assert.Equal(HttpStatusCode.NotFound, (await owner.PostAsync(action, new FormUrlEncodedContent(fields))).StatusCode);
    }

    [Fact]
    public async Task Company_endpoints_answer_the_logo_and_the_address_lookup()
    {
        // Writes one address whose house letter is A, so "12A" finds it and "14" does not.
        Directory.CreateDirectory(StubData);
        await File.WriteAllTextAsync(Path.Combine(StubData, "addresses.json"),
            """[{"postcode":"1011AB","huisnummer":12,"huisletter":"A","straat":"Damrak","woonplaats":"Amsterdam"}]""");
        using var portal = new PortalFactory();
        var (owner, advisor) = await OwnerWithAdvisorAsync(portal);

        var address = await owner.GetStringAsync("/api/address?postcode=1011 AB&number=12A");
        Assert.Contains("Damrak", address);
        Assert.Equal(HttpStatusCode.NotFound, (await owner.GetAsync("/api/address?postcode=1011 AB&number=14")).StatusCode);
        // No BAG key was saved in this portal, so the bag endpoint answers 503, as it does after
        // the key is cleared in the BAG test.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await owner.GetAsync("/api/bag?postcode=1011AB&number=12")).StatusCode);

        var id = PortalFactory.Location(await NewClientAsync(owner, "Acme BV", advisor)).Split('/', '?')[4];
        // The bytes posted as logo.png must come back unchanged from the client's logo URL.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
        var form = new MultipartFormDataContent
        {
            { new StringContent(await PortalFactory.TokenAsync(owner, $"/Admin/Customers/Company/{id}")), "__RequestVerificationToken" },
            { new ByteArrayContent(png), "logo", "logo.png" },
        };
        await owner.PostAsync($"/Admin/Customers/Company/{id}?handler=Logo", form);
        Assert.Equal(png, await owner.GetByteArrayAsync($"/customers/{id}/logo"));
    }

    /// <summary>
    /// Invites a director created on the structure page, signs them in through the invite, checks
    /// their own company page, a refused and an accepted proposal, a VAT check, and that
    /// deactivating their login blocks sign-in.
    /// </summary>
    [Fact]
    public async Task An_invited_director_sees_the_company_and_proposes_its_data_in_the_portal()
    {
        using var portal = new PortalFactory();
        var (owner, advisor) = await OwnerWithAdvisorAsync(portal);
        var id = PortalFactory.Location(await NewClientAsync(owner, "Beta BV", advisor)).Split('/', '?')[4];
        var structure = $"/Admin/Customers/Structure/{id}";
        // The "NewPerson" handler redirects with pick=<value>; that value is unescaped and used
        // below as the "from" end of a Director link to "c:"+id.
        var person = Uri.UnescapeDataString(Regex.Match(PortalFactory.Location(await PortalFactory.PostFormAsync(owner, structure,
            new Dictionary<string, string> { ["name"] = "Jan de Vries" }, "NewPerson")), "pick=([^&#]+)").Groups[1].Value);
        await PortalFactory.PostFormAsync(owner, structure, new Dictionary<string, string> { ["from"] = person, ["to"] = "c:" + id, ["role"] = "Director" }, "Link");

        // person[2..] drops the first two characters of the pick value to form the personId
        // parameter.
        var invite = $"/Admin/Customers/InvitePersons/{id}?personId={person[2..]}";
        // SendEmail is false, so the invite link is read from the response page instead of a mail.
        async Task<string> Send(string email) => await (await PortalFactory.PostFormAsync(owner, invite, new Dictionary<string, string>
            { ["Email"] = email, ["Language"] = "nl", ["Contact"] = "true", ["SendEmail"] = "false" }, "Send")).Content.ReadAsStringAsync();
        Assert.Contains("not a valid email address", await Send("geen-adres"));
        var token = Regex.Match(await Send("jan@client.test"), "/Invite/([A-Za-z0-9_-]+)").Groups[1].Value;

        // RedeemAsync gives the client session and the key that is needed again for the sign-in at
        // the end.
        var (client, key) = await Access.AccessJobTests.RedeemAsync(portal, token);

        Assert.Contains("Jan de Vries", await client.GetStringAsync("/Portal/Company"));
        var wrong = await PortalFactory.PostFormAsync(client, "/Portal/Company?Edit=address", new Dictionary<string, string> { ["Input.Email"] = "geen-adres" });
        // The portal's own message spells "e-mail", unlike the staff invite message above.
        Assert.Contains("not a valid e-mail address", await wrong.Content.ReadAsStringAsync());
        var proposed = await PortalFactory.PostFormAsync(client, "/Portal/Company?Edit=general", new Dictionary<string, string> { ["Input.LegalName"] = "Beta B.V." });
        Assert.Equal(HttpStatusCode.Redirect, proposed.StatusCode);
        // The client's proposed legal name is visible on the staff company page after the
        // redirect.
        Assert.Contains("Beta B.V.", await owner.GetStringAsync($"/Admin/Customers/Company/{id}"));

        Directory.CreateDirectory(StubData);
        // The VAT file lists the number without its NL prefix; staff enter it with the prefix,
        // together with legal form 3.
        await File.WriteAllTextAsync(Path.Combine(StubData, "vat-numbers.json"), """[{"countryCode":"NL","vatNumber":"123456782B01","name":"BETA BV"}]""");
        await owner.PostAsync($"/Admin/Customers/Company/{id}?section=general", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["Input.VatNumber"] = "NL123456782B01", ["Input.LegalForm"] = "3", ["__RequestVerificationToken"] = await PortalFactory.TokenAsync(owner, $"/Admin/Customers/Company/{id}") }));
        // The client's "CheckVat" post redirects to a page that shows the register result and the
        // BV legal form.
        var vat = await PortalFactory.PostFormAsync(client, "/Portal/Company", new Dictionary<string, string>(), "CheckVat");
        var checkedPage = await client.GetStringAsync(PortalFactory.Location(vat));
        Assert.Contains("EU VAT register", checkedPage);
        Assert.Contains("<dd>Private limited company (BV)</dd>", checkedPage);

        var logins = await owner.GetStringAsync($"/Admin/Customers/Details/{id}");
        // Takes the userId from the first SetActive form on the details page and then sets that
        // login inactive.
        var user = Regex.Match(logins, "handler=SetActive.*?name=\"userId\" value=\"([^\"]+)\"", RegexOptions.Singleline).Groups[1].Value;
        await PortalFactory.PostFormAsync(owner, $"/Admin/Customers/Details/{id}", new Dictionary<string, string> { ["userId"] = user, ["active"] = "false" }, "SetActive");
        // With the login inactive, SignInAsync throws InvalidOperationException even with the
        // correct password and key.
        await Assert.ThrowsAsync<InvalidOperationException>(() => portal.SignInAsync("jan@client.test", Access.AccessJobTests.AdminPassword, key));
    }

    /// <summary>
    /// Fetches schemes from the scheme file, matches them to a client by its SBI code, and moves a
    /// match to the discussed list.
    /// </summary>
    [Fact]
    public async Task Subsidy_schemes_are_fetched_matched_to_a_client_by_trade_and_marked()
    {
        Directory.CreateDirectory(StubData);
        // Both schemes name the same sector, but only the first has status Open; the list shows
        // WBSO and leaves the other one out.
        await File.WriteAllTextAsync(Path.Combine(StubData, "rvo-schemes.json"), """
            [{"id":"wbso","title":"WBSO","url":"https://rvo.test/wbso","intro":"Speur- en ontwikkelingswerk","sectors":["Industrie"],"targets":["Ondernemer"],"status":"Open"},
             {"id":"eia","title":"Energie-investeringsaftrek","url":"https://rvo.test/eia","sectors":["Industrie"],"targets":["Ondernemer"],"status":"Gesloten"}]
            """);
        using var portal = new PortalFactory();
        var (owner, advisor) = await OwnerWithAdvisorAsync(portal);
        var id = PortalFactory.Location(await NewClientAsync(owner, "Staalbouw BV", advisor)).Split('/', '?')[4];
        // Saves one SBI code and marks it as the main code at index 0.
        await PortalFactory.PostFormAsync(owner, $"/Admin/Customers/Company/{id}", new Dictionary<string, string>
            { ["Sbi[0].Code"] = "2511", ["Sbi[0].Description"] = "Vervaardiging van metalen constructiewerken", ["SbiMain"] = "0" }, "Sbi");

        await PortalFactory.PostFormAsync(owner, "/Admin/Subsidies/Settings", new Dictionary<string, string>(), "Fetch");
        // The fetch runs in the background; the status JSON is polled at most 60 times at 500 ms
        // while it reports running true.
        for (var i = 0; i < 60 && (await owner.GetStringAsync("/Admin/Subsidies/Settings?handler=Status")).Contains("\"running\":true"); i++) await Task.Delay(500);
        var list = await owner.GetStringAsync("/Admin/Subsidies");
        Assert.Contains("WBSO", list);
        // SBI 2511 is shown as mapped through its first two digits to the sector, with the arrow
        // HTML-encoded.
        Assert.Contains("SBI 25 &#x2192; Industrie", list);
        Assert.DoesNotContain("Energie-investeringsaftrek", list);

        var match = Regex.Match(list, "name=\"matchId\" value=\"([^\"]+)\"").Groups[1].Value;
        // After it is marked Discussed, the match leaves the default list and appears under
        // Show=discussed.
        await PortalFactory.PostFormAsync(owner, "/Admin/Subsidies", new Dictionary<string, string> { ["matchId"] = match, ["status"] = "Discussed" }, "Mark");
        Assert.DoesNotContain("WBSO", await owner.GetStringAsync("/Admin/Subsidies"));
        Assert.Contains("WBSO", await owner.GetStringAsync("/Admin/Subsidies?Show=discussed"));
    }
}
