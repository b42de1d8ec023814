/*
 * Exercises document recognition, layout learning and their admin pages against a full
 * PortalFactory host. WithAsync runs work in a DI scope of its own, and the fixture helpers store
 * rows directly: RecognitionAsync stores a finished job with its customer and account manager, and
 * LayoutAsync stores a learned layout. Docx and Pdf build small Word files and text PDFs from
 * given lines. Tests either call the services (RecognitionAnalyzer, RecognitionSettingsStore,
 * TrainingService, PaddleMrzEngine) directly, or drive the admin pages as the owner from
 * CreateOwnerAsync, then check the HTML or the rows in AppDbContext.
 */
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Net;
using System.Text;
using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.Recognition;

/// <summary>The recognition part's jobs, through the program as it is joined.</summary>
public class RecognitionJobsTests
{
    /// <summary>
    /// Each call gets a new scope, so the scoped AppDbContext and services it hands out are
    /// disposed once the work's task completes; the result must not need them afterwards.
    /// </summary>
    internal static async Task<T> WithAsync<T>(PortalFactory portal, Func<IServiceProvider, Task<T>> work)
    {
        using var scope = portal.Services.CreateScope();
        return await work(scope.ServiceProvider);
    }

    /// <summary>A finished recognition of a customer's upload, as the queue leaves it.</summary>
    internal static Task<DocumentRecognition> RecognitionAsync(PortalFactory portal, RecognitionStatus status) => WithAsync(portal, async sp =>
    {
        var db = sp.GetRequiredService<AppDbContext>();
        var now = DateTimeOffset.UtcNow;
        var manager = new AccountManager { Id = Guid.NewGuid(), DisplayName = "Anna Advisor", Email = "anna@office.test", CreatedAt = now, UpdatedAt = now };
        // The customer key gets a random suffix from 1000 to 9999 (Next's upper bound is
        // exclusive), so customers made by several calls on one database usually differ.
        var customer = new Customer { Id = Guid.NewGuid(), CustomerKey = "K-" + Random.Shared.Next(1000, 9999), DisplayName = "Bakker BV", Status = CustomerStatus.Active, AccountManagerId = manager.Id, CreatedAt = now, UpdatedAt = now };
        // The row looks like a finished job: queued, due and finished at the same moment, read by
        // "pdf-text", and given the reason code unknown_type only when the status is
        // NotRecognised.
        var job = new DocumentRecognition
        {
            Id = Guid.NewGuid(), UploadId = Guid.NewGuid(), CustomerId = customer.Id, FileName = "scan.pdf", Status = status,
            QueuedAt = now, NextAttemptAt = now, FinishedAt = now, Method = "pdf-text", ReasonCode = status == RecognitionStatus.NotRecognised ? "unknown_type" : null,
        };
        // Manager, customer and job are added together and written by one SaveChangesAsync, so the
        // customer's manager and the job's customer exist in the same save.
        db.AccountManagers.Add(manager);
        db.Customers.Add(customer);
        db.DocumentRecognitions.Add(job);
        await db.SaveChangesAsync();
        return job;
    });

    /// <summary>A Word file with the given paragraphs.</summary>
    internal static byte[] Docx(params string[] lines)
    {
        using var output = new MemoryStream();
        // leaveOpen is true and the archive is disposed before ToArray because the zip's central
        // directory is written on dispose; the inner writer is disposed first, which flushes the
        // entry.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                + string.Concat(lines.Select(l => $"<w:p><w:r><w:t>{l}</w:t></w:r></w:p>")) + "</w:body></w:document>");
        return output.ToArray();
    }

    /// <summary>A one-page PDF with the given lines as its own text, printed the way an Office file is.</summary>
    internal static byte[] Pdf(params string[] lines) => OfficeReading.ToPdf(Docx(lines), ".docx");

