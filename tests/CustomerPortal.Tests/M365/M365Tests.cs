/*
 * Exercises the portal's Microsoft 365 features end to end, each test with its own M365Portal
 * whose constructor seeds a tenant, users and a SharePoint site as JSON files and starts the stub
 * Graph and Entra process. Most tests first run ConnectAsync, which finishes the device-code
 * sign-in as the owner, and then either drive Razor pages through HttpClient with
 * antiforgery-token posts or resolve services from a DI scope and call them directly. Some tests
 * edit the stub's files between steps to change what the tenant returns. The helpers at the end
 * insert a client with its advisor and outbox rows straight into AppDbContext.
 */
using System.Net;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.M365;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.M365;

/// <summary>
/// The Microsoft 365 jobs, each against the Graph and Entra stand-in: connecting, the SharePoint
/// connection, tenant users, photos, sending mail, the portal mailbox and the health checks.
/// </summary>
public class M365Tests
{
    /// <summary>
    /// Serves both as the page whose antiforgery token is taken and as the target of its handlers,
    /// e.g. Index + "?handler=IncomingMail".
    /// </summary>
    private const string Index = "/Admin/Microsoft365/Index";

    [Fact]
    public async Task Connect_to_a_tenant_with_a_device_code_and_switch_incoming_mail_on_and_off()
    {
        // The portal is disposed at the end of the test, which kills the stub process and deletes
        // its data folder, so no test sees another's tenant.
        using var portal = new M365Portal();
        var owner = await portal.ConnectAsync();

        // By now ConnectAsync has applied the plan, so the connect page must show the app
        // registration and no step marked Failed.
        var connect = await owner.GetStringAsync("/Admin/Microsoft365/Connect");
        Assert.Contains("App registration", connect);
        Assert.DoesNotContain("data-status=\"Failed\"", connect);
        Assert.Contains("The portal is connected to Microsoft 365.", await owner.GetStringAsync(Index));

        // Posting with on=true switches reading on; the later post leaves the on field out, and
        // the page must then report it switched off.
        await M365Portal.PostAsync(owner, Index, Index + "?handler=IncomingMail", new() { ["on"] = "true" });
        Assert.Contains("The portal reads incoming mail.", await owner.GetStringAsync(Index));
        await M365Portal.PostAsync(owner, Index, Index + "?handler=IncomingMail", new());
        Assert.Contains("The portal no longer reads incoming mail.", await owner.GetStringAsync(Index));

        // An address whose organization the sign-in service doesn't know starts nothing.
        var unknown = await M365Portal.PostAsync(owner, Index, "/Admin/Microsoft365/Connect?handler=Start",
            new() { ["address"] = "someone@unknown.test" });
        // A started sign-in redirects to the Connect page, as ConnectAsync checks; here the
        // redirect must point elsewhere and Index must name the domain taken from the address.
        Assert.DoesNotContain("Connect", PortalFactory.Location(unknown));
        Assert.Contains("No Microsoft 365 organization was found for unknown.test", await owner.GetStringAsync(Index));
    }

