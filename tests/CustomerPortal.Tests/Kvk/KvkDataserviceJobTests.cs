/*
 * Drives the KVK Dataservice admin page as a signed-in owner. The test uploads the service
 * certificates and an office PFX, runs the connection test, and fetches a company's registration
 * from files in the stub data folder. PostFileAsync sends each multipart upload with the page's
 * antiforgery token and then returns the page fetched anew, so each assertion reads whatever
 * status the page shows after the post. A second test hands KvkDataserviceClient.Read unsigned
 * answers directly and expects them to be classed as a signature problem.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CustomerPortal.Services.Kvk.Dataservice;

namespace CustomerPortal.Tests.Kvk;

/// <summary>The KVK Dataservice job, through the program as a signed-in owner, against the Dataservice stand-in.</summary>
public class KvkDataserviceJobTests
{
    /// <summary>
    /// The folder the stub service reads its answers from, or /tmp/stubdata when STUB_DATA is
    /// unset. The registration file written below reaches the stub only if it reads that same
    /// folder.
    /// </summary>
    private static readonly string StubData = Environment.GetEnvironmentVariable("STUB_DATA") ?? "/tmp/stubdata";
    private const string Page = "/Admin/KvkDataservice";

    /// <summary>
    /// Posts one file, plus optional extra fields, to the given handler of the admin page, then
    /// returns a fresh GET of the page. The post's own response is discarded, so messages are only
    /// seen if the following GET shows them. A null fields adds no extra fields.
    /// </summary>
    internal static async Task<string> PostFileAsync(HttpClient owner, string handler, string field, string name, byte[] bytes, Dictionary<string, string>? fields = null)
    {
        var content = new MultipartFormDataContent { { new StringContent(await PortalFactory.TokenAsync(owner, Page)), "__RequestVerificationToken" } };
        foreach (var (key, value) in fields ?? []) content.Add(new StringContent(value), key);
        content.Add(new ByteArrayContent(bytes), field, name);
        await owner.PostAsync(Page + "?handler=" + handler, content);
        return await owner.GetStringAsync(Page);
    }

    [Fact]
    public async Task Dataservice_certificates_are_set_and_the_test_fetches_a_registration_and_a_wrong_password_is_refused()
    {
        // The answer for KVK number 12345678 is written before the portal starts, and the name in
        // it is what the last assertion looks for on the data page.
        await File.WriteAllTextAsync(Path.Combine(StubData, "kvk-dataservice", "12345678.xml"),
            "<maatschappelijkeActiviteit><kvkNummer>12345678</kvkNummer><naam>Voorbeeld B.V.</naam></maatschappelijkeActiviteit>");
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();

        var kvk = await File.ReadAllBytesAsync(Path.Combine(StubData, "kvk-dataservice", "certificates.pem"));
        Assert.DoesNotContain("class=\"error\"", await PostFileAsync(owner, "KvkCertificates", "files", "certificates.pem", kvk));

        // A new RSA 4096 key signs a client certificate valid from one day back to 30 days ahead,
        // so it is already valid when uploaded. It is exported as a PFX protected with "secret".
        using var key = RSA.Create(4096);
        using var client = new CertificateRequest("CN=Office test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var pfx = client.Export(X509ContentType.Pfx, "secret");
        var environment = new Dictionary<string, string> { ["environment"] = "0" };
        // The same PFX is posted first with the wrong password and then with the right one.
        // new(environment) copies the environment field so each post gets its own form dictionary.
        Assert.Contains("could not be opened", await PostFileAsync(owner, "Upload", "pfx", "office.pfx", pfx, new(environment) { ["password"] = "wrong" }));
        Assert.Contains("The certificate is saved", await PostFileAsync(owner, "Upload", "pfx", "office.pfx", pfx, new(environment) { ["password"] = "secret" }));

        await PortalFactory.PostFormAsync(owner, Page, new Dictionary<string, string> { ["number"] = "12345678" }, "Test");
        Assert.Contains("The connection works", await owner.GetStringAsync(Page));

        // A company's registration, fetched on its KVK data page.
        var (_, created) = await OnboardingJobTests.NewCompanyAsync(portal, "Voorbeeld BV", "12345678", owner);
        // The KVK data page is addressed by the last path segment of the redirect returned when
        // the company is created.
        var data = "/Admin/Customers/KvkData/" + PortalFactory.Location(created).Split('/')[^1];
        // Fetch answers with a redirect to the extract page, and afterwards the data page shows
        // the name from the stub file.
        Assert.Contains("/Admin/Customers/KvkExtract/", PortalFactory.Location(await PortalFactory.PostFormAsync(owner, data, new Dictionary<string, string>(), "Fetch")));
        Assert.Contains("Voorbeeld B.V.", await owner.GetStringAsync(data));
    }

    [Fact]
    public void A_dataservice_answer_without_a_signature_is_not_used()
    {
        const string message = "<ophalenInschrijvingResponse xmlns=\"http://schemas.kvk.nl/schemas/hrip/dataservice/2015/02\"><meldingen/>"
            + "<product><maatschappelijkeActiviteit><kvkNummer>12345678</kvkNummer></maatschappelijkeActiviteit></product></ophalenInschrijvingResponse>";
        // Each answer is tried once wrapped in a SOAP envelope and once bare. Both carry no
        // signature, and Read must report KvkDataserviceProblem.Signature in either form.
        foreach (var answer in new[] { $"<Envelope xmlns=\"http://schemas.xmlsoap.org/soap/envelope/\"><Body>{message}</Body></Envelope>", message })
            Assert.Equal(KvkDataserviceProblem.Signature, KvkDataserviceClient.Read(answer, 200, true, "uuid:1", 1).Error?.Problem);
    }
}
