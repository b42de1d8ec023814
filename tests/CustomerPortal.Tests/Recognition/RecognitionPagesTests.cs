/*
 * Drives the recognition admin pages over HTTP as a signed-in owner: it trains from an uploaded
 * PDF, works the doubt queue, confirms a suggested request on a file page and downloads the OCR
 * script. Each test builds its own PortalFactory and owner client. It seeds or changes rows inside
 * WithAsync service scopes and reads outcomes back from the database. The raw posts fetch an
 * antiforgery token from a page first and pick the page handler through the handler query value.
 * Field values and form actions are scraped from the HTML with regular expressions and
 * HTML-decoded before they are posted back.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Recognition.Training;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static CustomerPortal.Tests.Recognition.RecognitionJobsTests;

namespace CustomerPortal.Tests.Recognition;

/// <summary>The recognition pages' forms: training from a fresh portal, the doubt queue, the file page and the OCR script.</summary>
public class RecognitionPagesTests
{
    /// <summary>
    /// Path of the training page; the upload, classify and guide forms all post back to it, told
    /// apart by the handler value or the id query.
    /// </summary>
    private const string Training = "/Admin/Settings/Recognition/Training";

    /// <summary>A PDF added to the training queue through the page and read.</summary>
    private static async Task<Guid> TrainingDocumentAsync(PortalFactory portal, HttpClient owner, params string[] lines)
    {
        // The antiforgery token is read from the training page and sent as a form part beside the
        // PDF, so the upload is accepted; the file name is fixed, and the lookup below depends on
        // it.
        using var upload = new MultipartFormDataContent { { new StringContent(await PortalFactory.TokenAsync(owner, Training)), "__RequestVerificationToken" }, { new ByteArrayContent(Pdf(lines)), "files", "opgaaf.pdf" } };
        // A redirect means the upload handler accepted the file; any other status fails here,
        // before the polling starts.
        Assert.Equal(HttpStatusCode.Redirect, (await owner.PostAsync(Training + "?handler=Upload", upload)).StatusCode);
        // Reading goes on in the background, so the loop keeps asking the service to read the next
        // file and waits 50 ms while any document is still in Reading; it ends only when
        // ReadNextAsync returns false and nothing is mid-read.
        return await WithAsync(portal, async sp =>
        {
            // The portal's own worker may be reading the file too: wait until no file is left waiting or being read.
            while (await sp.GetRequiredService<TrainingService>().ReadNextAsync(CancellationToken.None)
                || await sp.GetRequiredService<AppDbContext>().TrainingDocuments.AnyAsync(d => d.Status == TrainingStatus.Reading)) await Task.Delay(50);
            // SingleAsync on the fixed file name throws if the same portal holds two uploads of
            // that name, so each test calls this helper once.
            return await sp.GetRequiredService<AppDbContext>().TrainingDocuments.Where(d => d.FileName == "opgaaf.pdf").Select(d => d.Id).SingleAsync();
        });
    }

    /// <summary>
    /// Takes the value attribute that directly follows name="…"; on no match Groups[1].Value is the
    /// empty string. The name is put into the pattern unescaped, so it must hold no regex
    /// metacharacters.
    /// </summary>
    private static string Field(string html, string name) =>
        WebUtility.HtmlDecode(Regex.Match(html, $"name=\"{name}\" value=\"([^\"]*)\"").Groups[1].Value);

    /// <summary>
    /// Walks the whole first-variant path: a fresh document preselects "new", classifying as an
    /// annual statement creates the variant, and the page then shows a guide that can be saved
    /// back.
    /// </summary>
    [Fact]
    public async Task Training_creates_the_first_variant_from_the_page_and_confirms_its_guide()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        // The lines become the PDF's text; the fiscal wage line is what later lets the guide
        // report that figure as found.
        var id = await TrainingDocumentAsync(portal, owner, "Jaaropgaaf 2025", "Bakkerij Zonnebloem", "Loonheffingennummer 123456789L01", "Fiscaal loon 41.250");
        var page = await owner.GetStringAsync($"{Training}?id={id}");
        // With no variants yet, the variant select must start on the "new" option.
        Assert.Contains("<option value=\"new\" selected=\"selected\">", page);

        // newVariant is posted with the name the page itself proposed, so the test does not depend
        // on how that name is made.
        var classified = await PortalFactory.PostFormAsync(owner, $"{Training}?id={id}", new Dictionary<string, string>
        {
            ["id"] = id.ToString(), ["kind"] = "annual-statement", ["variant"] = "new", ["newVariant"] = Field(page, "newVariant"),
        }, "Classify");
        Assert.Equal(HttpStatusCode.Redirect, classified.StatusCode);

        page = await owner.GetStringAsync($"{Training}?id={id}");
        // The guide is the textarea's decoded content; "fiscal-wage|ok" shows the classify step
        // read the fiscal wage figure from the text.
        var guide = WebUtility.HtmlDecode(Regex.Match(page, "<textarea[^>]*name=\"guide\"[^>]*>([^<]*)</textarea>").Groups[1].Value);
        Assert.Contains("fiscal-wage|ok", guide);
        // The Guide form's action carries its own query, including the document id, so it is taken
        // from the page rather than built by hand.
        var action = WebUtility.HtmlDecode(Regex.Match(page, "<form method=\"post\" action=\"([^\"]*handler=Guide[^\"]*)\"").Groups[1].Value);
        // The guide text goes back unchanged with a fresh token; the test only checks that saving
        // lands on the page's handle section.
        var saved = await owner.PostAsync(action, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["guide"] = guide, ["__RequestVerificationToken"] = await PortalFactory.TokenAsync(owner, $"{Training}?id={id}"),
        }));
        Assert.EndsWith("#training-handle", PortalFactory.Location(saved));
    }

    /// <summary>
    /// Classifying as an identity document sends the user to a separate section that offers handing
    /// the file over instead of training on it.
    /// </summary>
    [Fact]
    public async Task Training_offers_an_identity_document_for_hand_over()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var id = await TrainingDocumentAsync(portal, owner, "Jaaropgaaf 2025", "Fiscaal loon 41.250");
        var classified = await PortalFactory.PostFormAsync(owner, $"{Training}?id={id}", new Dictionary<string, string>
        {
            ["id"] = id.ToString(), ["kind"] = "id-document", ["variant"] = "new", ["newVariant"] = "Paspoort",
        }, "Classify");
        // The redirect's fragment names the section the page scrolls to; the same URL is then
        // fetched to check that section and its HandOver form.
        Assert.EndsWith("#training-id", PortalFactory.Location(classified));
        var page = await owner.GetStringAsync(PortalFactory.Location(classified));
        Assert.Contains("id=\"training-id\"", page);
        Assert.Contains("handler=HandOver", page);
    }

    /// <summary>
    /// A file with no readable text stays in the queue as Failed, yet it can still be classified as
    /// an identity document.
    /// </summary>
    [Fact]
    public async Task Training_keeps_a_file_that_could_not_be_read_so_it_can_be_marked_an_identity_document()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        // A single empty line gives a PDF with no text, which the reader marks as Failed.
        var id = await TrainingDocumentAsync(portal, owner, "");
        Assert.Equal(TrainingStatus.Failed, await WithAsync(portal, sp => sp.GetRequiredService<AppDbContext>().TrainingDocuments.Where(d => d.Id == id).Select(d => d.Status).SingleAsync()));
        // Only id and kind are posted, with no variant fields, so an identity document needs no
        // variant even when reading failed.
        var classified = await PortalFactory.PostFormAsync(owner, $"{Training}?id={id}", new Dictionary<string, string> { ["id"] = id.ToString(), ["kind"] = "id-document" }, "Classify");
        Assert.EndsWith("#training-id", PortalFactory.Location(classified));
    }

    /// <summary>
    /// A template that teaches "total" as absent takes its document out of the doubt queue; of the
    /// remaining documents, only a picture is offered the Turn action.
    /// </summary>
    [Fact]
    public async Task Doubt_queue_leaves_out_documents_whose_missing_figure_was_taught_absent_and_offers_turning_only_an_uploaded_picture()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        // This job supplies the customer and timestamps that the two extra jobs copy, so all three
        // sit in the same customer's queue.
        var taught = await RecognitionAsync(portal, RecognitionStatus.Done);
        var (untaught, picture) = await WithAsync(portal, async sp =>
        {
            var db = sp.GetRequiredService<AppDbContext>();
            // Builds a Done job for the given file name; the extension is what decides PDF versus
            // picture on the doubt page.
            DocumentRecognition Job(string fileName) => new()
            {
                Id = Guid.NewGuid(), UploadId = Guid.NewGuid(), CustomerId = taught.CustomerId, FileName = fileName, Status = RecognitionStatus.Done,
                QueuedAt = taught.QueuedAt, NextAttemptAt = taught.NextAttemptAt, FinishedAt = taught.FinishedAt, Method = "pdf-text",
            };
            // Both jobs are saved in one SaveChangesAsync and returned so their ids can be looked
            // for in the queue's links.
            var (pdf, png) = (Job("other.pdf"), Job("other.png"));
            db.DocumentRecognitions.AddRange(pdf, png);
            await db.SaveChangesAsync();
            return (pdf, png);
        });
        await WithAsync(portal, async sp =>
        {
            var db = sp.GetRequiredService<AppDbContext>();
            // The template's fields hold a single rule marking "total" as absent, serialized in
            // the shape FieldsJson is read back in.
            var template = new RecognitionTemplate
            {
                Id = Guid.NewGuid(), Name = "Drukkerij Bos", DocumentType = "invoice", CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow,
                FieldsJson = JsonSerializer.Serialize(new[] { TeachGuide.AbsentRule("total") }),
            };
            db.RecognitionTemplates.Add(template);
            // All three jobs become invoices at confidence 90, so the only difference left between
            // them is the template link.
            await db.DocumentRecognitions.Where(r => r.Id == taught.Id || r.Id == untaught.Id || r.Id == picture.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(r => r.DocumentType, "invoice").SetProperty(r => r.TypeConfidence, 90));
            // ExecuteUpdateAsync runs straight away, outside the change tracker, before the
            // template row itself is saved below.
            await db.DocumentRecognitions.Where(r => r.Id == taught.Id).ExecuteUpdateAsync(s => s.SetProperty(r => r.TemplateId, template.Id));
            // Saves the template that was added through the change tracker; the bulk updates above
            // are already in the database.
            await db.SaveChangesAsync();
            // The value only lets the lambda return something; nothing uses it.
            return 0;
        });
        var queue = await owner.GetStringAsync(Training);
        // The untaught invoice is in doubt, while the taught one is left out because its template
        // says the missing total is expected.
        Assert.Contains($"doubt={untaught.Id}", queue);
        Assert.DoesNotContain($"doubt={taught.Id}", queue);
        // Finds the queue link for a document, whose href carries doubt=<id>, and decodes entities
        // such as &amp; so it can be requested.
        string Doubt(Guid id) => WebUtility.HtmlDecode(Regex.Match(queue, $"href=\"([^\"]*doubt={id}[^\"]*)\"").Groups[1].Value);
        // The handler turns only a picture: a PDF's doubt block offers no Turn, a picture's Turn posts through the page.
        Assert.DoesNotContain("handler=DoubtTurn", await owner.GetStringAsync(Doubt(untaught.Id)));
        // Turning posts by=90 through the picture's doubt URL, and the redirect goes to the teach
        // pages section.
        var turned = await PortalFactory.PostFormAsync(owner, Doubt(picture.Id), new Dictionary<string, string> { ["by"] = "90" }, "DoubtTurn");
        Assert.EndsWith("#teach-pages", PortalFactory.Location(turned));
    }

    /// <summary>
    /// A suggested request with confidence shows on the file page; confirming it stores the request
    /// as confirmed and returns to the page's returnUrl.
    /// </summary>
    [Fact]
    public async Task File_page_confirms_the_suggested_request_and_sends_its_guide_to_Guide()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var job = await RecognitionAsync(portal, RecognitionStatus.Done);
        var requestId = await WithAsync(portal, async sp =>
        {
            var db = sp.GetRequiredService<AppDbContext>();
            var request = new DocumentRequest { Id = Guid.NewGuid(), CustomerId = job.CustomerId, Title = "Jaaropgaaf 2025", BatchId = Guid.NewGuid(), Status = DocumentRequestStatus.Open, CreatedAt = DateTimeOffset.UtcNow };
            db.DocumentRequests.Add(request);
            // An Upload row is added under the job's UploadId and customer, tying the recognition
            // to an uploaded file.
            db.Uploads.Add(new Upload { Id = job.UploadId, CustomerId = job.CustomerId, UserId = Guid.NewGuid(), FileName = job.FileName, SizeBytes = 10, SharePointItemId = "item", CompletedAt = DateTimeOffset.UtcNow });
            // The suggestion is written straight onto the job: type, request id and title, and a
            // confidence of 85 that the page shows as "85 %".
            await db.DocumentRecognitions.Where(r => r.Id == job.Id).ExecuteUpdateAsync(s => s.SetProperty(r => r.DocumentType, "annual-statement")
                .SetProperty(r => r.SuggestedRequestId, request.Id).SetProperty(r => r.SuggestedTitle, request.Title).SetProperty(r => r.Confidence, 85));
            await db.SaveChangesAsync();
            return request.Id;
        });
        var file = $"/Admin/Recognition/File/{job.Id}";
        // The whole page is decoded before it is matched, so the text checks and the scraped
        // action and field values already have entities resolved.
        var page = WebUtility.HtmlDecode(await owner.GetStringAsync(file));
        Assert.Contains("Request item: Jaaropgaaf 2025, 85 %", page);
        Assert.Matches("<form method=\"post\" action=\"[^\"]*handler=Guide", page);

        // The confirm form's action and hidden fields are copied from the page and posted with a
        // token, exactly as a browser would send them.
        var posted = await owner.PostAsync(Regex.Match(page, "action=\"([^\"]*handler=ConfirmRecognition)\"").Groups[1].Value, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["recognitionId"] = Field(page, "recognitionId"), ["requestId"] = Field(page, "requestId"), ["returnUrl"] = Field(page, "returnUrl"),
            ["__RequestVerificationToken"] = await PortalFactory.TokenAsync(owner, file),
        }));
        // The redirect target is the returnUrl the page put in its own hidden field.
        Assert.Equal(Field(page, "returnUrl"), PortalFactory.Location(posted));
        // The recognition now holds the seeded request as its confirmed request.
        Assert.Equal(requestId, await WithAsync(portal, sp => sp.GetRequiredService<AppDbContext>().DocumentRecognitions.Where(r => r.Id == job.Id).Select(r => r.ConfirmedRequestId).SingleAsync()));
    }

    /// <summary>
    /// The company link on a file page depends on the document type: a share register goes to the
    /// company document page and a trade register extract goes to the extract page.
    /// </summary>
    [Fact]
    public async Task File_page_takes_a_read_extract_or_share_register_over_on_its_company()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var job = await RecognitionAsync(portal, RecognitionStatus.Done);
        // Changes the job's type, reloads the file page and returns the decoded href of the
        // element whose attribute ends in "-link".
        async Task<string> LinkAsync(string type)
        {
            await WithAsync(portal, sp => sp.GetRequiredService<AppDbContext>().DocumentRecognitions.Where(r => r.Id == job.Id).ExecuteUpdateAsync(s => s.SetProperty(r => r.DocumentType, type)));
            return WebUtility.HtmlDecode(Regex.Match(await owner.GetStringAsync($"/Admin/Recognition/File/{job.Id}"), "-link\" href=\"([^\"]*)\"").Groups[1].Value);
        }
        Assert.Equal($"/Admin/Customers/CompanyDocument/{job.CustomerId}?uploadId={job.UploadId}", await LinkAsync("shareholder-register"));
        var extract = await LinkAsync("kvk-extract");
        Assert.Equal($"/Admin/Customers/KvkExtract/{job.CustomerId}?uploadId={job.UploadId}", extract);
        // The extract page opens with the upload id, but reports that the file was not found among
        // the company's files.
        Assert.Contains("This uploaded file was not found among the company", await owner.GetStringAsync(extract));
    }

    [Fact]
    public async Task Engine_page_hands_out_the_ocr_language_script()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        // The Script handler sends the OCR language script as a file download.
        var script = await owner.GetByteArrayAsync("/Admin/Settings/Recognition/Engine?handler=Script");
        // The first three bytes must equal this fixed prefix; the script text itself, read as
        // UTF-8, has to call Add-WindowsCapability.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, script[..3]);
        Assert.Contains("Add-WindowsCapability", System.Text.Encoding.UTF8.GetString(script));
    }
}
