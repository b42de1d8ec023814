/*
 * Drives the signing pages with an owner who is both the sender and the only signer. A one-page
 * PDF built in memory is uploaded for a seeded client. The tests then sign it with an
 * authenticator code, withdraw it, decline it, or upload a seal certificate. Outcomes are read
 * from data attributes on the details and settings pages and from the signed PDF's bytes.
 */
using System.Net;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.Operations;

/// <summary>A signing round at /Admin/Signing, with the sending owner as its signer.</summary>
public class SigningTests
{
    /// <summary>
    /// Seeds an account manager and an active customer through the database context in a scope of
    /// their own, and returns the customer id that the send URL needs.
    /// </summary>
    private static async Task<Guid> ClientAsync(PortalFactory portal)
    {
        using var scope = portal.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var manager = new AccountManager { Id = Guid.NewGuid(), DisplayName = "Adam Advisor", Email = "adam@office.test", CreatedAt = DateTimeOffset.UtcNow };
        var customer = new Customer
        {
            Id = Guid.NewGuid(), CustomerKey = "K-0001", DisplayName = "Bakkerij Test BV", Status = CustomerStatus.Active,
            AccountManagerId = manager.Id, CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow,
        };
        db.AddRange(manager, customer);
        await db.SaveChangesAsync();
        return customer.Id;
    }

    /// <summary>
    /// Builds a one-page PDF in memory. Passing false to Save keeps the stream open so ToArray can
    /// still read it.
    /// </summary>
    private static byte[] Pdf()
    {
        using var document = new PdfSharp.Pdf.PdfDocument();
        document.AddPage();
        using var stream = new MemoryStream();
        document.Save(stream, false);
        return stream.ToArray();
    }

    /// <summary>Sends a PDF for signing by the owner alone and returns the request's page.</summary>
    private static async Task<string> SendAsync(HttpClient owner, Guid customerId, string title)
    {
        var page = $"/Admin/Signing/New?customerId={customerId}";
        // The form is multipart because it carries a file, so the antiforgery token is fetched
        // from the same page and added by hand.
        var form = new MultipartFormDataContent
        {
            { new StringContent(await PortalFactory.TokenAsync(owner, page)), "__RequestVerificationToken" },
            { new StringContent(title), "Input.Title" },
            { new StringContent("true"), "Input.SenderSigns" },
            { new ByteArrayContent(Pdf()), "Input.File", "contract.pdf" },
        };
        var sent = await owner.PostAsync(page, form);
        Assert.Equal(HttpStatusCode.Redirect, sent.StatusCode);
        // Success redirects to the new request's details page. Callers reuse that path to build
        // the Sign and handler URLs.
        Assert.Contains("/Admin/Signing/Details/", PortalFactory.Location(sent));
        return PortalFactory.Location(sent);
    }

    [Fact]
    public async Task Send_a_pdf_read_it_and_sign_it_with_a_code_then_the_signed_pdf_is_sealed()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var details = await SendAsync(owner, await ClientAsync(portal), "Engagement letter");
        // The Sign page path is the details path with Details swapped for Sign.
        var sign = details.Replace("/Details/", "/Sign/");
        // The Sign page shows the PDF's SHA-256 as lowercase hex. It is posted back unchanged in
        // Sign.Sha256.
        var shown = Regex.Match(await owner.GetStringAsync(sign), "data-sha256>([0-9a-f]+)<").Groups[1].Value;
        // This is a factory and not a single dictionary, so each post computes a fresh TOTP code
        // from the owner's authenticator key.
        var fields = () => new Dictionary<string, string>
        {
            ["Sign.FullName"] = "Olivia Owner", ["Sign.Agree"] = "true", ["Sign.Code"] = PortalFactory.Totp(portal.OwnerKey!), ["Sign.Sha256"] = shown,
        };

        // The first attempt comes before the PDF handler has been fetched, so it is refused with
        // the read-first message.
        var unread = await PortalFactory.PostFormAsync(owner, sign, fields(), "Sign");
        Assert.Contains("Open the PDF and read it before you sign.", WebUtility.HtmlDecode(await unread.Content.ReadAsStringAsync()));

