using System.Net;
using System.Text.RegularExpressions;

namespace CustomerPortal.Tests.Kvk;

/// <summary>The KVK pages that hand an extract on, through their forms as a signed-in owner.</summary>
public class KvkPagesTests
{
    [Fact]
    public async Task An_extract_read_on_the_holding_check_is_taken_on_to_the_extract_page()
    {
        using var portal = new PortalFactory();
        var (owner, created) = await OnboardingJobTests.NewCompanyAsync(portal, "Acme BV", "87654321");
        var page = "/Admin/Customers/KvkHolding/" + PortalFactory.Location(created).Split('/')[^1] + "?returnUrl=/Admin/NewCompany";
        var form = new MultipartFormDataContent { { new StringContent(await PortalFactory.TokenAsync(owner, "/Admin/NewCompany")), "__RequestVerificationToken" } };
        form.Add(new ByteArrayContent(KvkJobTests.Pdf("Uittreksel Handelsregister Kamer van Koophandel", "KvK-nummer 87654321", "Statutaire naam Acme B.V.",
            "Bestuurder", "Naam Jansen, Jan", "Geboortedatum en -plaats 12-07-1970, Utrecht",
            "Enig aandeelhouder", "Naam Acme Holding B.V.", "KvK-nummer 55667788")), "file", "uittreksel.pdf");
        var read = await (await owner.PostAsync(page.Replace("?", "?handler=Extract&"), form)).Content.ReadAsStringAsync();

        var action = WebUtility.HtmlDecode(Regex.Match(read, "<form[^>]*action=\"([^\"]*handler=Payload[^\"]*)\"").Groups[1].Value);
        var preview = await owner.PostAsync(action, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["payload"] = WebUtility.HtmlDecode(Regex.Match(read, "name=\"payload\" value=\"([^\"]+)\"").Groups[1].Value),
            ["__RequestVerificationToken"] = Regex.Match(read, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value,
        }));
        Assert.Equal(HttpStatusCode.OK, preview.StatusCode);
        Assert.Contains("Jansen", await preview.Content.ReadAsStringAsync());
    }
}
