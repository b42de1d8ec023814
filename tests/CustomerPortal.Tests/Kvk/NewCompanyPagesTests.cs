/*
 * Covers the new-company wizard beyond the hand-filled form. The paths are filling from an
 * uploaded extract, a KvK lookup that carries SBI activities, a Dataservice fetch carried to the
 * persons step, a KvK number already in the portal, and saving the Dataservice price. Each test
 * reads the wizard's form with Fields, sets the fields a user would pick and posts the form back,
 * so the portal gets back the hidden values it rendered.
 */
using System.Net;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Tests.Kvk;

/// <summary>The new-company wizard beyond the hand-filled form: the KvK extract it was filled in from, a company already in the
/// portal, and the Dataservice settings it rests on.</summary>
[Collection("KVK register stub")]
public class NewCompanyPagesTests
{
    /// <summary>The hidden and filled-in fields of the page's form that opens with the given tag.</summary>
    static Dictionary<string, string> Fields(string page, string opening)
    {
        // Takes everything after the opening text up to the first </form>; Singleline lets the
        // lazy match run across lines.
        var form = Regex.Match(page, Regex.Escape(opening) + "(.*?)</form>", RegexOptions.Singleline).Groups[1].Value;
        // Only inputs whose name attribute comes before value are caught, and select elements are
        // not, so callers set Input.AccountManagerId themselves. Checkboxes are dropped, so a tick
        // must be added by hand. A name seen twice keeps its first value, and values are
        // HTML-decoded for posting.
        return Regex.Matches(form, "<input[^>]*?name=\"([^\"]+)\"[^>]*?value=\"([^\"]*)\"").Where(m => !m.Value.Contains("type=\"checkbox\""))
            .GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => WebUtility.HtmlDecode(g.First().Groups[2].Value));
    }

    [Fact]
    public async Task A_company_filled_in_from_a_kvk_extract_takes_its_people_from_the_extract_after_saving()
    {
        using var portal = new PortalFactory();
        var (owner, _) = await OnboardingJobTests.NewCompanyAsync(portal, "Eerste BV", "11112222");
        var form = new MultipartFormDataContent { { new StringContent(await PortalFactory.TokenAsync(owner, "/Admin/NewCompany")), "__RequestVerificationToken" } };
        form.Add(new ByteArrayContent(KvkJobTests.Pdf("Uittreksel Handelsregister Kamer van Koophandel", "KvK-nummer 87654321", "Statutaire naam Acme B.V.",
            "Bestuurder", "Naam Jansen, Jan Pieter van", "Geboortedatum en -plaats 12-07-1970, Utrecht", "Bevoegdheid Alleen/zelfstandig bevoegd",
            "Uittreksel is vervaardigd op 12 maart 2026 om 10.15 uur.")), "file", "uittreksel.pdf");
        // Extract fills the wizard from the PDF, and the data-extract-entries marker shows that
        // the page was filled from the extract.
        var filled = await (await owner.PostAsync("/Admin/NewCompany?handler=Extract", form)).Content.ReadAsStringAsync();
        Assert.Contains("data-extract-entries", filled);

        // The wizard's main form opens with a bare post tag; the name, the legal form and the
        // advisor are set over what it carried.
        var details = Fields(filled, "<form method=\"post\">");
        details["Input.DisplayName"] = "Acme BV";
        details["Input.FormChoice"] = "BV";
        // The first real advisor is the option right after the empty dash option.
        details["Input.AccountManagerId"] = Regex.Match(filled, "name=\"Input.AccountManagerId\"[^>]*>\\s*<option value=\"\">-</option>\\s*<option value=\"([^\"]+)\"").Groups[1].Value;
        // The answer to the save is read as a page, and it must hold a form posting to the
        // KvkExtract page's Payload handler.
        var saved = await (await owner.PostAsync("/Admin/NewCompany", new FormUrlEncodedContent(details))).Content.ReadAsStringAsync();
        var action = Regex.Match(saved, "action=\"(/Admin/Customers/KvkExtract/[^\"]+handler=Payload[^\"]*)\"").Groups[1].Value;
        Assert.NotEqual("", action);

        // The action is matched as it stands in the HTML, so the still-encoded text finds its own
        // form; only the URL that is posted to gets decoded.
        var payload = Fields(saved, $"action=\"{action}\">");
        var preview = await (await owner.PostAsync(WebUtility.HtmlDecode(action), new FormUrlEncodedContent(payload))).Content.ReadAsStringAsync();
        Assert.Contains("Jansen", preview);
        // The preview again holds a payload field, so it can be posted on.
        Assert.Contains("name=\"payload\"", preview);
    }

    [Fact]
    public async Task A_company_looked_up_at_the_kvk_takes_over_its_activities_when_ticked()
    {
        var stub = Path.Combine(Environment.GetEnvironmentVariable("STUB_DATA") ?? "/tmp/stubdata", "kvk");
        Directory.CreateDirectory(stub);
        await File.WriteAllTextAsync(Path.Combine(stub, "apikey.txt"), "kvk-test-key");
        // The register answer carries one SBI activity marked as the main one, so the lookup has
        // an activity to offer.
        await File.WriteAllTextAsync(Path.Combine(stub, "register.json"), """
            [{ "kvkNummer": "87654321", "naam": "Acme Bakkerij", "statutaireNaam": "Acme Bakkerij B.V.",
               "sbiActiviteiten": [{ "sbiCode": "1071", "sbiOmschrijving": "Brood- en banketbakkerijen", "indHoofdactiviteit": "Ja" }],
               "_embedded": { "eigenaar": { "rechtsvorm": "BeslotenVennootschap" } } }]
            """);
        using var portal = new PortalFactory();
        var (owner, _) = await OnboardingJobTests.NewCompanyAsync(portal, "Eerste BV", "11112222");
        await PortalFactory.PostFormAsync(owner, "/Admin/Kvk", new Dictionary<string, string> { ["Input.Environment"] = "0", ["Input.ApiKey"] = "kvk-test-key" });

        // Lookup by number fills the wizard from the register, and the page lists the activity as
        // code and description.
        var found = await (await PortalFactory.PostFormAsync(owner, "/Admin/NewCompany", new Dictionary<string, string> { ["Number"] = "87654321" }, "Lookup")).Content.ReadAsStringAsync();
        Assert.Contains("1071 Brood- en banketbakkerijen", found);
        var details = Fields(found, "<form method=\"post\">");
        // Fields drops checkboxes, so the tick that takes the SBI activities over is added here.
        details["Input.TakeSbi"] = "true";
        details["Input.AccountManagerId"] = Regex.Match(found, "name=\"Input.AccountManagerId\"[^>]*>\\s*<option value=\"\">-</option>\\s*<option value=\"([^\"]+)\"").Groups[1].Value;
        var saved = await owner.PostAsync("/Admin/NewCompany", new FormUrlEncodedContent(details));
        var id = Guid.Parse(PortalFactory.Location(saved).Split('/')[^1]);

        // SingleAsync throws on no row or on more than one, so exactly one activity, with code
        // 1071, was stored for the new company.
        Assert.Equal("1071", await OnboardingJobTests.DbAsync(portal, (_, db) => db.CompanySbiActivities.Where(a => a.CustomerId == id).Select(a => a.Code).SingleAsync()));
    }

    [Fact]
    public async Task A_company_fetched_from_the_dataservice_offers_its_people_from_that_fetch_on_the_next_step()
    {
        var stub = Path.Combine(Environment.GetEnvironmentVariable("STUB_DATA") ?? "/tmp/stubdata", "kvk-dataservice");
        // A minimal Dataservice registration for this number, written before the portal starts.
        await File.WriteAllTextAsync(Path.Combine(stub, "12345678.xml"),
            "<maatschappelijkeActiviteit><kvkNummer>12345678</kvkNummer><naam>Voorbeeld B.V.</naam></maatschappelijkeActiviteit>");
        using var portal = new PortalFactory();
        var (owner, _) = await OnboardingJobTests.NewCompanyAsync(portal, "Eerste BV", "11112222");
        await KvkDataserviceJobTests.PostFileAsync(owner, "KvkCertificates", "files", "certificates.pem", await File.ReadAllBytesAsync(Path.Combine(stub, "certificates.pem")));
        using var key = System.Security.Cryptography.RSA.Create(4096);
        using var certificate = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=Office test", key,
            System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // Both certificate uploads come before the fetch. The office certificate is self-signed,
        // valid from a day back to 30 days ahead, and sent as PFX with its password.
        await KvkDataserviceJobTests.PostFileAsync(owner, "Upload", "pfx", "office.pfx",
            certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, "secret"), new() { ["environment"] = "0", ["password"] = "secret" });

        // The Dataservice fetch fills the wizard and leaves a hidden Input.DataserviceFetch id in
        // its form, which must not be empty.
        var fetched = await (await PortalFactory.PostFormAsync(owner, "/Admin/NewCompany", new Dictionary<string, string> { ["Number"] = "12345678" }, "Dataservice")).Content.ReadAsStringAsync();
        var details = Fields(fetched, "<form method=\"post\">");
        Assert.NotEqual("", details["Input.DataserviceFetch"]);
        details["Input.FormChoice"] = "BV";
        details["Input.AccountManagerId"] = Regex.Match(fetched, "name=\"Input.AccountManagerId\"[^>]*>\\s*<option value=\"\">-</option>\\s*<option value=\"([^\"]+)\"").Groups[1].Value;
        // Saving redirects to the persons step, whose page must carry the same fetch id.
        var people = PortalFactory.Location(await owner.PostAsync("/Admin/NewCompany", new FormUrlEncodedContent(details)));
        Assert.Contains("/Admin/NewCompany/Persons/", people);

        Assert.Contains($"fetchId={details["Input.DataserviceFetch"]}", await owner.GetStringAsync(people));
    }

    [Fact]
    public async Task A_company_already_in_the_portal_is_onboarded_instead_of_added_twice()
    {
        using var portal = new PortalFactory();
        var (owner, first) = await OnboardingJobTests.NewCompanyAsync(portal, "Acme BV", "87654321");
        // The second company with the same KvK number is not created; the answer page offers the
        // first company by its id instead.
        var (_, again) = await OnboardingJobTests.NewCompanyAsync(portal, "Acme BV", "87654321", owner);
        var page = await again.Content.ReadAsStringAsync();
        var existing = PortalFactory.Location(first).Split('/')[^1];
        Assert.Contains($"form=\"existing-{existing}\"", page);

        // Takes the existing company's form tag, splits out its action attribute and decodes it
        // for posting.
        var action = WebUtility.HtmlDecode(Regex.Match(page, $"<form[^>]*id=\"existing-{existing}\"[^>]*>").Value.Split("action=\"")[1].Split('"')[0]);
        // Fields starts reading after the form's id attribute, so the form's inputs are posted as
        // the page rendered them. The answer redirects to that company's onboarding.
        var onboarded = await owner.PostAsync(action, new FormUrlEncodedContent(Fields(page, $"id=\"existing-{existing}\"")));
        Assert.StartsWith("/Admin/Onboarding/Details/", PortalFactory.Location(onboarded));
    }

    [Fact]
    public async Task Saving_the_dataservice_price_keeps_the_environment_in_use()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        // The price is written with a comma decimal, and the environment is posted by its name.
        await PortalFactory.PostFormAsync(owner, "/Admin/KvkDataservice", new Dictionary<string, string> { ["environment"] = "Production", ["price"] = "2,95" });

        var page = await owner.GetStringAsync("/Admin/KvkDataservice");
        // After saving, the page still marks Production as the selected environment.
        Assert.Matches("<option value=\"Production\" selected=\"selected\">", page);
    }
}
