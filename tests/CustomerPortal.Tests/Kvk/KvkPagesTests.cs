/*
 * Checks two hand-offs between KvK pages through their forms. An extract read on the structure
 * page's holding check is posted on to the extract page, and a second Dataservice fetch of the
 * same registration shows what changed. Forms are followed by scraping the action, the hidden
 * payload and the token from one response and posting them back.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using CustomerPortal.Tests.Companies;

namespace CustomerPortal.Tests.Kvk;

/// <summary>The KVK pages that hand an extract on, through their forms as a signed-in owner.</summary>
public class KvkPagesTests
{
    /// <summary>
    /// Same stub folder as the other KvK tests; registration files are written into it before the
    /// portal starts.
    /// </summary>
    private static readonly string StubData = Environment.GetEnvironmentVariable("STUB_DATA") ?? "/tmp/stubdata";

    [Fact]
    public async Task An_extract_read_on_the_holding_check_is_taken_on_to_the_extract_page()
    {
        using var portal = new PortalFactory();
        var (owner, created) = await OnboardingJobTests.NewCompanyAsync(portal, "Acme BV", "87654321");
        var page = "/Admin/Customers/Structure/" + PortalFactory.Location(created).Split('/')[^1];
        var read = await (await StructureJobsTests.ReadHoldingExtractAsync(owner, page, "Uittreksel Handelsregister Kamer van Koophandel", "KvK-nummer 87654321",
            "Statutaire naam Acme B.V.", "Bestuurder", "Naam Jansen, Jan", "Geboortedatum en -plaats 12-07-1970, Utrecht",
            "Enig aandeelhouder", "Naam Acme Holding B.V.", "KvK-nummer 55667788")).Content.ReadAsStringAsync();

        // The form's action is HTML-encoded in the page, so it is decoded before use as a URL.
        var action = WebUtility.HtmlDecode(Regex.Match(read, "<form[^>]*action=\"([^\"]*handler=Payload[^\"]*)\"").Groups[1].Value);
        // The payload and token come from the same read response, so the extract page receives
        // exactly what the holding check produced.
        var preview = await owner.PostAsync(action, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["payload"] = WebUtility.HtmlDecode(Regex.Match(read, "name=\"payload\" value=\"([^\"]+)\"").Groups[1].Value),
            ["__RequestVerificationToken"] = Regex.Match(read, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value,
        }));
        Assert.Equal(HttpStatusCode.OK, preview.StatusCode);
        // The preview names the director from the uploaded extract.
        Assert.Contains("Jansen", await preview.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_second_dataservice_fetch_shows_what_changed_at_the_kvk()
    {
        var registration = Path.Combine(StubData, "kvk-dataservice", "23456789.xml");
        // Builds a minimal registration holding only the number and a name, so the two fetches
        // differ in the name alone.
        string Named(string name) => $"<maatschappelijkeActiviteit><kvkNummer>23456789</kvkNummer><naam>{name}</naam></maatschappelijkeActiviteit>";
        await File.WriteAllTextAsync(registration, Named("Oud B.V."));
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        // Both certificate uploads come before the company is created and fetched.
        await KvkDataserviceJobTests.PostFileAsync(owner, "KvkCertificates", "files", "certificates.pem",
            await File.ReadAllBytesAsync(Path.Combine(StubData, "kvk-dataservice", "certificates.pem")));
        // The office certificate is self-signed on the spot with 4096-bit RSA. It is valid from a
        // day back to 30 days ahead, so it is current at run time, and it is exported as PFX under
        // the password posted with it.
        using var key = RSA.Create(4096);
        using var office = new CertificateRequest("CN=Office test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        await KvkDataserviceJobTests.PostFileAsync(owner, "Upload", "pfx", "office.pfx", office.Export(X509ContentType.Pfx, "secret"),
            new Dictionary<string, string> { ["environment"] = "0", ["password"] = "secret" });
        var (_, created) = await OnboardingJobTests.NewCompanyAsync(portal, "Oud BV", "23456789", owner);
        var details = "/Admin/Customers/Details/" + PortalFactory.Location(created).Split('/')[^1];
        // The KvkData link is found on the company's details page rather than built by hand.
        var data = Regex.Match(await owner.GetStringAsync(details), "href=\"(/Admin/Customers/KvkData/[^\"]+)\"").Groups[1].Value;

        await PortalFactory.PostFormAsync(owner, data, new Dictionary<string, string>(), "Fetch");
        // The registration changes between the two fetches, so the second fetch has a difference
        // to show.
        await File.WriteAllTextAsync(registration, Named("Nieuw B.V."));
        var fetched = await PortalFactory.PostFormAsync(owner, data, new Dictionary<string, string>(), "Fetch");
        var extract = await owner.GetStringAsync(PortalFactory.Location(fetched));
        // Singleline lets .*? run across lines, and being lazy it stops at the first </table>, so
        // only the changes table is searched.
        Assert.Contains("Nieuw B.V.", Regex.Match(extract, "<table class=\"table table-sm kvk-changes\">.*?</table>", RegexOptions.Singleline).Value);
        Assert.Contains("kvk-changes", await owner.GetStringAsync(data));
    }
}