    /// <summary>
    /// CallerFilePath fills in the calling source file's path, so Here() is the folder of this test
    /// file, where mrz.png is read from.
    /// </summary>
    private static string Here([System.Runtime.CompilerServices.CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;

    [Fact]
    public async Task Queue_reads_a_text_pdf_and_detects_its_type_and_year()
    {
        using var portal = new PortalFactory();
        // The analyser is called directly, without the queue; the lines give a year and payroll
        // amounts, and the analysis must report method pdf-text, type annual-statement and year
        // 2025.
        var pdf = Pdf("Jaaropgaaf 2025", "Loonheffingennummer 123456789L01", "Fiscaal loon 41.250", "Ingehouden loonheffing 9.870");
        var analysis = await WithAsync(portal, sp => sp.GetRequiredService<RecognitionAnalyzer>().AnalyseAsync("scan.pdf", pdf));
        Assert.Equal("pdf-text", analysis.Extracted.Method);
        Assert.Equal("annual-statement", analysis.Type.Type);
        Assert.Equal(2025, analysis.Type.Year);
    }

    [Fact]
    public async Task Queue_reports_a_scan_as_not_readable_without_ocr()
    {
        using var portal = new PortalFactory();
        // A PDF without text cannot be read as text, and the analysis must then fail with reason
        // ocr_unavailable.
        var analysis = await WithAsync(portal, sp => sp.GetRequiredService<RecognitionAnalyzer>().AnalyseAsync("empty.pdf", Pdf("")));
        Assert.Equal(RecognitionStatus.Failed, analysis.Status);
        Assert.Equal("ocr_unavailable", analysis.ReasonCode);
    }

    [Fact]
    public async Task Status_api_answers_for_the_staff_and_ignores_bad_ids()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var job = await RecognitionAsync(portal, RecognitionStatus.Done);
        // The ids mix a real id with a value that is not a Guid; GetStringAsync throws on an error
        // status, so the request must succeed and still list the real job.
        var answer = await owner.GetStringAsync($"/api/recognition?ids={job.Id},nonsense");
        Assert.Contains(job.Id.ToString(), answer);
    }

    [Fact]
    public async Task Overview_shows_the_queue_and_puts_all_back()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        // One NotRecognised job is stored, so the retry message must count exactly one file.
        await RecognitionAsync(portal, RecognitionStatus.NotRecognised);
        Assert.Contains("scan.pdf", await owner.GetStringAsync("/Admin/Settings/Recognition/Overview"));

        // The retry is posted with no fields, so only the RetryNotRecognised handler decides which
        // jobs go back.
        var retried = await PortalFactory.PostFormAsync(owner, "/Admin/Settings/Recognition/Overview", new Dictionary<string, string>(), "RetryNotRecognised");
        Assert.Equal(HttpStatusCode.Redirect, retried.StatusCode);
        // The handler wakes the worker, which may read the file again at once: the page's message is what the retry tells.
        Assert.Contains("1 file(s) back in the queue.", await owner.GetStringAsync(PortalFactory.Location(retried)));
    }

    [Fact]
    public async Task Engine_settings_are_saved_and_an_out_of_range_text_period_is_refused()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        // TextDays 30 must be accepted and read back from RecognitionSettingsStore along with
        // AutoFile false.
        var fields = new Dictionary<string, string> { ["Settings.Enabled"] = "true", ["Settings.AutoFile"] = "false", ["Settings.TextDays"] = "30" };
        var saved = await PortalFactory.PostFormAsync(owner, "/Admin/Settings/Recognition/Engine", fields, "Settings");
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        var settings = await WithAsync(portal, sp => sp.GetRequiredService<RecognitionSettingsStore>().GetAsync());
        Assert.Equal(30, settings.TextDays);
        Assert.False(settings.AutoFile);

