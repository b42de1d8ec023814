using System.Net;
using System.Text.RegularExpressions;

namespace CustomerPortal.Tests.Companies;

/// <summary>The client and company jobs, through the program as a signed-in owner.</summary>
public class CompanyJobsTests
{
    // The stand-in program for outside services reads its answers from this folder (see README).
    private static readonly string StubData = Environment.GetEnvironmentVariable("STUB_DATA") ?? "/tmp/stubdata";

    /// <summary>Posts the new-client form; the first refused post shows the advisors to choose from.</summary>
    /// The form's GET goes on to the new-company wizard, so the antiforgery token comes from another staff form.
    private static async Task<HttpResponseMessage> NewClientAsync(HttpClient owner, string name, string? advisor) =>
        await owner.PostAsync("/Admin/Customers/Edit", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__RequestVerificationToken"] = await PortalFactory.TokenAsync(owner, "/Admin/Woz"),
            ["Input.DisplayName"] = name, ["Input.AccountManagerId"] = advisor ?? "", ["Input.PreferredLanguage"] = "nl",
        }));

    private static async Task<(HttpClient Owner, string Advisor)> OwnerWithAdvisorAsync(PortalFactory portal)
    {
        var owner = await portal.CreateOwnerAsync();
        await PortalFactory.PostFormAsync(owner, "/Admin/AccountManagers/Edit", new Dictionary<string, string>
            { ["Input.DisplayName"] = "Anna Advisor", ["Input.Email"] = "anna@office.test", ["Input.IsActive"] = "true" });
        var refused = await (await NewClientAsync(owner, "Nobody", null)).Content.ReadAsStringAsync();
        var advisor = Regex.Match(refused, "name=\"Input.AccountManagerId\".*?<option value=\"([0-9A-F-]{36})\"", RegexOptions.Singleline).Groups[1].Value;
        Assert.NotEmpty(advisor);
        return (owner, advisor);
    }

    [Fact]
    public async Task Client_list_filters_by_search_and_a_fourth_active_client_is_refused_in_evaluation()
    {
        using var portal = new PortalFactory();
        var (owner, advisor) = await OwnerWithAdvisorAsync(portal);
        foreach (var name in new[] { "Acme BV", "Beta BV", "Gamma BV" })
            Assert.Equal(HttpStatusCode.Redirect, (await NewClientAsync(owner, name, advisor)).StatusCode);

        var fourth = await NewClientAsync(owner, "Delta BV", advisor);
        Assert.Contains("allows 3 active customers", await fourth.Content.ReadAsStringAsync());

        var list = await owner.GetStringAsync("/Admin/Customers?Search=acme");
        Assert.Contains("licence-banner", list);
        Assert.Contains("Acme BV", list);
        Assert.DoesNotContain("Beta BV", list);
    }

    [Fact]
    public async Task Dossier_company_data_and_structure_template_of_a_new_client()
    {
        using var portal = new PortalFactory();
        var (owner, advisor) = await OwnerWithAdvisorAsync(portal);
        var created = await NewClientAsync(owner, "Acme BV", advisor);
        var details = PortalFactory.Location(created);
        var id = details.Split('/', '?')[4];

        Assert.Contains("Acme BV", await owner.GetStringAsync(details));
        Assert.Contains("Acme BV", await owner.GetStringAsync($"/Admin/Customers/Company/{id}"));

        var page = $"/Admin/Customers/Structure/{id}";
        var drawn = await PortalFactory.PostFormAsync(owner, page, new Dictionary<string, string> { ["template"] = "HoldingOperating" }, "Template");
        Assert.Equal(HttpStatusCode.Redirect, drawn.StatusCode);
        Assert.Contains("d:holding", await owner.GetStringAsync(page));
    }

    [Fact]
    public async Task Import_reads_the_uploaded_csv_and_refuses_an_old_excel_file()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();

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

        var mapped = await Upload("clients.csv", "Naam;KvK-nummer\nAcme BV;12345678\nBeta BV;87654321\n");
        Assert.Equal(HttpStatusCode.Redirect, mapped.StatusCode);
        Assert.Contains("KvK-nummer", await owner.GetStringAsync(PortalFactory.Location(mapped)));

        Assert.Equal(HttpStatusCode.OK, (await Upload("clients.xls", "\u00d0\u00cf\u0011\u00e0 old")).StatusCode);
    }

    [Fact]
    public async Task Woz_key_is_saved_and_a_lookup_reads_the_value_from_woz_api()
    {
        Directory.CreateDirectory(StubData);
        await File.WriteAllTextAsync(Path.Combine(StubData, "woz-keys.json"), "{\"test-woz-key\": 5}");
        await File.WriteAllTextAsync(Path.Combine(StubData, "addresses.json"), """
            [{"postcode":"7311KZ","huisnummer":1,"straat":"Marktplein","woonplaats":"Apeldoorn","nummeraanduidingId":"0200200000075716",
              "wozobjectnummer":"020000012345","woz":[{"peildatum":"2024-01-01","waarde":412000}]},
             {"postcode":"7311KZ","huisnummer":3,"straat":"Marktplein","woonplaats":"Apeldoorn"}]
            """);
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();

        Assert.Equal(HttpStatusCode.Redirect, (await PortalFactory.PostFormAsync(owner, "/Admin/Woz",
            new Dictionary<string, string> { ["Input.ApiKey"] = "test-woz-key" })).StatusCode);
        var found = await PortalFactory.PostFormAsync(owner, "/Admin/Woz/Lookup",
            new Dictionary<string, string> { ["Postcode"] = "7311 KZ", ["nr"] = "1" });
        Assert.Contains("412", await found.Content.ReadAsStringAsync());

        var missing = await PortalFactory.PostFormAsync(owner, "/Admin/Woz/Lookup",
            new Dictionary<string, string> { ["Postcode"] = "7311 KZ", ["nr"] = "99" });
        Assert.Contains("woz-problem", await missing.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Address_lookup_answers_from_pdok_and_subsidy_pages_open()
    {
        Directory.CreateDirectory(StubData);
        await File.WriteAllTextAsync(Path.Combine(StubData, "addresses.json"),
            """[{"postcode":"1011AB","huisnummer":12,"huisletter":"A","straat":"Damrak","woonplaats":"Amsterdam"}]""");
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();

        var address = await owner.GetStringAsync("/api/address?postcode=1011 AB&number=12A");
        Assert.Contains("Damrak", address);
        Assert.Equal(HttpStatusCode.NotFound, (await owner.GetAsync("/api/address?postcode=1011 AB&number=14")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync("/Admin/Subsidies")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync("/Admin/Subsidies/Settings")).StatusCode);
    }
}