    [Fact]
    public async Task A_client_folder_is_made_and_a_file_put_there_read_back_and_moved()
    {
        using var portal = new M365Portal();
        var owner = await portal.ConnectAsync();
        // The helper gives the client key K-0001, which is why the moved file's URL below contains
        // "(K-0001)".
        var clientId = await AddClientAsync(portal, "Bakkerij De Vries", null);

        await M365Portal.PostAsync(owner, Index, Index + "?handler=CreateFolders", new());
        // One client exists, so the CreateFolders handler reports exactly one folder checked.
        Assert.Contains("1 customer folder(s) checked.", await owner.GetStringAsync(Index));

        using var scope = portal.Services.CreateScope();
        // From here the test works below the pages: the connector and the file service come from a
        // scope and talk to the stub directly.
        var connection = await scope.ServiceProvider.GetRequiredService<GraphConnector>().ConnectAsync(default, requireUploadTier: true);
        var files = scope.ServiceProvider.GetRequiredService<SharePointFiles>();
        var messages = await files.SubfolderAsync(connection, clientId, "Berichten", default);
        var saved = await files.UploadAsync(connection, messages, "jaarrekening.pdf", "%PDF-1.4 jaar"u8.ToArray(), default);
        // Reads the uploaded content back through Graph; back is nullable, so the ! asserts
        // something came back before its bytes are compared.
        var back = await connection.Graph.GetBytesAsync($"drives/{messages.DriveId}/items/{saved.Id}/content", 1024, default);
        Assert.Equal("%PDF-1.4 jaar"u8.ToArray(), back!.Value.Content);

        var year = await files.SubfolderAsync(connection, clientId, ["Jaarrekening", "2025"], default);
        // Moves the file by PATCHing its parentReference to the id of the Jaarrekening/2025
        // folder; webUrl then carries the encoded path, e.g. "Bakkerij De Vries (K-0001)" becomes
        // "Bakkerij%20De%20Vries%20%28K-0001%29".
        var moved = await connection.Graph.PatchAsync($"drives/{messages.DriveId}/items/{saved.Id}",
            new Dictionary<string, object?> { ["parentReference"] = new { id = year.Item2 } }, default);
        Assert.EndsWith("/Bakkerij%20De%20Vries%20%28K-0001%29/Jaarrekening/2025/jaarrekening.pdf", moved.GetProperty("webUrl").GetString());
    }

    [Fact]
    public async Task Without_a_connection_callers_get_GraphNotReadyException_and_folders_say_why()
    {
        using var portal = new M365Portal();
        // Only the owner is created and ConnectAsync is skipped, so the portal has no Microsoft
        // 365 connection at all.
        await portal.CreateOwnerAsync();
        var clientId = await AddClientAsync(portal, "Kapper Jansen", null);

        using var scope = portal.Services.CreateScope();
        await Assert.ThrowsAsync<GraphNotReadyException>(() => scope.ServiceProvider.GetRequiredService<GraphConnector>().ConnectAsync());
        // Unlike the connector, EnsureAsync doesn't throw: it returns a result with Ok false and a
        // message saying why.
        var folder = await scope.ServiceProvider.GetRequiredService<SharePointFolders>().EnsureAsync(clientId);
        Assert.False(folder.Ok);
        Assert.Contains("not connected", folder.Message);
    }

    [Fact]
    public async Task List_the_tenant_users_invite_one_as_advisor_and_turn_his_access_off()
    {
        using var portal = new M365Portal();
        var owner = await portal.ConnectAsync();

        // The list comes from the stub's users: Bram and Ada have enabled accounts, while the
        // portal mailbox user was written with accountEnabled false.
        var list = await owner.GetStringAsync("/Admin/AccountManagers/Microsoft365Users");
        Assert.Contains("Bram Collega", list);
        Assert.Contains("Ada Admin", list);
        // The portal's shared mailbox is a disabled account, so it is no colleague to invite.
        Assert.DoesNotContain(M365Portal.Mailbox, list);

        // The user to invite goes in the query string and the form is empty; success answers with
        // a redirect.
        var invited = await M365Portal.PostAsync(owner, "/Admin/AccountManagers/Microsoft365Users",
            $"/Admin/AccountManagers/Microsoft365Users?handler=InviteManager&userId={portal.ColleagueId}", new());
        Assert.Equal(HttpStatusCode.Redirect, invited.StatusCode);
        var page = await owner.GetStringAsync("/Admin/AccountManagers/Microsoft365Users");
        Assert.Contains("bram@office.test is invited", page);

        // Bram takes the invitation; then the owner turns his access off again.
        var link = new Uri(Regex.Match(page, "id=\"invitation-link\" value=\"([^\"]+)\"").Groups[1].Value).AbsolutePath;
        // Bram uses a separate client from portal.Browser(), so the owner's cookies play no part
        // in accepting the invitation.
        await PortalFactory.PostFormAsync(portal.Browser(), link, new Dictionary<string, string> { ["Input.Password"] = "Bram-Horse-Battery-77", ["Input.ConfirmPassword"] = "Bram-Horse-Battery-77" });
        // The first accountId field on the list page is taken as Bram's account, then the NoAccess
        // handler is posted for it.
        var account = Regex.Match(await owner.GetStringAsync("/Admin/AccountManagers/Microsoft365Users"), "name=\"accountId\" value=\"([^\"]+)\"").Groups[1].Value;
        await M365Portal.PostAsync(owner, "/Admin/AccountManagers/Microsoft365Users", "/Admin/AccountManagers/Microsoft365Users?handler=NoAccess", new() { ["accountId"] = account });
        Assert.Contains("bram@office.test has no access any more", await owner.GetStringAsync("/Admin/AccountManagers/Microsoft365Users"));

        // Someone who is not (or no longer) in the tenant is not invited.
        using var scope = portal.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        Assert.True(await db.AccountManagers.AnyAsync(m => m.Email == "bram@office.test"));
        // A random id matches no tenant user, so the manager count taken here must stay the same
        // after the invitation attempt.
        var managers = await db.AccountManagers.CountAsync();
        await M365Portal.PostAsync(owner, "/Admin/AccountManagers/Microsoft365Users",
            $"/Admin/AccountManagers/Microsoft365Users?handler=InviteManager&userId={Guid.NewGuid()}", new());
        Assert.Equal(managers, await db.AccountManagers.CountAsync());
    }