        // The same form with TextDays 0 must be refused: the page is shown again with 200 instead
        // of redirecting, as a saved form does.
        fields["Settings.TextDays"] = "0";
        var refused = await PortalFactory.PostFormAsync(owner, "/Admin/Settings/Recognition/Engine", fields, "Settings");
        Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
    }

    [Fact]
    public async Task Test_page_reads_an_uploaded_file_and_names_an_old_office_format()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        async Task<string> TryAsync(string name, byte[] content)
        {
            // A fresh antiforgery token is fetched for each try, and the file is posted as
            // multipart because PostFormAsync only sends URL-encoded fields.
            var token = await PortalFactory.TokenAsync(owner, "/Admin/Settings/Recognition/Test");
            using var form = new MultipartFormDataContent { { new StringContent(token), "__RequestVerificationToken" }, { new ByteArrayContent(content), "file", name } };
            return await (await owner.PostAsync("/Admin/Settings/Recognition/Test", form)).Content.ReadAsStringAsync();
        }
        // A plain text upload with the same phrases as the PDF must also be recognised as
        // annual-statement.
        Assert.Contains("annual-statement", await TryAsync("opgaaf.txt", Encoding.UTF8.GetBytes("Jaaropgaaf 2025\nFiscaal loon 41.250\nIngehouden loonheffing 9.870\nLoonheffingennummer 123456789L01")));
        // A file named old.doc holding only these four bytes must be answered with the test-reason
        // marker.
        Assert.Contains("test-reason", await TryAsync("old.doc", [0xD0, 0xCF, 0x11, 0xE0]));
    }

    [Fact]
    public async Task Old_addresses_redirect_to_their_new_places()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        // The query string must survive the redirect from the old address to the new one
        // unchanged.
        var old = await owner.GetAsync("/Admin/Recognition/Engine?x=1");
        Assert.Equal(HttpStatusCode.Redirect, old.StatusCode);
        Assert.Equal("/Admin/Settings/Recognition/Engine?x=1", PortalFactory.Location(old));
    }

    [Fact]
    public async Task Paddle_adapter_is_loaded_from_the_paddle_folder_and_reads_a_picture()
    {
        using var portal = new PortalFactory();
        var install = portal.Services.GetRequiredService<PaddleOcrInstall>();
        // What an install leaves: the engine's libraries and the markers, in the install folder.
        Directory.CreateDirectory(install.Folder);
        var paddle = Path.Combine(AppContext.BaseDirectory, "paddle");
        // Subfolders are flattened by file name, so a later file with the same name replaces an
        // earlier one.
        foreach (var file in Directory.EnumerateFiles(paddle, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith("PaddleMrzAdapter.dll")))
            File.Copy(file, Path.Combine(install.Folder, Path.GetFileName(file)), true);
        foreach (var marker in new[] { "installed.txt", "enabled.txt", "all-documents.txt" })
            File.WriteAllText(Path.Combine(install.Folder, marker), "on\n");

        // The engine is built straight from the install rather than taken from the container, so
        // it reads from the folder prepared above.
        var engine = new PaddleMrzEngine(install);
        var png = File.ReadAllBytes(Path.Combine(Here(), "mrz.png"));
        // Spaces are removed before the check, so spacing in the read text does not affect the
        // match.
        Assert.Contains("NLDDE<BRUIJN", engine.Read(png, CancellationToken.None).Replace(" ", ""));
        Assert.NotNull(engine.ReadLines(png, CancellationToken.None));
    }

    /// <summary>A learned layout, as teaching leaves it.</summary>
    private static Task<Guid> LayoutAsync(PortalFactory portal) => WithAsync(portal, async sp =>
    {
        var db = sp.GetRequiredService<AppDbContext>();
        // HeaderWordsJson is stored as raw JSON text; the tests find the layout again only by
        // Name.
        var layout = new RecognitionTemplate
        {
            Id = Guid.NewGuid(), Name = "Jaaropgaaf Bakker", DocumentType = "annual-statement", Examples = 2,
            HeaderWordsJson = """["jaaropgaaf","loonheffingennummer"]""", CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow,
        };
        db.RecognitionTemplates.Add(layout);
        await db.SaveChangesAsync();
        return layout.Id;
    });

    /// <summary>
    /// The lookup is by name, so it also finds a layout that an import stored under a new Id.
    /// </summary>
    private static Task<bool> LayoutKeptAsync(PortalFactory portal, string name) =>
        WithAsync(portal, sp => sp.GetRequiredService<AppDbContext>().RecognitionTemplates.AnyAsync(t => t.Name == name));

    [Fact]
    public async Task Learned_layouts_are_listed_and_deleted()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var id = await LayoutAsync(portal);
        Assert.Contains("Jaaropgaaf Bakker", await owner.GetStringAsync("/Admin/Settings/Recognition/Learned?tab=kinds"));
        // The id goes both in the address and as a field; the test checks that the row is gone
        // rather than what the response says.
        await PortalFactory.PostFormAsync(owner, "/Admin/Settings/Recognition/Learned?tab=kinds",
            new Dictionary<string, string> { ["id"] = id.ToString(), ["tab"] = "kinds" }, "DeleteTemplate");
        Assert.False(await LayoutKeptAsync(portal, "Jaaropgaaf Bakker"));
    }

    [Fact]
    public async Task A_knowledge_pack_is_exported_and_imported_again()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        await LayoutAsync(portal);
        const string page = "/Admin/Settings/Recognition/Knowledge";
        // Every part and sender checkbox on the export step is read, so the post sends each of
        // them as ticked.
        var ticked = Regex.Matches(await owner.GetStringAsync(page + "?step=export"), "name=\"(part|sender)\" value=\"([^\"]+)\"");
        // The pairs are posted as a list because part and sender repeat, which a dictionary, and
        // so PostFormAsync, cannot hold.
        var fields = ticked.Select(m => KeyValuePair.Create(m.Groups[1].Value, m.Groups[2].Value)).Append(KeyValuePair.Create("__RequestVerificationToken", await PortalFactory.TokenAsync(owner, page)));
        var export = await owner.PostAsync(page + "?handler=Export", new FormUrlEncodedContent(fields));
        Assert.Equal("application/zip", export.Content.Headers.ContentType?.MediaType);
        var pack = await export.Content.ReadAsByteArrayAsync();

        // All layouts are deleted, so only the import can bring the layout back.
        await WithAsync(portal, sp => sp.GetRequiredService<AppDbContext>().RecognitionTemplates.ExecuteDeleteAsync());
        using var upload = new MultipartFormDataContent { { new StringContent(await PortalFactory.TokenAsync(owner, page)), "__RequestVerificationToken" }, { new ByteArrayContent(pack), "file", "pack.zip" } };
        var preview = await (await owner.PostAsync(page + "?handler=Upload", upload)).Content.ReadAsStringAsync();
        // The preview's Apply form must carry its token in a hidden input right after the form
        // tag; the regex fails to match otherwise.
        var apply = Regex.Match(preview, "<form method=\"post\" action=\"([^\"]*handler=Apply)\">\\s*<input type=\"hidden\" name=\"token\" value=\"([^\"]+)\"");
        Assert.Contains("name=\"mode\" value=\"add\"", preview);
        // The action is HTML-decoded so "&amp;" becomes "&", and the antiforgery token is taken
        // from the preview itself.
        await owner.PostAsync(WebUtility.HtmlDecode(apply.Groups[1].Value), new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["token"] = apply.Groups[2].Value, ["mode"] = "add", ["__RequestVerificationToken"] = Regex.Match(preview, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value,
        }));
        Assert.True(await LayoutKeptAsync(portal, "Jaaropgaaf Bakker"));
    }

    [Fact]
    public async Task A_training_document_is_uploaded_read_and_classified_into_a_new_variant()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        const string page = "/Admin/Settings/Recognition/Training";
        var pdf = Pdf("Jaaropgaaf 2025", "Bakkerij Zonnebloem", "Loonheffingennummer 123456789L01", "Fiscaal loon 41.250");
        // The file field is named "files" here, unlike the "file" on the test page.
        using var upload = new MultipartFormDataContent { { new StringContent(await PortalFactory.TokenAsync(owner, page)), "__RequestVerificationToken" }, { new ByteArrayContent(pdf), "files", "opgaaf.pdf" } };
        Assert.Equal(HttpStatusCode.Redirect, (await owner.PostAsync(page + "?handler=Upload", upload)).StatusCode);

        // The document is read within this one scope, and its id is looked up only once reading
        // has finished.
        var id = await WithAsync(portal, async sp =>
        {
            // The portal's own worker may be reading the file too: wait until no file is left waiting or being read.
            while (await sp.GetRequiredService<CustomerPortal.Services.Recognition.Training.TrainingService>().ReadNextAsync(CancellationToken.None)
                || await sp.GetRequiredService<AppDbContext>().TrainingDocuments.AnyAsync(d => d.Status == TrainingStatus.Reading)) await Task.Delay(50);
            // SingleAsync requires exactly one training document named opgaaf.pdf.
            return await sp.GetRequiredService<AppDbContext>().TrainingDocuments.Where(d => d.FileName == "opgaaf.pdf").Select(d => d.Id).SingleAsync();
        });
        // Classifying with variant "new" and a name for it must create a layout of that kind under
        // that variant.
        await PortalFactory.PostFormAsync(owner, $"{page}?id={id}", new Dictionary<string, string>
        {
            ["id"] = id.ToString(), ["kind"] = "annual-statement", ["variant"] = "new", ["newVariant"] = "Model 2025",
        }, "Classify");
        Assert.True(await WithAsync(portal, sp => sp.GetRequiredService<AppDbContext>().RecognitionTemplates
            .AnyAsync(t => t.DocumentType == "annual-statement" && t.Variant == "Model 2025")));
    }

    [Fact]
    public async Task A_recognised_file_is_shown_and_confirmed_as_another_document()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var job = await RecognitionAsync(portal, RecognitionStatus.NotRecognised);
        // The file page is reached at its /Admin/Recognition/File address with the job's id.
        Assert.Contains("scan.pdf", await owner.GetStringAsync($"/Admin/Recognition/File/{job.Id}"));
        // The Type handler stores "other" as the job's document type, which is then read from the
        // database.
        await PortalFactory.PostFormAsync(owner, $"/Admin/Recognition/File/{job.Id}", new Dictionary<string, string> { ["type"] = "other" }, "Type");
        var type = await WithAsync(portal, sp => sp.GetRequiredService<AppDbContext>().DocumentRecognitions.Where(r => r.Id == job.Id).Select(r => r.DocumentType).SingleAsync());
        Assert.Equal("other", type);
    }
}
