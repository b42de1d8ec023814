/*
 * Drives the KvK features end to end over HTTP as a signed-in owner. It covers saving and testing
 * an API key, reading an uploaded extract PDF into people, accepting a holding named on an
 * extract, taking over fetched company details, and offering a recognised share register on the
 * files step. Tests that need register answers first write files into the stub folder, then start
 * a fresh PortalFactory. Pages are driven by scraping hidden fields such as payload, sealedAnswer
 * and the antiforgery token out of one response and posting them back. Pdf builds the minimal
 * upload files that the extract tests here and in NewCompanyPagesTests send.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace CustomerPortal.Tests.Kvk;

/// <summary>The KVK jobs, through the program as a signed-in owner, against the KVK stand-in.</summary>
[Collection("KVK register stub")]
public class KvkJobTests
{
    // The stand-in program for outside services reads its answers from this folder (see README).
    private static readonly string StubData = Environment.GetEnvironmentVariable("STUB_DATA") ?? "/tmp/stubdata";

    [Fact]
    public async Task Kvk_api_key_is_saved_and_tested_and_a_refused_key_is_reported()
    {
        // The stub folder may not exist yet; CreateDirectory does nothing when it already does.
        // The key written here is the one the loop below expects to be accepted.
        Directory.CreateDirectory(Path.Combine(StubData, "kvk"));
        await File.WriteAllTextAsync(Path.Combine(StubData, "kvk", "apikey.txt"), "kvk-test-key");
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();

        // A key with a space fails validation, so the page is rendered again with 200 instead of
        // redirecting, and it shows the reason.
        var spaced = await PortalFactory.PostFormAsync(owner, "/Admin/Kvk",
            new Dictionary<string, string> { ["Input.Environment"] = "0", ["Input.ApiKey"] = "kvk-test key" });
        Assert.Equal(HttpStatusCode.OK, spaced.StatusCode);
        Assert.Contains("An API key has no spaces", await spaced.Content.ReadAsStringAsync());

        // Each pair is a key to save and a pattern its test result must match: the written key
        // gives the accepted message, and any other key gives an error paragraph.
        foreach (var (key, expected) in new[] { ("kvk-test-key", "KVK accepted the API key"), ("wrong-key", "<p class=\"error\">") })
        {
            // A well-formed key is saved with a redirect whatever the KvK thinks of it; acceptance
            // is only checked by the Test post after it.
            Assert.Equal(HttpStatusCode.Redirect, (await PortalFactory.PostFormAsync(owner, "/Admin/Kvk",
                new Dictionary<string, string> { ["Input.Environment"] = "0", ["Input.ApiKey"] = key })).StatusCode);
            await PortalFactory.PostFormAsync(owner, "/Admin/Kvk", new Dictionary<string, string>(), "Test");
            // Single demands exactly one match on the page, so the result is shown once and not
            // repeated.
            Assert.Single(Regex.Matches(await owner.GetStringAsync("/Admin/Kvk"), expected));
        }
    }

    /// <summary>A one-page PDF with a text layer holding the given lines.</summary>
    internal static byte[] Pdf(params string[] lines)
    {
        // Builds the page's content stream. BT and ET open and close a text block, Tf picks font
        // F1 at 11 points, TL sets a 14-point line step, Td starts at (50, 800) near the top left,
        // and each "(line) '" moves to the next line and shows it. Lines go into literal strings
        // unchanged, so they should hold no parentheses or backslashes.
        var content = "BT /F1 11 Tf 14 TL 50 800 Td " + string.Join(" ", lines.Select(l => $"({l}) '")) + " ET";
        // Objects are numbered from 1 in array order, so the 2 0 R, 3 0 R, 4 0 R and 5 0 R
        // references must match these positions; the MediaBox is A4 in points. The stream's
        // /Length counts characters, which equal bytes because the output is ASCII.
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
        ];
        // The xref offsets must be byte positions, and with only ASCII text each StringBuilder
        // character is one byte, so pdf.Length can serve. The header is 9 characters long, so
        // object 1 starts at offset 9.
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // Records where each object starts before writing it, so the xref table can list the
        // starts in object order.
        for (var i = 0; i < objects.Length; i++) { offsets.Add(pdf.Length); pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n"); }
        var xref = pdf.Length;
        // Entry 0 is the required free head of the table, so Size is objects.Length + 1, here 6.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Each xref entry must be exactly 20 bytes. For example, offset 9 becomes 0000000009 00000
        // n followed by a space and a newline.
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        // startxref points at the byte where the xref keyword begins, taken before the keyword was
        // appended.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    [Fact]
    public async Task A_kvk_extract_is_read_and_its_directors_are_taken_over_and_a_non_extract_is_refused()
    {
        using var portal = new PortalFactory();
        // NewCompanyAsync answers with a redirect whose Location ends in the new company's id, and
        // the page path is built from that last segment.
        var (owner, created) = await OnboardingJobTests.NewCompanyAsync(portal, "Acme BV", "87654321");
        var page = "/Admin/Customers/KvkExtract/" + PortalFactory.Location(created).Split('/')[^1];
        // Uploads a file as multipart form data to the page's Read handler, with a token read from
        // the same page, and returns the answer's HTML.
        async Task<string> ReadAsync(byte[] file)
        {
            var form = new MultipartFormDataContent { { new StringContent(await PortalFactory.TokenAsync(owner, page)), "__RequestVerificationToken" } };
            form.Add(new ByteArrayContent(file), "file", "uittreksel.pdf");
            return await (await owner.PostAsync(page + "?handler=Read", form)).Content.ReadAsStringAsync();
        }
        // A PDF that is not an extract gives a page with no payload field, so there is nothing to
        // apply.
        Assert.DoesNotContain("name=\"payload\"", await ReadAsync(Pdf("Boodschappenlijst", "Brood en melk")));

        // An extract listing two directors; the preview carries the read result in a hidden
        // payload field.
        var preview = await ReadAsync(Pdf("Uittreksel Handelsregister Kamer van Koophandel", "KvK-nummer 87654321", "Statutaire naam Acme B.V.",
            "Bestuurder", "Naam Jansen, Jan Pieter van", "Geboortedatum en -plaats 12-07-1970, Utrecht", "Bevoegdheid Gezamenlijk bevoegd",
            "Bestuurder", "Naam Vries, Anna de", "Geboortedatum en -plaats 01-02-1980, Delft", "Bevoegdheid Gezamenlijk bevoegd",
            "Uittreksel is vervaardigd op 12 maart 2026 om 10.15 uur."));
        // The payload is read out of an HTML attribute, so it is decoded before being posted back
        // unchanged.
        var payload = WebUtility.HtmlDecode(Regex.Match(preview, "name=\"payload\" value=\"([^\"]+)\"").Groups[1].Value);
        // Apply takes the persons group, picks entry 0 (the first director) and adds that person
        // as new; the second director is not picked.
        var applied = await owner.PostAsync(page + "?handler=Apply", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__RequestVerificationToken"] = Regex.Match(preview, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value,
            ["payload"] = payload, ["group"] = "persons", ["pick"] = "0", ["person[0]"] = "new",
        }));
        Assert.Equal(HttpStatusCode.Redirect, applied.StatusCode);
        var people = await owner.GetStringAsync("/Admin/NewCompany/Persons/" + PortalFactory.Location(created).Split('/')[^1]);
        // The first director's "surname, given names prefix" from the extract appears reordered as
        // given names, prefix, surname, and the unpicked second director is absent.
        Assert.Contains("Jan Pieter van Jansen", people);
        Assert.DoesNotContain("Anna de Vries", people);
    }

    [Fact]
    public async Task A_holding_named_on_the_extract_is_accepted_above_the_company()
    {
        Directory.CreateDirectory(Path.Combine(StubData, "kvk"));
        await File.WriteAllTextAsync(Path.Combine(StubData, "kvk", "apikey.txt"), "kvk-test-key");
        // A register entry for the holding's own KvK number, written before the portal starts.
        await File.WriteAllTextAsync(Path.Combine(StubData, "kvk", "register.json"), """
            [{ "kvkNummer": "55667788", "naam": "Acme Holding B.V.", "statutaireNaam": "Acme Holding B.V.",
               "_embedded": { "eigenaar": { "rechtsvorm": "BeslotenVennootschap" } } }]
            """);
        using var portal = new PortalFactory();
        var (owner, created) = await OnboardingJobTests.NewCompanyAsync(portal, "Acme BV", "87654321");
        // The API key is saved first, as in the other register tests.
        await PortalFactory.PostFormAsync(owner, "/Admin/Kvk", new Dictionary<string, string> { ["Input.Environment"] = "0", ["Input.ApiKey"] = "kvk-test-key" });
        // The returnUrl query stays on the path; the handler name is spliced in below by replacing
        // the ?, so both survive.
        var page = "/Admin/Customers/KvkHolding/" + PortalFactory.Location(created).Split('/')[^1] + "?returnUrl=/Admin/NewCompany";

        // The token is read from the NewCompany page, not from this page, and the post goes
        // through with it.
        var form = new MultipartFormDataContent { { new StringContent(await PortalFactory.TokenAsync(owner, "/Admin/NewCompany")), "__RequestVerificationToken" } };
        form.Add(new ByteArrayContent(Pdf("Uittreksel Handelsregister Kamer van Koophandel", "KvK-nummer 87654321", "Statutaire naam Acme B.V.",
            "Bestuurder", "Naam Jansen, Jan", "Geboortedatum en -plaats 12-07-1970, Utrecht",
            "Enig aandeelhouder", "Naam Acme Holding B.V.", "KvK-nummer 55667788")), "file", "uittreksel.pdf");
        // The extract names a sole shareholder with its own KvK number, so the Extract handler
        // answers that a company sits above this one.
        Assert.Contains("it names a company above it", await (await owner.PostAsync(page.Replace("?", "?handler=Extract&"), form)).Content.ReadAsStringAsync());

        // Yes accepts the holding by the number found on the extract, with client set to false.
        await owner.PostAsync(page.Replace("?", "?handler=Yes&"), new FormUrlEncodedContent(new Dictionary<string, string>
            { ["__RequestVerificationToken"] = await PortalFactory.TokenAsync(owner, "/Admin/NewCompany"), ["kvk"] = "55667788", ["client"] = "false" }));
        // The regex takes the first message or error paragraph on the page, so this also fails if
        // the first notice shown is an error.
        Assert.Contains("Acme Holding B.V. is now above Acme BV as shareholder",
            Regex.Match(await owner.GetStringAsync("/Admin/NewCompany"), "<p class=\"(message|error)\">[^<]*").Value);
    }

    [Fact]
    public async Task Company_details_fetched_from_the_kvk_are_taken_over_when_ticked_and_an_old_answer_is_refused()
    {
        Directory.CreateDirectory(Path.Combine(StubData, "kvk"));
        await File.WriteAllTextAsync(Path.Combine(StubData, "kvk", "apikey.txt"), "kvk-test-key");
        // The register answer for the company's own number carries a different name from the one
        // entered, so there is something to take over.
        await File.WriteAllTextAsync(Path.Combine(StubData, "kvk", "register.json"), """
            [{ "kvkNummer": "87654321", "naam": "Acme Bakkerij", "statutaireNaam": "Acme Bakkerij B.V.",
               "_embedded": { "eigenaar": { "rechtsvorm": "BeslotenVennootschap" } } }]
            """);
        using var portal = new PortalFactory();
        var (owner, created) = await OnboardingJobTests.NewCompanyAsync(portal, "Acme BV", "87654321");
        await PortalFactory.PostFormAsync(owner, "/Admin/Kvk", new Dictionary<string, string> { ["Input.Environment"] = "0", ["Input.ApiKey"] = "kvk-test-key" });
        var page = "/Admin/Customers/Company/" + PortalFactory.Location(created).Split('/')[^1];

        // FetchKvk returns a preview holding the sealed answer and one checkbox per field, some of
        // them ticked.
        var preview = await (await PortalFactory.PostFormAsync(owner, page, new Dictionary<string, string> { ["number"] = "87654321" }, "FetchKvk")).Content.ReadAsStringAsync();
        var answer = WebUtility.HtmlDecode(Regex.Match(preview, "name=\"sealedAnswer\" value=\"([^\"]+)\"").Groups[1].Value);
        // Only ticked checkboxes are collected, each as its own selected pair, so the key repeats
        // as it would in a browser post.
        var ticked = Regex.Matches(preview, "name=\"selected\" value=\"([^\"]+)\" checked=\"checked\"").Select(m => KeyValuePair.Create("selected", m.Groups[1].Value));
        // Relies on the preview ticking at least one field by default.
        Assert.NotEmpty(ticked);
        var token = await PortalFactory.TokenAsync(owner, page);
        // The ticked values, the sealed answer and a fresh token go back to ApplyKvk in one form.
        var taken = await owner.PostAsync(page + "?handler=ApplyKvk", new FormUrlEncodedContent(ticked
            .Append(KeyValuePair.Create("sealedAnswer", answer)).Append(KeyValuePair.Create("__RequestVerificationToken", token))));
        Assert.Equal(HttpStatusCode.Redirect, taken.StatusCode);
        Assert.Contains("Taken over from the KvK", await owner.GetStringAsync(page));

        // The preview's form posted again with an answer that no longer unseals.
        await owner.PostAsync(page + "?handler=ApplyKvk", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["sealedAnswer"] = "old", ["__RequestVerificationToken"] = await PortalFactory.TokenAsync(owner, page) }));
        // A sealed answer that does not unseal is refused with an expiry message on the page
        // instead of being applied.
        Assert.Contains("The KVK answer has expired", await owner.GetStringAsync(page));
    }

    [Fact]
    public async Task The_new_company_files_step_offers_a_read_share_register_to_check_and_take_over()
    {
        using var portal = new PortalFactory();
        var (owner, created) = await OnboardingJobTests.NewCompanyAsync(portal, "Acme BV", "87654321");
        var id = Guid.Parse(PortalFactory.Location(created).Split('/')[^1]);
        var upload = Guid.NewGuid();
        // Writes a finished recognition straight into the database, as if an upload had already
        // been read. The scope is disposed before the page is requested.
        using (var scope = portal.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<CustomerPortal.Data.AppDbContext>();
            // The row ties the upload to the company through CustomerId and is marked Done with
            // the shareholder-register type; all its times are now.
            db.DocumentRecognitions.Add(new CustomerPortal.Data.DocumentRecognition
            {
                Id = Guid.NewGuid(), UploadId = upload, CustomerId = id, FileName = "register.pdf", Status = CustomerPortal.Data.RecognitionStatus.Done,
                DocumentType = "shareholder-register", QueuedAt = DateTimeOffset.UtcNow, NextAttemptAt = DateTimeOffset.UtcNow, FinishedAt = DateTimeOffset.UtcNow,
            });
            await db.SaveChangesAsync();
        }
        var page = await owner.GetStringAsync($"/Admin/NewCompany/Files/{id}");
        // The files step must link to the document page for this company with that upload's id.
        Assert.Contains($"/Admin/Customers/CompanyDocument/{id}?uploadId={upload}", page);
    }
}
