/*
 * Runs the portal's document features end to end against a test web host. Each test builds its own
 * PortalFactory, or an M365Portal when files must land in stubbed drives, and seeds rows through a
 * freshly scoped AppDbContext. It then acts as a signed-in owner or client over HTTP, or calls a
 * scoped service directly. Helpers here seed a customer with its account manager, a signed-in
 * client contact and a finished upload, and RequestPagesTests reuses the internal ones through a
 * static import. Results are read back in a new scope, so the checks see committed rows rather
 * than entities an earlier context still holds.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Expiry;
using CustomerPortal.Tests.M365;
using Microsoft.AspNetCore.Identity;
using CustomerPortal.Services.Uploads;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.Documents;

/// <summary>The documents part's jobs: upload rules and uploads, the document dashboard, document requests and numbers.</summary>
public class DocumentJobsTests
{
    /// <summary>
    /// Each call opens its own DI scope, so the work gets a fresh AppDbContext that nothing else
    /// has tracked. Awaiting inside the using keeps the scope, and its context, alive until the
    /// work's task finishes; the context is disposed only after that.
    /// </summary>
    internal static async Task<T> WithDbAsync<T>(PortalFactory portal, Func<AppDbContext, Task<T>> work)
    {
        using var scope = portal.Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    /// <summary>A customer of a new account manager, as the office keeps it.</summary>
    internal static Task<Customer> CustomerAsync(PortalFactory portal, string name) => WithDbAsync(portal, async db =>
    {
        var now = DateTimeOffset.UtcNow;
        // A fresh Guid in the address keeps each manager's email distinct when a test seeds
        // several customers.
        var manager = new AccountManager { Id = Guid.NewGuid(), DisplayName = "Anna Advisor", Email = $"anna-{Guid.NewGuid():N}@office.test", CreatedAt = now, UpdatedAt = now };
        // The key is "K-" plus a number from 1000 to 9998, because Random.Next excludes its upper
        // bound.
        var customer = new Customer
        {
            Id = Guid.NewGuid(), CustomerKey = "K-" + Random.Shared.Next(1000, 9999), DisplayName = name,
            Status = CustomerStatus.Active, AccountManagerId = manager.Id, CreatedAt = now, UpdatedAt = now,
        };
        // Both rows go in one SaveChangesAsync, so the customer's AccountManagerId points at a
        // manager saved in the same step.
        db.AccountManagers.Add(manager);
        db.Customers.Add(customer);
        await db.SaveChangesAsync();
        return customer;
    });

    /// <summary>Posts to a page handler with the browser's antiforgery token, taken from a page that shows a form.</summary>
    private static async Task<HttpResponseMessage> PostAsync(HttpClient browser, string target, IDictionary<string, string> fields, string tokenPage = "/Admin/DocumentNumbers")
    {
        // The token comes from a page that renders a form, by default the document numbers page,
        // because the target is a handler POST that may have no page of its own to read a token
        // from.
        var token = await PortalFactory.TokenAsync(browser, tokenPage);
        // The caller's fields are copied into a new dictionary before the token is added, so a
        // test can change and repost the same dictionary without carrying a stale token.
        return await browser.PostAsync(target, new FormUrlEncodedContent(
            new Dictionary<string, string>(fields) { ["__RequestVerificationToken"] = token }));
    }

    [Fact]
    public async Task Upload_rules_are_saved_and_a_list_without_a_file_type_is_refused()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var fields = new Dictionary<string, string>
        {
            ["Input.MaxFileMegabytes"] = "20", ["Input.AllowedExtensions"] = "pdf, .JPG, pdf", ["Input.MaxFilesPerDay"] = "",
        };

        // An accepted save answers with a redirect, while a refused one comes back as OK with the
        // form and its message shown again.
        var saved = await PortalFactory.PostFormAsync(owner, "/Admin/UploadRules", fields);
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        // The rules row without a CustomerId is the one this form edits, and SingleAsync also
        // fails if more than one such row exists.
        var policy = await WithDbAsync(portal, db => db.UploadPolicies.AsNoTracking().SingleAsync(p => p.CustomerId == null));
        // "pdf, .JPG, pdf" is trimmed, loses its dot, is lowercased and loses the repeat, giving
        // "pdf,jpg" with the first-seen order kept. The 20 in megabytes is stored as 20 × 1024 ×
        // 1024 = 20971520 bytes.
        Assert.Equal("pdf,jpg", policy.AllowedExtensions);
        Assert.Equal(20L * 1024 * 1024, policy.MaxFileBytes);

        // Split on commas, ", ," leaves only blank entries, so the list holds no file type at all.
        fields["Input.AllowedExtensions"] = ", ,";
        var refused = await PortalFactory.PostFormAsync(owner, "/Admin/UploadRules", fields);
        Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
        Assert.Contains("List at least one file type", await refused.Content.ReadAsStringAsync());
        // The stored list is still "pdf,jpg", so a refused save leaves the earlier rules in place.
        Assert.Equal("pdf,jpg", (await WithDbAsync(portal, db => db.UploadPolicies.AsNoTracking().SingleAsync(p => p.CustomerId == null))).AllowedExtensions);
    }

    /// <summary>A contact of the client with a portal login and an enrolled authenticator, signed in.</summary>
    internal static async Task<(HttpClient Browser, Guid UserId)> ClientAsync(PortalFactory portal, Guid company, string email)
    {
        // Person, user, role, authenticator and membership are all set up before signing in,
        // because the login must see a contact of the company with two-factor already on.
        using var scope = portal.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var person = new Person { Id = Guid.NewGuid(), FirstName = "Jan", LastName = "Klant", DisplayName = "Jan Klant", Country = "NL" };
        db.Persons.Add(person);
        var user = new AppUser
        {
            Id = Guid.NewGuid(), UserName = email, Email = email, EmailConfirmed = true, DisplayName = "Jan Klant",
            UserType = UserType.Customer, CustomerId = company, PersonId = person.Id, CreatedAt = DateTimeOffset.UtcNow,
        };
        // Asserting Succeeded makes a password or user-name rule failure show up here rather than
        // as a puzzling sign-in failure later.
        Assert.True((await users.CreateAsync(user, PortalFactory.OwnerPassword)).Succeeded);
        await users.AddToRoleAsync(user, "Customer");
        // Identity's ResetAuthenticatorKeyAsync stores a new authenticator key. It must run before
        // GetAuthenticatorKeyAsync below, which returns the stored key and would otherwise have
        // nothing to give.
        await users.ResetAuthenticatorKeyAsync(user);
        await users.SetTwoFactorEnabledAsync(user, true);
        // The membership ties the login to the company with CompanyAccess set.
        db.CustomerMemberships.Add(new CustomerMembership { UserId = user.Id, CustomerId = company, CompanyAccess = true, CreatedAt = DateTimeOffset.UtcNow });
        await db.SaveChangesAsync();
        // The authenticator key is handed to SignInAsync for the second factor. The signed-in
        // browser comes back together with the user id, which tests need for rows tied to this
        // login.
        return (await portal.SignInAsync(email, PortalFactory.OwnerPassword, (await users.GetAuthenticatorKeyAsync(user))!), user.Id);
    }

    [Fact]
    public async Task A_client_uploads_a_file_in_pieces_into_the_company_folder_for_its_request()
    {
        // M365Portal is used because this test reads the uploaded bytes back from the stub drive
        // folders under portal.StubData.
        using var portal = new M365Portal();
        var owner = await portal.ConnectAsync();
        var customer = await CustomerAsync(portal, "Bakkerij Jansen");
        // One line in Input.Items gives exactly one request, which the SingleAsync below relies
        // on.
        await PortalFactory.PostFormAsync(owner, "/Admin/DocumentRequests/New?customerId=" + customer.Id, new Dictionary<string, string>
        {
            ["Input.Title"] = "Jaarwerk", ["Input.Items"] = "Jaarrekening", ["Input.SendEmail"] = "false",
        });
        var request = await WithDbAsync(portal, db => db.DocumentRequests.SingleAsync());
        var (client, _) = await ClientAsync(portal, customer.Id, "jan@klant.test");
        // The API calls send the antiforgery token as a request header taken from the client's own
        // documents page, rather than as a form field.
        client.DefaultRequestHeaders.Add("RequestVerificationToken", await PortalFactory.TokenAsync(client, "/Portal/MyDocuments"));
        // One byte more than a chunk would already force a second piece; here the file is a full
        // chunk plus 100 bytes, so it goes up in two PUTs, the second carrying just those 100
        // bytes.
        var content = new byte[UploadService.ChunkSize + 100];
        "%PDF-1.4\n"u8.CopyTo(content);

        // A start for an .exe is answered with a JSON body whose code is type_not_allowed.
        var refused = await client.PostAsJsonAsync("/api/uploads", new { fileName = "setup.exe", size = 100 });
        Assert.Equal("type_not_allowed", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        // The requestId links the upload to the request made above, and the answer carries the new
        // session id.
        var start = await (await client.PostAsJsonAsync("/api/uploads", new { fileName = "jaarrekening.pdf", size = content.Length, requestId = request.Id }))
            .Content.ReadFromJsonAsync<JsonElement>();
        var id = start.GetProperty("id").GetGuid();
        // The chunk path takes the piece's starting byte offset. With a chunk size of N the first
        // PUT goes to /chunks/0 with N bytes, and the second goes to /chunks/N with the last 100,
        // for N + 100 bytes in all.
        var first = await client.PutAsync($"/api/uploads/{id}/chunks/0", new ByteArrayContent(content, 0, UploadService.ChunkSize));
        // After N of the N + 100 declared bytes the upload is not yet complete.
        Assert.False((await first.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("completed").GetBoolean());
        // The status GET reports the bytes received so far, here exactly one chunk.
        Assert.Contains("\"received\":" + UploadService.ChunkSize, await client.GetStringAsync($"/api/uploads/{id}"));
        var last = await client.PutAsync($"/api/uploads/{id}/chunks/{UploadService.ChunkSize}", new ByteArrayContent(content, UploadService.ChunkSize, 100));
        // The second piece brings the received count up to the declared size, and the upload is
        // reported complete.
        Assert.True((await last.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("completed").GetBoolean());

        var upload = await WithDbAsync(portal, db => db.Uploads.SingleAsync());
        // The stored file is found by using the upload's SharePointItemId as a file name searched
        // through every folder under the stub drives. Single requires exactly one match, and its
        // bytes must equal what was sent.
        Assert.Equal(content, File.ReadAllBytes(Directory.GetFiles(Path.Combine(portal.StubData, "m365", "drives"), upload.SharePointItemId!, SearchOption.AllDirectories).Single()));
        // A file arriving for the request moves it to Received.
        Assert.Equal(DocumentRequestStatus.Received, (await WithDbAsync(portal, db => db.DocumentRequests.SingleAsync())).Status);
        Assert.Contains("jaarrekening.pdf", await client.GetStringAsync("/Portal/MyDocuments"));

        // A reason of a single space counts as blank.
        var file = new Dictionary<string, string> { ["fileId"] = (await WithDbAsync(portal, db => db.DocumentRequestUploads.SingleAsync())).Id.ToString(), ["reason"] = " " };
        await PostAsync(owner, "/Admin/DocumentRequests?handler=RejectFile", file);
        // The blank-reason rejection is refused, so the request stays Received.
        Assert.Equal(DocumentRequestStatus.Received, (await WithDbAsync(portal, db => db.DocumentRequests.SingleAsync())).Status);
        file["reason"] = "Dit is de jaarrekening van 2023.";
        await PostAsync(owner, "/Admin/DocumentRequests?handler=RejectFile", file);
        // With a real reason the only file is rejected, and the request goes back to Open to be
        // answered again.
        Assert.Equal(DocumentRequestStatus.Open, (await WithDbAsync(portal, db => db.DocumentRequests.SingleAsync())).Status);

        // Deletion is by the request's BatchId. With deleteFiles set, the linked upload rows go as
        // well, which the AnyAsync below checks.
        var deleted = await PostAsync(owner, "/Admin/DocumentRequests/Delete", new Dictionary<string, string> { ["ids"] = request.BatchId.ToString(), ["deleteFiles"] = "true" });
        Assert.Equal(HttpStatusCode.Redirect, deleted.StatusCode);
        Assert.False(await WithDbAsync(portal, db => db.Uploads.AnyAsync()));
    }

    [Fact]
    public async Task A_client_turns_a_picture_so_it_is_read_again_and_marks_the_side_of_an_ID()
    {
        // This test turns a picture and marks an ID side on a failed recognition job.
        using var portal = new PortalFactory();
        await portal.CreateOwnerAsync();
        var customer = await CustomerAsync(portal, "Bakkerij Jansen");
        var (client, userId) = await ClientAsync(portal, customer.Id, "jan@klant.test");
        var upload = await UploadAsync(portal, customer, "rijbewijs.jpg", userId: userId);
        // The job starts Failed, so the later check that its status is no longer Failed shows the
        // turn queued the picture to be read again.
        var job = new DocumentRecognition
        {
            Id = Guid.NewGuid(), UploadId = upload.Id, CustomerId = customer.Id, FileName = upload.FileName,
            Status = RecognitionStatus.Failed, QueuedAt = DateTimeOffset.UtcNow, NextAttemptAt = DateTimeOffset.UtcNow.AddDays(1),
        };
        await WithDbAsync(portal, db => { db.DocumentRecognitions.Add(job); return db.SaveChangesAsync(); });
        const string page = "/Portal/MyDocuments";

        var fields = new Dictionary<string, string> { ["uploadId"] = upload.Id.ToString(), ["direction"] = "1", ["returnUrl"] = page };
        // The Turn handler redirects to the returnUrl it was given, which is the client's
        // documents page.
        Assert.Equal(page, PortalFactory.Location(await PostAsync(client, "/Portal/UploadPicture?handler=Turn", fields, page)));
        var turned = await WithDbAsync(portal, db => db.DocumentRecognitions.AsNoTracking().SingleAsync());
        // Direction 1 is recorded in PictureEditJson as a 90-degree turn.
        Assert.Contains("90", turned.PictureEditJson);
        Assert.NotEqual(RecognitionStatus.Failed, turned.Status);

        fields["side"] = "sideways";
        // A side that is not a known one is answered with NotFound and stores nothing.
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync(client, "/Portal/UploadPicture?handler=Side", fields, page)).StatusCode);
        fields["side"] = "front";
        await PostAsync(client, "/Portal/UploadPicture?handler=Side", fields, page);
        // A known side is saved on the upload as IdSide.
        Assert.Equal("front", (await WithDbAsync(portal, db => db.Uploads.AsNoTracking().SingleAsync())).IdSide);
    }

    [Fact]
    public async Task An_upload_of_a_refused_type_or_over_the_limit_is_refused_before_anything_is_stored()
    {
        using var portal = new PortalFactory();
        var customer = await CustomerAsync(portal, "Bakkerij Jansen");
        using var scope = portal.Services.CreateScope();
        // Calling UploadService directly shows the checks run in StartAsync itself, before any
        // session row exists.
        var uploads = scope.ServiceProvider.GetRequiredService<UploadService>();
        // The size limit comes from the policy in force for this customer, so the file below is
        // exactly one byte over it.
        var policy = await uploads.GetPolicyAsync(customer.Id);

        var type = await Assert.ThrowsAsync<UploadException>(() => uploads.StartAsync(customer, Guid.NewGuid(), "invoice.exe", 1000));
        Assert.Equal("type_not_allowed", type.Code);
        var size = await Assert.ThrowsAsync<UploadException>(() => uploads.StartAsync(customer, Guid.NewGuid(), "invoice.pdf", policy.MaxFileBytes + 1));
        Assert.Equal("too_large", size.Code);
        // Zero sessions after both refusals shows each check throws before anything is saved.
        Assert.Equal(0, await scope.ServiceProvider.GetRequiredService<AppDbContext>().UploadSessions.CountAsync());
    }

    /// <summary>A client's finished upload, as the upload job stores it.</summary>
    private static Task<Upload> UploadAsync(PortalFactory portal, Customer customer, string name, string? category = null, Guid? userId = null) => WithDbAsync(portal, async db =>
    {
        var now = DateTimeOffset.UtcNow;
        // A completed session of 1234 bytes backs the upload, as a finished chunked upload would
        // leave it.
        var session = new UploadSession
        {
            Id = Guid.NewGuid(), CustomerId = customer.Id, UserId = userId ?? Guid.NewGuid(), FileName = name, DeclaredSize = 1234,
            BytesReceived = 1234, Status = UploadStatus.Completed, ExpiresAt = now, CreatedAt = now, LastActivityAt = now,
        };
        var upload = new Upload
        {
            Id = Guid.NewGuid(), CustomerId = customer.Id, UserId = session.UserId, FileName = name, Category = category,
            SizeBytes = 1234, SharePointItemId = "item-" + name, UploadSessionId = session.Id, CompletedAt = now,
        };
        db.UploadSessions.Add(session);
        db.Uploads.Add(upload);
        await db.SaveChangesAsync();
        return upload;
    });

    [Fact]
    public async Task The_client_page_shows_the_company_documents_by_kind_and_searches_its_archive()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var customer = await CustomerAsync(portal, "Garage De Vries");
        // One file gets the "bank" kind and the other gets none, so the archive search below has
        // one match and one non-match.
        await UploadAsync(portal, customer, "rabobank-2024.pdf", "bank");
        await UploadAsync(portal, customer, "loonstrook-mei.pdf");

        // The aq parameter searches the customer's archive; the check below depends on it
        // filtering that tab only.
        var page = await owner.GetStringAsync($"/Admin/Customers/Details/{customer.Id}?aq=rabobank");
        // The page is cut from the section's id up to its first closing section tag, so each check
        // sees only that section and not the rest of the page.
        var byKind = page[page.IndexOf("id=\"documents-by-kind\"")..];
        Assert.Contains("rabobank-2024.pdf", byKind[..byKind.IndexOf("</section>")]);
        var archive = page[page.IndexOf("id=\"tab-documents-all\"")..];
        archive = archive[..archive.IndexOf("</section>")];
        Assert.Contains("rabobank-2024.pdf", archive);
        // The wage slip has no "rabobank" in its name, so the archive search leaves it out.
        Assert.DoesNotContain("loonstrook-mei.pdf", archive);
    }

    [Fact]
    public async Task The_dashboard_finds_an_upload_and_staff_set_its_kind()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var customer = await CustomerAsync(portal, "Garage De Vries");
        var upload = await UploadAsync(portal, customer, "rabobank-2024.pdf");

        // The q parameter searches uploads across all customers on the documents dashboard.
        Assert.Contains("rabobank-2024.pdf", await owner.GetStringAsync("/Admin/Documents?q=rabobank"));

        var fields = new Dictionary<string, string>
        {
            ["customerId"] = customer.Id.ToString(), ["uploadId"] = upload.Id.ToString(), ["returnUrl"] = "/Admin/Documents",
        };
        fields["category"] = "no-such-kind";
        // An unknown kind is ignored, leaving Category null.
        await PostAsync(owner, "/Admin/Documents/Category", fields);
        Assert.Null((await WithDbAsync(portal, db => db.Uploads.AsNoTracking().SingleAsync(u => u.Id == upload.Id))).Category);

        fields["category"] = "bank";
        // A known kind is saved and answered with a redirect to returnUrl.
        Assert.Equal(HttpStatusCode.Redirect, (await PostAsync(owner, "/Admin/Documents/Category", fields)).StatusCode);
        Assert.Equal("bank", (await WithDbAsync(portal, db => db.Uploads.AsNoTracking().SingleAsync(u => u.Id == upload.Id))).Category);
    }

    [Fact]
    public async Task A_request_is_made_from_free_lines_handled_and_deleted_after_a_preview()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var customer = await CustomerAsync(portal, "Kapsalon Smit");
        var page = "/Admin/DocumentRequests/New?customerId=" + customer.Id;

        // A due date in the past refuses the whole form with OK and the form shown again, and no
        // request is made.
        var past = await PortalFactory.PostFormAsync(owner, page, new Dictionary<string, string>
        {
            ["Input.Title"] = "Jaarwerk", ["Input.Items"] = "Bankafschriften\nLoonstroken", ["Input.DueDate"] = "2000-01-01", ["Input.SendEmail"] = "false",
        });
        Assert.Equal(HttpStatusCode.OK, past.StatusCode);
        Assert.Equal(0, await WithDbAsync(portal, db => db.DocumentRequests.CountAsync()));

        // Each line of Input.Items becomes its own request, so two lines give two requests.
        var made = await PortalFactory.PostFormAsync(owner, page, new Dictionary<string, string>
        {
            ["Input.Title"] = "Jaarwerk", ["Input.Items"] = "Bankafschriften\nLoonstroken", ["Input.SendEmail"] = "false",
        });
        Assert.Equal(HttpStatusCode.Redirect, made.StatusCode);
        // SortOrder keeps the lines in the order they were typed.
        var requests = await WithDbAsync(portal, db => db.DocumentRequests.AsNoTracking().OrderBy(r => r.SortOrder).ToListAsync());
        Assert.Equal(new[] { "Bankafschriften", "Loonstroken" }, requests.Select(r => r.Title));

        await PostAsync(owner, "/Admin/DocumentRequests?handler=Received", new Dictionary<string, string> { ["id"] = requests[0].Id.ToString() });
        await PostAsync(owner, "/Admin/DocumentRequests?handler=Cancel", new Dictionary<string, string> { ["id"] = requests[1].Id.ToString() });
        var states = await WithDbAsync(portal, db => db.DocumentRequests.AsNoTracking().OrderBy(r => r.SortOrder).Select(r => r.Status).ToListAsync());
        // Received and Cancel each change only the request whose id was posted.
        Assert.Equal(new[] { DocumentRequestStatus.Received, DocumentRequestStatus.Cancelled }, states);

        // The GET of the delete page is a preview that shows the batch title and removes nothing.
        Assert.Contains("Jaarwerk", await owner.GetStringAsync("/Admin/DocumentRequests/Delete?ids=" + requests[0].BatchId));
        // Deleting one BatchId removes both requests, which shows that requests made from one form
        // share a batch.
        await PostAsync(owner, "/Admin/DocumentRequests/Delete", new Dictionary<string, string> { ["ids"] = requests[0].BatchId.ToString() });
        Assert.Equal(0, await WithDbAsync(portal, db => db.DocumentRequests.CountAsync()));
    }

    /// <summary>
    /// Finds a seeded template by its BuiltInKey. SingleAsync fails if the key is missing or used
    /// twice.
    /// </summary>
    internal static Task<Guid> TemplateAsync(PortalFactory portal, string key)
        => WithDbAsync(portal, db => db.DocumentRequestTemplates.Where(t => t.BuiltInKey == key).Select(t => t.Id).SingleAsync());

    [Fact]
    public async Task A_campaign_previews_the_companies_and_requests_from_the_ticked_ones()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var bakery = await CustomerAsync(portal, "Bakkerij Jansen");
        var garage = await CustomerAsync(portal, "Garage De Vries");
        var template = (await TemplateAsync(portal, "new-client")).ToString();
        // Preview=true makes the campaign page list the companies the template would go to.
        var page = "/Admin/DocumentRequests/Campaign?Form.Preview=true&Form.TemplateId=" + template;
        var preview = await owner.GetStringAsync(page);
        Assert.Contains("Bakkerij Jansen", preview);
        Assert.Contains("Garage De Vries", preview);

        // A list of pairs is used instead of a dictionary so that the "companies" field can be
        // posted more than once.
        var fields = new List<KeyValuePair<string, string>>
        {
            new("__RequestVerificationToken", await PortalFactory.TokenAsync(owner, page)), new("Form.TemplateId", template), new("Form.SendEmail", "false"),
        };
        // With no company ticked the campaign is refused and the page comes back as OK.
        Assert.Equal(HttpStatusCode.OK, (await owner.PostAsync("/Admin/DocumentRequests/Campaign", new FormUrlEncodedContent(fields))).StatusCode);
        fields.Add(new("companies", bakery.Id.ToString()));
        Assert.Equal(HttpStatusCode.Redirect, (await owner.PostAsync("/Admin/DocumentRequests/Campaign", new FormUrlEncodedContent(fields))).StatusCode);
        // Distinct customer ids show that requests went only to the ticked company.
        var asked = await WithDbAsync(portal, db => db.DocumentRequests.Select(r => r.CustomerId).Distinct().ToListAsync());
        Assert.Equal(new[] { bakery.Id }, asked);
    }

    [Fact]
    public async Task A_recurring_request_is_made_by_the_scheduler_when_due_and_not_while_paused()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var customer = await CustomerAsync(portal, "Drukkerij Bos");
        // The schedule is quarterly, sent on the first working day after each quarter with no
        // month offset, and due 14 days later.
        var made = await PortalFactory.PostFormAsync(owner, "/Admin/DocumentRequests/Schedule?customerId=" + customer.Id, new Dictionary<string, string>
        {
            ["Input.TemplateId"] = (await TemplateAsync(portal, "vat-quarter")).ToString(), ["Input.Frequency"] = "Quarterly", ["Input.SendRule"] = "WorkingDay",
            ["Input.SendDay"] = "1", ["Input.MonthOffset"] = "0", ["Input.DueDays"] = "14", ["Input.SendEmail"] = "false",
        });
        Assert.Equal(HttpStatusCode.Redirect, made.StatusCode);
        var schedule = await WithDbAsync(portal, db => db.DocumentRequestSchedules.AsNoTracking().SingleAsync());
        // The key of the fourth quarter of last year names a period that is already over.
        var lastYear = new RequestPeriod(RequestPeriodKind.Quarter, DateTime.Today.Year - 1, 4).Key;
        async Task<int> RunDueAsync()
        {
            using var scope = portal.Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<AppDbContext>().DocumentRequestSchedules
                .ExecuteUpdateAsync(u => u.SetProperty(s => s.NextPeriodKey, lastYear));
            return await scope.ServiceProvider.GetRequiredService<RequestScheduler>().RunAsync();
        }
        var change = new Dictionary<string, string> { ["id"] = schedule.Id.ToString(), ["returnUrl"] = "/Admin/DocumentRequests/Schedules" };

        await PostAsync(owner, "/Admin/DocumentRequests/Schedules?handler=Pause", change);
        // While paused, the due schedule makes nothing.
        Assert.Equal(0, await RunDueAsync());
        await PostAsync(owner, "/Admin/DocumentRequests/Schedules?handler=Resume", change);
        // Once resumed, the same due period makes requests, and the count returned is above zero.
        Assert.True(await RunDueAsync() > 0);
        Assert.True(await WithDbAsync(portal, db => db.DocumentRequests.AnyAsync(r => r.CustomerId == customer.Id)));
        // After making the requests, the scheduler moves NextPeriodKey on from the period it
        // handled.
        Assert.NotEqual(lastYear, (await WithDbAsync(portal, db => db.DocumentRequestSchedules.SingleAsync())).NextPeriodKey);
    }

    [Fact]
    public async Task The_built_in_request_templates_are_seeded_and_listed()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        // The template list shows a built-in template title without any set-up, so the seeding
        // needs no step from the test.
        Assert.Contains("Nieuwe klant", await owner.GetStringAsync("/Admin/DocumentRequests/Templates"));
    }

    [Fact]
    public async Task A_document_number_is_added_and_one_without_type_or_kind_is_refused()
    {
        using var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var before = await WithDbAsync(portal, db => db.DocumentNumbers.CountAsync());

        // Passing "Save" posts to that page handler; this number has no kind.
        await PortalFactory.PostFormAsync(owner, "/Admin/DocumentNumbers", new Dictionary<string, string>
        {
            ["Input.Number"] = "90", ["Input.Name"] = "Zonder soort", ["Input.Active"] = "true",
        }, "Save");
        // The count is unchanged, so a number without a kind is refused.
        Assert.Equal(before, await WithDbAsync(portal, db => db.DocumentNumbers.CountAsync()));

        await PortalFactory.PostFormAsync(owner, "/Admin/DocumentNumbers", new Dictionary<string, string>
        {
            ["Input.Number"] = "91", ["Input.Name"] = "Bankzaken", ["Input.Category"] = "bank", ["Input.Active"] = "true",
        }, "Save");
        Assert.Equal(before + 1, await WithDbAsync(portal, db => db.DocumentNumbers.CountAsync()));
    }

    /// <summary>
    /// This test checks that the expiry watch mails the owner only once about a certificate close
    /// to running out.
    /// </summary>
    [Fact]
    public async Task The_expiry_watch_mails_the_owner_once_about_a_certificate_that_runs_out()
    {
        using var portal = new PortalFactory();
        await portal.CreateOwnerAsync();
        var now = DateTimeOffset.UtcNow;
        await WithDbAsync(portal, db =>
        {
            // This credential is active and runs out in ten days.
            db.GraphCredentials.Add(new GraphCredential
            {
                Id = Guid.NewGuid(), Thumbprint = "AB12", Subject = "CN=portal", NotBefore = now.AddYears(-1), NotAfter = now.AddDays(10),
                Status = GraphCredentialStatus.Active, CreatedAt = now,
            });
            return db.SaveChangesAsync();
        });

        // Two runs stand for two nights. Each uses its own scope, so the second sees only what the
        // first saved.
        for (var night = 0; night < 2; night++)
        {
            using var scope = portal.Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<ExpiryWatch>().RunAsync();
        }
        // One mail after two runs shows the watch remembers that it has already warned about this
        // credential.
        Assert.Equal(1, await WithDbAsync(portal, db => db.EmailOutbox.CountAsync(m => m.To == PortalFactory.OwnerEmail)));
    }

    [Fact]
    public async Task The_clean_up_ends_an_idle_upload_session()
    {
        using var portal = new PortalFactory();
        var customer = await CustomerAsync(portal, "Drukkerij Bos");
        // The last activity was three hours ago, while ExpiresAt is still an hour ahead, so the
        // session is ended for being idle and not for expiry.
        var old = DateTimeOffset.UtcNow.AddHours(-3);
        var session = await WithDbAsync(portal, async db =>
        {
            var s = new UploadSession
            {
                Id = Guid.NewGuid(), CustomerId = customer.Id, UserId = Guid.NewGuid(), FileName = "scan.pdf", DeclaredSize = 10,
                Status = UploadStatus.Uploading, ExpiresAt = DateTimeOffset.UtcNow.AddHours(1), CreatedAt = old, LastActivityAt = old,
            };
            db.UploadSessions.Add(s);
            await db.SaveChangesAsync();
            return s;
        });

        using var scope = portal.Services.CreateScope();
        // AbandonIdleAsync returns how many sessions it ended, here exactly this one.
        Assert.Equal(1, await scope.ServiceProvider.GetRequiredService<UploadService>().AbandonIdleAsync());
        Assert.Equal(UploadStatus.Abandoned,
            (await WithDbAsync(portal, db => db.UploadSessions.AsNoTracking().SingleAsync(s => s.Id == session.Id))).Status);
    }

    [Fact]
    public async Task Duplicate_clean_up_keeps_a_copy_that_also_answers_another_request()
    {
        using var portal = new PortalFactory();
        var customer = await CustomerAsync(portal, "Garage De Vries");
        var kept = await UploadAsync(portal, customer, "jaaropgave.pdf");
        var copy = await UploadAsync(portal, customer, "jaaropgave (1).pdf");
        // The links are: the wage request to the kept file, the wage request to the copy, and the
        // pension request to the copy only.
        var (wage, pension) = await WithDbAsync(portal, async db =>
        {
            var now = DateTimeOffset.UtcNow;
            // Adding through the local function returns the tracked entity, so its Id can be used
            // for the link rows before saving.
            DocumentRequest Request(string title) => db.DocumentRequests.Add(new DocumentRequest { Id = Guid.NewGuid(), CustomerId = customer.Id,
                Title = title, BatchId = Guid.NewGuid(), Status = DocumentRequestStatus.Received, CreatedAt = now }).Entity;
            var (wage, pension) = (Request("Annual wage statement"), Request("Pension statement"));
            foreach (var (request, upload) in new[] { (wage, kept), (wage, copy), (pension, copy) })
                db.DocumentRequestUploads.Add(new DocumentRequestUpload { Id = Guid.NewGuid(), RequestId = request.Id,
                    UploadSessionId = upload.UploadSessionId!.Value, UploadId = upload.Id, FileName = upload.FileName, CreatedAt = now });
            // Both uploads get the same hash, marked as verified, which makes them duplicates of
            // each other.
            foreach (var upload in await db.Uploads.ToListAsync())
                (upload.SharePointItemId, upload.ContentSha256, upload.ContentSha256Verified) = ("", "same-content", true);
            await db.SaveChangesAsync();
            return (wage.Id, pension.Id);
        });

        // The scope is disposed before the checks, which then read what the cleanup committed.
        using (var scope = portal.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<DuplicateUploadCleanup>().RunAsync();

        // The copy survives as long as the pension request still points at it, since that request
        // has no other file.
        Assert.True(await WithDbAsync(portal, db => db.DocumentRequestUploads.AnyAsync(l => l.RequestId == pension && l.UploadId == copy.Id)));
        // The wage request keeps its link to the kept file.
        Assert.True(await WithDbAsync(portal, db => db.DocumentRequestUploads.AnyAsync(l => l.RequestId == wage && l.UploadId == kept.Id)));
    }
}