    [Fact]
    public async Task Without_User_Read_All_the_user_list_says_the_permission_is_missing()
    {
        using var portal = new M365Portal();
        var owner = await portal.ConnectAsync();
        // The grant is taken back in the tenant after the portal connected.
        var graph = Directory.GetFiles(Path.Combine(portal.StubData, "m365", "servicePrincipals"))
            .Select(f => System.Text.Json.JsonDocument.Parse(File.ReadAllText(f)).RootElement)
            .Single(sp => sp.GetProperty("appId").GetString() == "00000003-0000-0000-c000-000000000000");
        // Finds the id of the User.Read.All role among the appRoles of the service principal with
        // that appId.
        var role = graph.GetProperty("appRoles").EnumerateArray().Single(r => r.GetProperty("value").GetString() == "User.Read.All").GetProperty("id").GetString()!;
        // Deletes every assignment file, searched in all subfolders, whose text contains that role
        // id, taking the grant away in the stub tenant.
        foreach (var file in Directory.GetFiles(Path.Combine(portal.StubData, "m365", "appRoleAssignments"), "*.json", SearchOption.AllDirectories))
            if (File.ReadAllText(file).Contains(role)) File.Delete(file);
        // The token issued before still carries the permission until it runs out.
        portal.Services.GetRequiredService<IGraphTokenSource>().Forget();

        // With the cached token forgotten, the page must report the missing permission instead of
        // listing Bram.
        var list = await owner.GetStringAsync("/Admin/AccountManagers/Microsoft365Users");
        Assert.Contains("The portal may not read the users of your Microsoft 365 organization yet.", list);
        Assert.DoesNotContain("Bram Collega", list);
    }

    [Fact]
    public async Task A_tenant_user_photo_is_served_and_a_user_without_one_gets_404()
    {
        using var portal = new M365Portal();
        var owner = await portal.ConnectAsync();

        // The constructor wrote a .png file for ColleagueId, so it is served as image/png; a
        // random id has no photo and gets 404.
        var photo = await owner.GetAsync($"/admin/m365/users/{portal.ColleagueId}/photo");
        Assert.Equal(HttpStatusCode.OK, photo.StatusCode);
        Assert.Equal("image/png", photo.Content.Headers.ContentType?.MediaType);
        Assert.Equal(HttpStatusCode.NotFound, (await owner.GetAsync($"/admin/m365/users/{Guid.NewGuid()}/photo")).StatusCode);
    }

