/*
 * Drives the bulk intake end to end through the running portal. Each test starts a PortalFactory
 * or M365Portal, signs in as owner, and adds an account manager straight into the database. It
 * then uploads a ZIP built in memory through the /api/bulk-intake endpoints. ReadIntakeAsync
 * chains the shared steps: it takes an antiforgery token, starts the upload, sends the archive,
 * and polls until the processor reports ReadyForReview. The tests then post the Review, Wizard,
 * Documents, Undo and Holdings page handlers. They check the text of the page each redirect leads
 * to, and the rows read through WithDbAsync. ApprovedByWizardAsync is the shared route to an
 * approved intake with a created company.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Tests.M365;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.BulkIntake;

/// <summary>The bulk intake's jobs through the program: settings, the resumable upload, reading, the list, the review and
/// filing, the wizard, undo and the rules address.</summary>
public class BulkIntakeJobTests
{
    /// <summary>
    /// Adds an active account manager in its own scope and returns its id, which every upload in
    /// this file passes as accountManagerId. Each call adds a new row, so tests call it once per
    /// portal.
    /// </summary>
    internal static async Task<Guid> ManagerAsync(PortalFactory portal)
    {
        using var scope = portal.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var now = DateTimeOffset.UtcNow;
        var manager = new AccountManager { Id = Guid.NewGuid(), DisplayName = "Anna Advisor", Email = "anna@office.test", IsActive = true, CreatedAt = now, UpdatedAt = now };
        db.AccountManagers.Add(manager);
        await db.SaveChangesAsync();
        return manager.Id;
    }

    /// <summary>
    /// The archive stores its entries uncompressed. The ZipArchive is opened with leaveOpen true
    /// and disposed in its own using block before ToArray, because the central directory is only
    /// written on dispose; reading the buffer earlier would give an unreadable archive.
    /// </summary>
    private static byte[] Zip(params (string Name, byte[] Content)[] files)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var (name, content) in files)
                using (var entry = zip.CreateEntry(name, CompressionLevel.NoCompression).Open())
                    entry.Write(content);
        return buffer.ToArray();
    }

    /// <summary>
    /// UTF-8 bytes of a string, used for the .txt entries and for the XML inside the Office file
    /// that Extract builds.
    /// </summary>
    internal static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>A KvK extract as a one-page PDF with its own text, printed the way an Office file is; the director is a
    /// person ("Jansen, Jan") or a company with its number ("Bos Holding B.V.", "55667788"), which is then its sole shareholder too.</summary>
    internal static byte[] Extract(string kvk, string name, string director, string? directorKvk = null) => OfficeReading.ToPdf(Zip(("word/document.xml", Text(
        "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" + string.Concat(new[]
        {
            "Uittreksel Handelsregister Kamer van Koophandel", $"KvK-nummer {kvk}", $"Statutaire naam {name}", "Rechtsvorm Besloten Vennootschap",
            "Bezoekadres Keizersgracht 12 A, 1015 CS Amsterdam",
        }.Concat(directorKvk is null ? ["Bestuurder", $"Naam {director}", "Geboortedatum en -plaats 12-07-1970, Utrecht"]
            : ["Enig aandeelhouder", $"Naam {director}", $"KvK-nummer {directorKvk}", "Bestuurder", $"Naam {director}", $"KvK-nummer {directorKvk}"])
        .Append("Uittreksel is vervaardigd op 12 maart 2026 om 10.15 uur.").Select(l => $"<w:p><w:r><w:t>{l}</w:t></w:r></w:p>")) + "</w:body></w:document>"))), ".docx");

    /// <summary>Uploads a ZIP of the files in one part and waits until the processor has read it.</summary>
    internal static async Task<Guid> ReadIntakeAsync(HttpClient browser, Guid manager, Guid? company, params (string Name, byte[] Content)[] files)
    {
        // DefaultRequestHeaders.Add appends to any earlier value, so the old token is removed
        // first; without this, a browser reused for a second intake would send two tokens.
        browser.DefaultRequestHeaders.Remove("RequestVerificationToken");
        browser.DefaultRequestHeaders.Add("RequestVerificationToken", await PortalFactory.TokenAsync(browser, "/Admin/BulkIntake"));
        var zip = Zip(files);
        // The declared size is the archive's exact length, so the server can tell when the upload
        // is complete.
        var id = (await JsonAsync(await browser.PostAsJsonAsync("/api/bulk-intake", new { fileName = "archief.zip", size = zip.Length, customerId = company, accountManagerId = manager })))
            .GetProperty("id").GetGuid();
        // The path segment is a byte offset, as the upload test shows. Here the whole archive goes
        // at offset 0 in one request.
        await browser.PutAsync($"/api/bulk-intake/{id}/chunks/0", new ByteArrayContent(zip));
        // UntilAsync returns after its last try even if ReadyForReview never came. A processor
        // that is too slow therefore shows up as a failing assertion in the caller, not here.
        await UntilAsync(browser, id, "ReadyForReview");
        return id;
    }

    /// <summary>
    /// Polls every 500 ms and stops at try 240, after 240 waits of about two minutes in all. It
    /// returns the last state read instead of throwing, so callers assert on the status themselves.
    /// </summary>
    private static async Task<JsonElement> UntilAsync(HttpClient browser, Guid id, string status)
    {
        for (var i = 0; ; i++)
        {
            var now = await JsonAsync(await browser.GetAsync($"/api/bulk-intake/{id}"));
            if (now.GetProperty("status").GetString() == status || i == 240) return now;
            await Task.Delay(500);
        }
    }

    /// <summary>
    /// Each read gets a fresh scope and AppDbContext. Nothing is tracked from before, so the query
    /// sees what the portal's own requests saved.
    /// </summary>
    internal static async Task<T> WithDbAsync<T>(PortalFactory portal, Func<AppDbContext, Task<T>> read)
    {
        using var scope = portal.Services.CreateScope();
        return await read(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    /// <summary>
    /// Maps file name to item id for one intake. ToDictionaryAsync throws on a repeated name, so it
    /// suits archives whose names are distinct.
    /// </summary>
    internal static Task<Dictionary<string, Guid>> ItemsAsync(PortalFactory portal, Guid id) => WithDbAsync(portal, db =>
        db.BulkIntakeItems.Where(i => i.BulkIntakeId == id).ToDictionaryAsync(i => i.FileName, i => i.Id));

    /// <summary>
    /// Loads the page the redirect points to and HTML-decodes it, so messages can be asserted as
    /// plain text.
    /// </summary>
    internal static async Task<string> FollowAsync(HttpClient browser, HttpResponseMessage posted) =>
        WebUtility.HtmlDecode(await browser.GetStringAsync(PortalFactory.Location(posted)));

    /// <summary>
    /// The status code is not checked; a failed request shows up in the caller's GetProperty or
    /// assertion.
    /// </summary>
    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task Upload_takes_a_zip_in_parts_refuses_one_over_the_set_limit_and_cancels()
    {
        using var portal = new PortalFactory();
        var browser = await portal.CreateOwnerAsync();
        var manager = await ManagerAsync(portal);
        // The settings are saved first so that the 1 GB limit applies to this portal. A redirect
        // is the page's answer to a form it accepted.
        var saved = await PortalFactory.PostFormAsync(browser, "/Admin/BulkIntake/Settings", new Dictionary<string, string>
        {
            ["MaxZipGigabytes"] = "1", ["ParallelReads"] = "2", ["EmployeeAnnualStatements"] = "NotNeeded", ["Buckets[vat-return]"] = "Important",
        });
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        // This test calls the JSON API directly rather than through ReadIntakeAsync, so it adds
        // the token itself, once.
        browser.DefaultRequestHeaders.Add("RequestVerificationToken", await PortalFactory.TokenAsync(browser, "/Admin/BulkIntake"));

        // 2L << 30 is 2 GiB, twice the 1 GB limit just set, so starting the upload is refused with
        // 413 before any bytes are sent.
        var tooLarge = await browser.PostAsJsonAsync("/api/bulk-intake", new { fileName = "archief.zip", size = 2L << 30, accountManagerId = manager });
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, tooLarge.StatusCode);

        // The zero-filled entry is 11 << 20 bytes, 11 MiB, and is stored uncompressed. The first
        // part of chunkSize bytes then leaves the upload incomplete, as long as chunkSize stays
        // below that size.
        var zip = Zip(("kvk.txt", Text("Uittreksel Handelsregister Kamer van Koophandel")), ("notities.txt", new byte[11 << 20]));
        var start = await JsonAsync(await browser.PostAsJsonAsync("/api/bulk-intake", new { fileName = "archief.zip", size = zip.Length, accountManagerId = manager }));
        var id = start.GetProperty("id").GetGuid();
        var part = start.GetProperty("chunkSize").GetInt32();
        // The first part goes at offset 0 and the rest at offset part, both taken from the
        // chunkSize the start call answered.
        var first = await JsonAsync(await browser.PutAsync($"/api/bulk-intake/{id}/chunks/0", new ByteArrayContent(zip[..part])));
        Assert.False(first.GetProperty("complete").GetBoolean());
        // Started again, the same upload answers where it stopped.
        var resumed = await JsonAsync(await browser.PostAsJsonAsync("/api/bulk-intake", new { fileName = "archief.zip", size = zip.Length, accountManagerId = manager }));
        // Starting again with the same name, size and manager returns the same id, with received
        // equal to the bytes already sent. A client resumes from that offset.
        Assert.Equal((id, (long)part), (resumed.GetProperty("id").GetGuid(), resumed.GetProperty("received").GetInt64()));
        var rest = await JsonAsync(await browser.PutAsync($"/api/bulk-intake/{id}/chunks/{part}", new ByteArrayContent(zip[part..])));
        Assert.True(rest.GetProperty("complete").GetBoolean());
        Assert.Contains("archief.zip", await browser.GetStringAsync("/Admin/BulkIntake"));

        // This upload never receives a byte. Deleting it gives 204, and it then reports Cancelled
        // rather than disappearing.
        var other = await JsonAsync(await browser.PostAsJsonAsync("/api/bulk-intake", new { fileName = "tweede.zip", size = 10, accountManagerId = manager }));
        var otherId = other.GetProperty("id").GetGuid();
        Assert.Equal(HttpStatusCode.NoContent, (await browser.DeleteAsync($"/api/bulk-intake/{otherId}")).StatusCode);
        Assert.Equal("Cancelled", (await JsonAsync(await browser.GetAsync($"/api/bulk-intake/{otherId}"))).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Rules_address_leads_to_the_learned_rules_of_recognition()
    {
        using var portal = new PortalFactory();
        var browser = await portal.CreateOwnerAsync();
        var moved = await browser.GetAsync("/Admin/BulkIntake/Rules");
        // A permanent 301 that points at the rules tab of the recognition settings.
        Assert.Equal(HttpStatusCode.MovedPermanently, moved.StatusCode);
        Assert.Equal("/Admin/Settings/Recognition/Learned?tab=rules", PortalFactory.Location(moved));
    }

    [Fact]
    public async Task Processor_reads_the_zip_sorts_its_files_suggests_the_extract_persons_and_mails_the_uploader()
    {
        using var portal = new PortalFactory();
        var browser = await portal.CreateOwnerAsync();
        // Four entries: the extract, an invoice, an identical copy of the invoice in a subfolder,
        // and an empty file.
        var id = await ReadIntakeAsync(browser, await ManagerAsync(portal), null, ("uittreksel.pdf", Extract("12345678", "Voorbeeld Holding B.V.", "Jansen, Jan Pieter van")),
            ("factuur 2024.txt", Text("Factuur 2024-001, bedrag 120 euro")), ("kopie/factuur 2024.txt", Text("Factuur 2024-001, bedrag 120 euro")), ("leeg.txt", []));

        var read = await JsonAsync(await browser.GetAsync($"/api/bulk-intake/{id}"));
        // The four items split as one important, none in doubt and three not needed.
        Assert.Equal((4, 1, 0, 3), (read.GetProperty("totalItems").GetInt32(), read.GetProperty("important").GetInt32(),
            read.GetProperty("doubt").GetInt32(), read.GetProperty("notNeeded").GetInt32()));
        var items = await WithDbAsync(portal, db => db.BulkIntakeItems.Where(i => i.BulkIntakeId == id).ToListAsync());
        Assert.Equal(("kvk-extract", "12345678"), (items.Single(i => i.FileName == "uittreksel.pdf").DocumentType, items.Single(i => i.FileName == "uittreksel.pdf").KvkNumber));
        // Of the two identical invoices, only one is marked as a duplicate of the other.
        Assert.Single(items, i => i.DuplicateOfId != null);
        Assert.Equal("empty", items.Single(i => i.FileName == "leeg.txt").Reason);
        // The extract's director is the intake's single suggested person.
        Assert.Contains("Jansen", Assert.Single(await WithDbAsync(portal, db => db.BulkIntakePersons.Where(p => p.BulkIntakeId == id).ToListAsync())).Name);
        // The owner uploaded the ZIP, so the ready mail goes to the owner's address, with the
        // archive name in its subject.
        Assert.True(await WithDbAsync(portal, db => db.EmailOutbox.AnyAsync(m => m.To == PortalFactory.OwnerEmail && m.Subject.Contains("archief.zip"))));

        // Left for more than 30 days, it is flagged at the processor's next round.
        await WithDbAsync(portal, db => db.BulkIntakes.Where(b => b.Id == id).ExecuteUpdateAsync(s => s.SetProperty(b => b.ReadyAt, DateTimeOffset.UtcNow.AddDays(-31))));
        // ReadyAt has just been moved back 31 days in the database. Waking the signal starts a
        // processor round now instead of waiting for the next one.
        portal.Services.GetRequiredService<BulkIntakeSignal>().Wake();
        // Checks the admin page up to 40 times, 250 ms apart, about 10 s. The assertion after the
        // loop makes a timeout fail with the page text.
        for (var i = 0; i < 40 && !(await browser.GetStringAsync("/Admin")).Contains("Waiting more than 30 days"); i++) await Task.Delay(250);
        Assert.Contains("Waiting more than 30 days", await browser.GetStringAsync("/Admin"));
    }

    [Fact]
    public async Task Review_creates_the_company_from_the_extract_and_approval_files_the_important_files_into_SharePoint()
    {
        using var portal = new M365Portal();
        var browser = await portal.ConnectAsync();
        var id = await ReadIntakeAsync(browser, await ManagerAsync(portal), null, ("uittreksel.pdf", Extract("12345678", "Voorbeeld Holding B.V.", "Jansen, Jan Pieter van")),
            ("jaaropgaaf.txt", Text("Jaaropgaaf 2024\nWerkgever: Bakkerij de Vries\nLoon 32.000")), ("notities.txt", Text("boodschappen: melk, brood")));
        // all=true shows every bucket on one page. Item ids come from the database by file name,
        // not from the HTML.
        var review = $"/Admin/BulkIntake/Review/{id}?all=true";
        var items = await ItemsAsync(portal, id);

        var shown = await browser.GetStringAsync(review);
        // PostShownFormAsync posts a form taken from the page as it was shown. Posting the same
        // shown page again further on replays a stale form after the company exists.
        var created = await PortalFactory.PostShownFormAsync(browser, shown, review, new Dictionary<string, string> { ["itemId"] = items["uittreksel.pdf"].ToString() }, "CreateCompany");
        Assert.Contains("Created company: Voorbeeld Holding B.V.", await FollowAsync(browser, created));
        // Once the company is created, the page no longer offers CreateCompany.
        Assert.DoesNotContain("handler=CreateCompany", await browser.GetStringAsync(review));
        var again = await PortalFactory.PostShownFormAsync(browser, shown, review, new Dictionary<string, string> { ["itemId"] = items["uittreksel.pdf"].ToString() }, "CreateCompany");
        Assert.Contains("This intake can't be changed now.", await FollowAsync(browser, again));
        // The File handler returns the stored file's raw content.
        Assert.Equal("boodschappen: melk, brood", await browser.GetStringAsync($"/Admin/BulkIntake/Review/{id}?handler=File&itemId={items["notities.txt"]}"));
        // The NotNeeded bucket holds the note but not the annual statement, so the statement was
        // sorted elsewhere.
        var notNeeded = await browser.GetStringAsync($"/Admin/BulkIntake/Review/{id}?bucket=NotNeeded&all=true");
        Assert.Contains("notities.txt", notNeeded);
        Assert.DoesNotContain("jaaropgaaf.txt", notNeeded);
        var company = await WithDbAsync(portal, db => db.CompanyProfiles.SingleAsync(p => p.KvkNumber == "12345678"));
        // Creating the company also sets the intake's CustomerId to the new company's customer.
        Assert.Equal(company.CustomerId, await WithDbAsync(portal, db => db.BulkIntakes.Where(b => b.Id == id).Select(b => b.CustomerId).SingleAsync()));

        // An item in Doubt blocks Approve. Moving it back to Important lets the second Approve go
        // ahead.
        await PortalFactory.PostFormAsync(browser, review, new Dictionary<string, string> { ["ids"] = items["jaaropgaaf.txt"].ToString(), ["to"] = "Doubt" }, "Move");
        var early = await PortalFactory.PostFormAsync(browser, review, new Dictionary<string, string>(), "Approve");
        Assert.Contains("still in Doubt", await FollowAsync(browser, early));
        await PortalFactory.PostFormAsync(browser, review, new Dictionary<string, string> { ["ids"] = items["jaaropgaaf.txt"].ToString(), ["to"] = "Important" }, "Move");
        await PortalFactory.PostFormAsync(browser, review, new Dictionary<string, string>(), "Approve");
        // Filing runs after approval, so the test waits for Done before checking the items.
        Assert.Equal("Done", (await UntilAsync(browser, id, "Done")).GetProperty("status").GetString());

        var filed = await WithDbAsync(portal, db => db.BulkIntakeItems.Where(i => i.BulkIntakeId == id).ToDictionaryAsync(i => i.FileName, i => i.Status));
        // Both important items end Filed, and the not-needed note ends Deleted.
        Assert.Equal((BulkItemStatus.Filed, BulkItemStatus.Filed, BulkItemStatus.Deleted), (filed["uittreksel.pdf"], filed["jaaropgaaf.txt"], filed["notities.txt"]));
        // Reads every JSON file the M365 portal wrote under its drives folder. The filed
        // statement's name appears in one of them, and the deleted note's in none.
        var stored = Directory.GetFiles(Path.Combine(portal.StubData, "m365", "drives"), "*.json", SearchOption.AllDirectories).Select(File.ReadAllText).ToList();
        Assert.Contains(stored, f => f.Contains("jaaropgaaf.txt"));
        Assert.DoesNotContain(stored, f => f.Contains("notities.txt"));
    }

    [Fact]
    public async Task The_list_and_banner_show_an_intake_until_it_is_put_off_stopped_or_removed()
    {
        using var portal = new PortalFactory();
        var browser = await portal.CreateOwnerAsync();
        var manager = await ManagerAsync(portal);
        var id = await ReadIntakeAsync(browser, manager, null, ("notities.txt", Text("boodschappen")));
        // After reading, the admin banner names the ZIP.
        Assert.Contains("ZIP archief.zip is ready for review", WebUtility.HtmlDecode(await browser.GetStringAsync("/Admin")));
        // Later, with a returnUrl, puts off this intake, and the banner then disappears.
        await PortalFactory.PostFormAsync(browser, "/Admin/BulkIntake", new Dictionary<string, string> { ["intakeId"] = id.ToString(), ["returnUrl"] = "/Admin" }, "Later");
        Assert.DoesNotContain("is ready for review", await browser.GetStringAsync("/Admin"));

        // tweede.zip is started without any parts, so Cancel can stop it while archief.zip,
        // already read, is deleted.
        var other = (await JsonAsync(await browser.PostAsJsonAsync("/api/bulk-intake", new { fileName = "tweede.zip", size = 10, accountManagerId = manager }))).GetProperty("id").GetGuid();
        var stopped = await PortalFactory.PostFormAsync(browser, "/Admin/BulkIntake", new Dictionary<string, string> { ["intakeId"] = other.ToString() }, "Cancel");
        Assert.Contains("The intake is stopped.", await FollowAsync(browser, stopped));
        var removed = await PortalFactory.PostFormAsync(browser, "/Admin/BulkIntake", new Dictionary<string, string> { ["intakeId"] = id.ToString() }, "Delete");
        Assert.Contains("The intake is removed from the list.", await FollowAsync(browser, removed));
        // Deleting the same id a second time finds nothing.
        var unknown = await PortalFactory.PostFormAsync(browser, "/Admin/BulkIntake", new Dictionary<string, string> { ["intakeId"] = id.ToString() }, "Delete");
        Assert.Contains("This intake was not found.", await FollowAsync(browser, unknown));
        var list = await browser.GetStringAsync("/Admin/BulkIntake");
        Assert.Contains("tweede.zip", list);
        Assert.DoesNotContain("archief.zip", list);
        // Clear removes one finished intake: the stopped tweede.zip, the only one still listed.
        var cleared = await PortalFactory.PostFormAsync(browser, "/Admin/BulkIntake", new Dictionary<string, string>(), "Clear");
        Assert.Contains("1 finished intake(s) removed", await FollowAsync(browser, cleared));
        Assert.DoesNotContain("tweede.zip", await browser.GetStringAsync("/Admin/BulkIntake"));
    }

    /// <summary>Goes through the wizard's six steps for a ZIP with a KvK extract, as staff would, up to the approval.</summary>
    private static async Task<Guid> ApprovedByWizardAsync(PortalFactory portal, HttpClient browser)
    {
        var manager = await ManagerAsync(portal);
        var id = await ReadIntakeAsync(browser, manager, null, ("uittreksel.pdf", Extract("87654321", "Bakkerij Tulp B.V.", "Tulp, Anna")), ("notities.txt", Text("boodschappen")));
        var wizard = $"/Admin/BulkIntake/Wizard/{id}";
        // Step 1 accepts the suggested extract and redirects to the company form, with the KvK
        // number in its query.
        var confirm = PortalFactory.Location(await PortalFactory.PostFormAsync(browser, wizard + "?step=1", new Dictionary<string, string>(), "Accept"));
        Assert.Contains("kvk=87654321", confirm);
        var company = new Dictionary<string, string>
        {
            ["Name"] = "Bakkerij Tulp B.V.", ["Kvk"] = "8765", ["Form"] = "PrivateLimitedCompany", ["Street"] = "Keizersgracht", ["Number"] = "12 A",
            ["Postcode"] = "1015 CS", ["City"] = "Amsterdam", ["accountManagerId"] = manager.ToString(),
        };
        // A four-digit number is refused with a message. Set to eight digits, the same form moves
        // on to step 2.
        Assert.Contains("A KvK number has 8 digits", await FollowAsync(browser, await PortalFactory.PostFormAsync(browser, confirm, company, "CreateCompany")));
        company["Kvk"] = "87654321";
        Assert.Contains("step=2", PortalFactory.Location(await PortalFactory.PostFormAsync(browser, confirm, company, "CreateCompany")));

        // The extract gives exactly one suggested person, so SingleAsync holds.
        var person = await WithDbAsync(portal, db => db.BulkIntakePersons.Where(p => p.BulkIntakeId == id).Select(p => p.Id).SingleAsync());
        // Unticked, the person leaves the company's list; ticked again, they are back.
        Assert.Contains("0 person(s) belong to the company.", await FollowAsync(browser, await PortalFactory.PostFormAsync(browser, wizard + "?step=2", new Dictionary<string, string>(), "Persons")));
        // Posting with the person in chosen ticks them again.
        await PortalFactory.PostFormAsync(browser, wizard + "?step=2", new Dictionary<string, string> { ["chosen"] = person.ToString() }, "Persons");
        // The owner row's id exists only in the hidden rowId input of step 3's HTML, so it is read
        // from there.
        var row = Regex.Match(await browser.GetStringAsync(wizard + "?step=3"), "name=\"rowId\"[^>]*value=\"([^\"]+)\"").Groups[1].Value;
        // An empty personId with role dga and a share of 100. Afterwards the company has both a
        // Shareholder and a Director role for that person, as the next test checks.
        await PortalFactory.PostFormAsync(browser, wizard + "?step=3", new Dictionary<string, string>
        {
            ["rowId"] = row, ["personId"] = "", ["role"] = "dga", ["share"] = "100", ["dateOfBirth"] = "1970-07-12",
        }, "Owner");
        // Approve before steps 4 and 5 are done is refused.
        var early = await PortalFactory.PostFormAsync(browser, wizard + "?step=6", new Dictionary<string, string>(), "Approve");
        Assert.Contains("Finish the steps above first.", await FollowAsync(browser, early));
        // After step 3, nothing is left to decide in step 4.
        Assert.Contains("To decide (0)", await browser.GetStringAsync(wizard + "?step=4"));
        // Step 4's Group and Rest, then step 5's SkipAll, complete the remaining steps without
        // choosing files.
        await PortalFactory.PostFormAsync(browser, wizard + "?step=4", new Dictionary<string, string> { ["personId"] = "" }, "Group");
        await PortalFactory.PostFormAsync(browser, wizard + "?step=4", new Dictionary<string, string>(), "Rest");
        await PortalFactory.PostFormAsync(browser, wizard + "?step=5", new Dictionary<string, string>(), "SkipAll");
        var approved = await PortalFactory.PostFormAsync(browser, wizard + "?step=6", new Dictionary<string, string>(), "Approve");
        Assert.Contains("Approved.", await FollowAsync(browser, approved));
        return id;
    }

    [Fact]
    public async Task Wizard_creates_the_company_links_its_director_and_approves_in_six_steps()
    {
        using var portal = new PortalFactory();
        await ApprovedByWizardAsync(portal, await portal.CreateOwnerAsync());

        var roles = await WithDbAsync(portal, db => db.PersonCompanyRoles.Where(r => db.CompanyProfiles.Any(p => p.KvkNumber == "87654321" && p.CustomerId == r.CustomerId))
            .Join(db.Persons, r => r.PersonId, p => p.Id, (r, p) => new { p.LastName, r.Role }).ToListAsync());
        // Order sorts the tuples by last name and then by role. The expected list therefore puts
        // Shareholder before Director, which holds only while Shareholder has the lower enum
        // value.
        Assert.Equal([("Tulp", CompanyRole.Shareholder), ("Tulp", CompanyRole.Director)], roles.Select(r => (r.LastName, r.Role)).Order());
    }

    [Fact]
    public async Task Wizard_owner_step_links_the_files_named_after_the_person()
    {
        using var portal = new PortalFactory();
        var browser = await portal.CreateOwnerAsync();
        var manager = await ManagerAsync(portal);
        // The tax return names the person first name first, while the extract writes the last name
        // first.
        var id = await ReadIntakeAsync(browser, manager, null, ("uittreksel.pdf", Extract("87654321", "Bakkerij Tulp B.V.", "Tulp, Anna")),
            ("aangifte.txt", Text("Aangifte inkomstenbelasting 2024\nBelastingdienst\nBelastingplichtige: Anna Tulp\nVerzamelinkomen 45.000")));
        var wizard = $"/Admin/BulkIntake/Wizard/{id}";
        var confirm = PortalFactory.Location(await PortalFactory.PostFormAsync(browser, wizard + "?step=1", new Dictionary<string, string>(), "Accept"));
        await PortalFactory.PostFormAsync(browser, confirm, new Dictionary<string, string>
        {
            ["Name"] = "Bakkerij Tulp B.V.", ["Kvk"] = "87654321", ["Form"] = "PrivateLimitedCompany", ["Street"] = "Keizersgracht", ["Number"] = "12 A",
            ["Postcode"] = "1015 CS", ["City"] = "Amsterdam", ["accountManagerId"] = manager.ToString(),
        }, "CreateCompany");
        var row = await WithDbAsync(portal, db => db.BulkIntakePersons.SingleAsync(p => p.BulkIntakeId == id));
        // Steps 2 and 3 tick the extract's person and make them the owner with a new person
        // record.
        await PortalFactory.PostFormAsync(browser, wizard + "?step=2", new Dictionary<string, string> { ["chosen"] = row.Id.ToString() }, "Persons");
        await PortalFactory.PostFormAsync(browser, wizard + "?step=3", new Dictionary<string, string>
        {
            ["rowId"] = row.Id.ToString(), ["personId"] = "", ["role"] = "dga", ["share"] = "100",
        }, "Owner");

        // The return names "Anna Tulp"; the person's row is keyed "anna tulp".
        var person = await WithDbAsync(portal, db => db.BulkIntakePersons.Where(p => p.Id == row.Id).Select(p => p.PersonId).SingleAsync());
        // The owner step has created a person for the row; the tax return is then expected to
        // point to that same person.
        Assert.NotNull(person);
        Assert.Equal(person, await WithDbAsync(portal, db => db.BulkIntakeItems.Where(i => i.BulkIntakeId == id && i.FileName == "aangifte.txt").Select(i => i.PersonId).SingleAsync()));
    }

    [Fact]
    public async Task Undo_takes_back_the_people_and_roles_a_finished_intake_added()
    {
        using var portal = new PortalFactory();
        var browser = await portal.CreateOwnerAsync();
        var id = await ApprovedByWizardAsync(portal, browser);
        await UntilAsync(browser, id, "Done");
        var undo = $"/Admin/BulkIntake/Undo/{id}";
        // Before anything is undone, the undo page lists the director's role at the company among
        // the things it will take back.
        Assert.Contains("Role Director of Anna Tulp at Bakkerij Tulp B.V.", WebUtility.HtmlDecode(await browser.GetStringAsync(undo)));
        var undoShown = await browser.GetStringAsync(undo);
        // The undo reports three things removed or put back, and afterwards no person with the
        // wizard's last name remains.
        Assert.Contains("is undone: 3 thing(s) removed or put back.", await FollowAsync(browser, await PortalFactory.PostShownFormAsync(browser, undoShown, undo, new Dictionary<string, string>())));
        Assert.False(await WithDbAsync(portal, db => db.Persons.AnyAsync(p => p.LastName == "Tulp")));
        Assert.Contains("Nothing to take back.", await browser.GetStringAsync(undo));
        // Posting the undo page shown earlier again is refused once the intake has been undone.
        Assert.Contains("This intake can't be undone.", await FollowAsync(browser, await PortalFactory.PostShownFormAsync(browser, undoShown, undo, new Dictionary<string, string>())));
    }

    [Fact]
    public async Task Documents_of_a_ZIP_for_an_existing_company_are_linked_and_filed_into_SharePoint()
    {
        using var portal = new M365Portal();
        var browser = await portal.ConnectAsync();
        // The first intake, approved by the wizard, creates the company. The second one reuses
        // that intake's manager and customer, so it is for an existing company.
        var first = await ApprovedByWizardAsync(portal, browser);
        await UntilAsync(browser, first, "Done");
        var intake = await WithDbAsync(portal, db => db.BulkIntakes.SingleAsync(b => b.Id == first));
        var id = await ReadIntakeAsync(browser, intake.AccountManagerId!.Value, intake.CustomerId, ("jaaropgaaf.txt", Text("Jaaropgaaf 2024\nWerkgever: Bakkerij Tulp B.V.\nLoon 32.000")),
            ("notities.txt", Text("boodschappen: melk, brood")));
        var documents = $"/Admin/BulkIntake/Documents/{id}";
        // The documents page proposes one of the two files.
        Assert.Contains("Add 1 of 2 documents", await browser.GetStringAsync(documents));

        var items = await ItemsAsync(portal, id);
        var documentsShown = await browser.GetStringAsync(documents);
        // keep carries the ids to link; only the annual statement is sent.
        var linked = await PortalFactory.PostShownFormAsync(browser, documentsShown, documents, new Dictionary<string, string> { ["keep"] = items["jaaropgaaf.txt"].ToString() }, "Link");
        // Filing ends in Done, which the test waits for before checking the result page and the
        // drive files.
        await UntilAsync(browser, id, "Done");
        Assert.Contains("Filed: 1", await FollowAsync(browser, linked));
        Assert.Contains(Directory.GetFiles(Path.Combine(portal.StubData, "m365", "drives"), "*.json", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("jaaropgaaf.txt"));
        Assert.DoesNotContain("handler=Link", await browser.GetStringAsync(documents));
        // The form shown before linking is refused once the intake is finished.
        var again = await PortalFactory.PostShownFormAsync(browser, documentsShown, documents, new Dictionary<string, string> { ["keep"] = items["notities.txt"].ToString() }, "Link");
        Assert.Contains("This intake can't be changed now.", await FollowAsync(browser, again));
    }

    [Fact]
    public async Task Holdings_of_the_extracts_become_client_companies()
    {
        using var portal = new PortalFactory();
        var browser = await portal.CreateOwnerAsync();
        // The garage's extract names the holding, by its number, as sole shareholder and director.
        // The holding's extract names a person.
        var id = await ReadIntakeAsync(browser, await ManagerAsync(portal), null, ("garage.pdf", Extract("22334455", "Garage Bos B.V.", "Bos Holding B.V.", "55667788")),
            ("holding.pdf", Extract("55667788", "Bos Holding B.V.", "Bos, Karel")));
        var wizard = $"/Admin/BulkIntake/Wizard/{id}?step=3";
        // Posts client[55667788]=true to the Holdings handler, with a token taken from the page of
        // wizard step 3.
        async Task<string> DivideAsync() => await FollowAsync(browser, await browser.PostAsync($"/Admin/BulkIntake/Holdings/{id}", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["client[55667788]"] = "true", ["__RequestVerificationToken"] = await PortalFactory.TokenAsync(browser, wizard) })));
        // Before any company exists for the intake, the holdings are refused.
        Assert.Contains("Choose the company first (step 1).", await DivideAsync());

        // The garage company is created through the Review page, from its extract's item.
        var created = await PortalFactory.PostFormAsync(browser, $"/Admin/BulkIntake/Review/{id}?all=true",
            new Dictionary<string, string> { ["itemId"] = (await ItemsAsync(portal, id))["garage.pdf"].ToString() }, "CreateCompany");
        Assert.Contains("Created company: Garage Bos B.V.", await FollowAsync(browser, created));
        // Step 3 now shows the holding's share in the garage.
        Assert.Contains("Bos Holding B.V. → Garage Bos B.V.", WebUtility.HtmlDecode(await browser.GetStringAsync(wizard)));
        // One holding is created as a client company, and its share in the garage is linked.
        Assert.Contains("1 holding(s) created and 1 share(s) linked", await DivideAsync());
        // The holding's customer becomes Active.
        Assert.Equal(CustomerStatus.Active, await WithDbAsync(portal, db => db.CompanyProfiles.Where(p => p.KvkNumber == "55667788").Select(p => p.Customer!.Status).SingleAsync()));
        // The holding is the garage's parent company in the structure.
        Assert.True(await WithDbAsync(portal, db => db.Customers.AnyAsync(c => c.DisplayName == "Garage Bos B.V."
            && db.Customers.Any(h => h.Id == c.ParentCustomerId && h.DisplayName == "Bos Holding B.V."))));
    }
}