        // Fetching the PDF through the Pdf handler counts as reading it, after which the same
        // fields are accepted.
        Assert.Equal("application/pdf", (await owner.GetAsync(sign + "?handler=Pdf")).Content.Headers.ContentType?.MediaType);
        var signed = await PortalFactory.PostFormAsync(owner, sign, fields(), "Sign");
        Assert.Equal(HttpStatusCode.Redirect, signed.StatusCode);

        var completed = await owner.GetStringAsync(details);
        Assert.Contains("data-status>Completed<", completed);
        Assert.Contains("(with timestamp)", completed);
        // Latin1 maps every byte to one character, so the binary PDF can be searched for the
        // /ByteRange entry of an embedded signature.
        var pdf = System.Text.Encoding.Latin1.GetString(await owner.GetByteArrayAsync(details + "?handler=Signed"));
        Assert.Contains("/ByteRange", pdf);
    }

    [Fact]
    public async Task A_request_still_open_can_be_withdrawn_and_then_no_longer_signed()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var details = await SendAsync(owner, await ClientAsync(portal), "Annual accounts");

        // Withdraw takes a reason and redirects back to the details page.
        var withdrawn = await PortalFactory.PostFormAsync(owner, details, new Dictionary<string, string> { ["reason"] = "Wrong year" }, "Withdraw");

        Assert.Equal(HttpStatusCode.Redirect, withdrawn.StatusCode);
        Assert.Contains("data-status>Withdrawn<", await owner.GetStringAsync(details));
        // Once the request is withdrawn, the Sign page no longer offers the code field.
        Assert.DoesNotContain("Sign.Code", await owner.GetStringAsync(details.Replace("/Details/", "/Sign/")));
    }

    [Fact]
    public async Task A_signer_who_declines_must_say_why_and_the_request_is_then_declined()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var details = await SendAsync(owner, await ClientAsync(portal), "Tax return");
        var sign = details.Replace("/Details/", "/Sign/");

        // An empty reason re-renders the page with a prompt and leaves the request open. The
        // non-empty reason redirects, and the reason is then shown on the details page.
        var silent = await PortalFactory.PostFormAsync(owner, sign, new Dictionary<string, string> { ["DeclineReason"] = "" }, "Decline");
        Assert.Contains("Say why you decline", WebUtility.HtmlDecode(await silent.Content.ReadAsStringAsync()));

        var declined = await PortalFactory.PostFormAsync(owner, sign, new Dictionary<string, string> { ["DeclineReason"] = "The amount is wrong" }, "Decline");
        Assert.Equal(HttpStatusCode.Redirect, declined.StatusCode);
        var page = await owner.GetStringAsync(details);
        Assert.Contains("data-status>Declined<", page);
        Assert.Contains("The amount is wrong", page);
    }

    [Fact]
    public async Task An_uploaded_certificate_is_refused_with_the_wrong_password_and_used_with_the_right_one()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        // Creates a self-signed RSA certificate, valid from yesterday for one year, and exports it
        // as a password-protected PFX.
        using var key = System.Security.Cryptography.RSA.Create(2048);
        var request = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=Office seal", key,
            System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var pfx = certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, "seal-password");
        // Each upload fetches a new antiforgery token from the settings page and posts the same
        // PFX with the given password.
        async Task<HttpResponseMessage> UploadAsync(string password) => await owner.PostAsync("/Admin/Signing/Settings?handler=Upload", new MultipartFormDataContent
        {
            { new StringContent(await PortalFactory.TokenAsync(owner, "/Admin/Signing/Settings")), "__RequestVerificationToken" },
            { new StringContent(password), "PfxPassword" },
            { new ByteArrayContent(pfx), "pfx", "seal.pfx" },
        });

        var wrong = await UploadAsync("not the password");
        // A wrong password re-renders the page with the could-not-open message and does not
        // redirect.
        Assert.Contains("The file could not be opened", WebUtility.HtmlDecode(await wrong.Content.ReadAsStringAsync()));

        Assert.Equal(HttpStatusCode.Redirect, (await UploadAsync("seal-password")).StatusCode);
        // The active certificate is identified on the settings page by its thumbprint.
        Assert.Contains($"data-active-certificate=\"{certificate.Thumbprint}\"", await owner.GetStringAsync("/Admin/Signing/Settings"));
    }
}