    [Fact]
    public async Task Due_outbox_mail_is_sent_through_Graph_and_a_refused_one_waits_for_its_retry()
    {
        using var portal = new M365Portal();
        await portal.ConnectAsync();
        using var scope = portal.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var now = DateTimeOffset.UtcNow;
        // Both rows are due at once; "no address" is no valid recipient, so the stub refuses it
        // while the other goes through.
        var good = Outbox("klant@example.test", now);
        var bad = Outbox("no address", now);
        db.EmailOutbox.AddRange(good, bad);
        await db.SaveChangesAsync();

        // One pass over due outbox rows; run.Sent counts only the messages Graph accepted, so it
        // is 1 here.
        var run = await scope.ServiceProvider.GetRequiredService<EmailSender>().SendDueAsync();

        Assert.Equal(1, run.Sent);
        // portal.Sent() reads what the stub's sendMail stored; the message must name both the
        // recipient and the portal mailbox.
        Assert.Contains(portal.Sent(), s => s.Contains("klant@example.test") && s.Contains(M365Portal.Mailbox));
        // Reloads both rows so the assertions see the status, attempts and retry time stored in
        // the database.
        await db.Entry(good).ReloadAsync();
        await db.Entry(bad).ReloadAsync();
        Assert.Equal(EmailStatus.Sent, good.Status);
        Assert.Equal(M365Portal.Mailbox, good.SentFrom);
        Assert.Equal(EmailStatus.Pending, bad.Status);
        Assert.Equal(1, bad.Attempts);
        // The refused row waits at least Backoff(1) after the first attempt; the five seconds of
        // slack cover time between taking now and the sender setting NextAttemptAt.
        Assert.True(bad.NextAttemptAt >= now + EmailSender.Backoff(1) - TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task The_portal_mailbox_links_a_known_sender_and_holds_an_unknown_one_for_staff()
    {
        using var portal = new M365Portal();
        var owner = await portal.ConnectAsync();
        // The client's confirmed company address matches the sender of m1, so that message can be
        // linked to it.
        await AddClientAsync(portal, "Garage Smit", "info@garagesmit.test");
        // Incoming mail is switched on with move set, which is why the inbox folder must be empty
        // after the pass.
        await M365Portal.PostAsync(owner, Index, Index + "?handler=IncomingMail", new() { ["on"] = "true", ["move"] = "true" });
        var at = DateTimeOffset.UtcNow.AddSeconds(2).ToString("o");
        // Messages go in the stub mailbox folder named after the portal user's id, which
        // InboxOwner finds by the mailbox address in the users' JSON files; m1 carries a PDF
        // attachment as base64.
        portal.Write($"mail/{InboxOwner(portal)}/inbox/m1.json", new
        {
            subject = "Jaarstukken", receivedDateTime = at, body = new { contentType = "text", content = "Zie bijlage." },
            from = new { emailAddress = new { name = "Garage Smit", address = "info@garagesmit.test" } },
            attachments = new[] { new { name = "balans.pdf", contentType = "application/pdf", contentBytes = Convert.ToBase64String("%PDF-1.4 balans"u8.ToArray()) } },
        });
        // m2 comes from an address no client has, so it must end up held for staff.
        portal.Write($"mail/{InboxOwner(portal)}/inbox/m2.json", new
        {
            subject = "Een vraag", receivedDateTime = at, body = new { contentType = "text", content = "Hallo" },
            from = new { emailAddress = new { name = "Onbekend", address = "iemand@elders.test" } },
        });

        using (var scope = portal.Services.CreateScope())
        {
            // RunAsync returns a nullable pass; two messages are read, one linked to Garage Smit
            // and one unknown.
            var pass = await scope.ServiceProvider.GetRequiredService<IncomingMailReader>().RunAsync();
            Assert.Equal((2, 1, 1), (pass!.Read, pass.Linked, pass.Unknown));
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // The linked message's attachment becomes an upload, and a message to the owner is
            // queued in the outbox.
            Assert.True(await db.Uploads.AnyAsync(u => u.FileName == "balans.pdf"));
            Assert.True(await db.EmailOutbox.AnyAsync(m => m.To == PortalFactory.OwnerEmail));
        }
        Assert.Empty(Directory.GetFiles(Path.Combine(portal.StubData, "m365", "mail", InboxOwner(portal), "inbox")));

        var held = await owner.GetStringAsync("/Admin/IncomingMail");
        Assert.Contains("Een vraag", held);
        // The held mail's id is taken from the element id "mail-<id>" on the IncomingMail page.
        var mailId = Regex.Match(held, "id=\"mail-([0-9a-f-]+)\"").Groups[1].Value;
        await M365Portal.PostAsync(owner, "/Admin/IncomingMail", "/Admin/IncomingMail?handler=Ignore", new() { ["mailId"] = mailId });
        // After Ignore no held mail is listed any more.
        Assert.DoesNotContain("id=\"mail-", await owner.GetStringAsync("/Admin/IncomingMail"));
    }

    [Fact]
    public async Task The_connection_check_and_the_health_run_report_on_Microsoft_365()
    {
        using var portal = new M365Portal();
        var owner = await portal.ConnectAsync();

        // The Check handler's own response is read, not a page fetched after a redirect.
        var checkedPage = await (await M365Portal.PostAsync(owner, Index, Index + "?handler=Check", new())).Content.ReadAsStringAsync();
        Assert.Contains("The portal can create and remove folders in the library.", checkedPage);
        Assert.DoesNotContain("data-status=\"Failed\"", checkedPage);

        await M365Portal.PostAsync(owner, Index, Index + "?handler=Health", new());
        // The health run stores its results; Index then shows the sign-in check under the key
        // m365.signin.
        Assert.Contains("data-key=\"m365.signin\"", await owner.GetStringAsync(Index));
    }

    /// <summary>An active client with the owner as advisor; a company address given is a confirmed one.</summary>
    private static async Task<Guid> AddClientAsync(PortalFactory portal, string name, string? email)
    {
        using var scope = portal.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var owner = await db.Users.SingleAsync(u => u.Email == PortalFactory.OwnerEmail);
        // Reuses the owner's AccountManager when one exists, else adds one linked to the owner's
        // user, so repeated calls in one portal share one advisor.
        var manager = await db.AccountManagers.SingleOrDefaultAsync(m => m.UserId == owner.Id);
        if (manager is null)
        {
            manager = new AccountManager { Id = Guid.NewGuid(), DisplayName = owner.DisplayName, Email = PortalFactory.OwnerEmail, UserId = owner.Id, CreatedAt = DateTimeOffset.UtcNow };
            db.AccountManagers.Add(manager);
        }
        var client = new Customer { Id = Guid.NewGuid(), CustomerKey = "K-0001", DisplayName = name, AccountManagerId = manager.Id, Status = CustomerStatus.Active };
        db.Customers.Add(client);
        if (email is not null)
            db.CompanyProfiles.Add(new CompanyProfile { CustomerId = client.Id, Email = email, MailConfirmedEmail = email });
        await db.SaveChangesAsync();
        return client.Id;
    }

    /// <summary>
    /// A pending system notice due at once: NextAttemptAt equals CreatedAt, so SendDueAsync picks
    /// it up on its first pass.
    /// </summary>
    private static EmailOutboxMessage Outbox(string to, DateTimeOffset now) => new()
    {
        Id = Guid.NewGuid(), Kind = EmailKind.SystemNotice, To = to, Subject = "Bericht", BodyText = "Er staat iets klaar.",
        Status = EmailStatus.Pending, CreatedAt = now, NextAttemptAt = now,
    };

    /// <summary>The stand-in keeps a mailbox under its user's id.</summary>
    private static string InboxOwner(M365Portal portal)
        => Directory.GetFiles(Path.Combine(portal.StubData, "m365", "users"), "*.json")
            .First(f => File.ReadAllText(f).Contains(M365Portal.Mailbox)).Split('/', '\\')[^1].Replace(".json", "");
}
