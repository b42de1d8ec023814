using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.BulkIntake;

/// <summary>The bulk intake's jobs through the program: settings, the resumable upload, the list, the rules address.</summary>
public class BulkIntakeJobTests
{
    private static async Task<Guid> ManagerAsync(PortalFactory portal)
    {
        using var scope = portal.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var now = DateTimeOffset.UtcNow;
        var manager = new AccountManager { Id = Guid.NewGuid(), DisplayName = "Anna Advisor", Email = "anna@office.test", IsActive = true, CreatedAt = now, UpdatedAt = now };
        db.AccountManagers.Add(manager);
        await db.SaveChangesAsync();
        return manager.Id;
    }

    private static byte[] Zip(params (string Name, string Text)[] files)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var (name, text) in files)
                using (var entry = zip.CreateEntry(name, CompressionLevel.NoCompression).Open())
                    entry.Write(Encoding.UTF8.GetBytes(text));
        return buffer.ToArray();
    }

    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task Upload_takes_a_zip_in_parts_refuses_one_over_the_set_limit_and_cancels()
    {
        using var portal = new PortalFactory();
        var browser = await portal.CreateOwnerAsync();
        var manager = await ManagerAsync(portal);
        var saved = await PortalFactory.PostFormAsync(browser, "/Admin/BulkIntake/Settings", new Dictionary<string, string>
        {
            ["MaxZipGigabytes"] = "1", ["ParallelReads"] = "2", ["EmployeeAnnualStatements"] = "NotNeeded", ["Buckets[vat-return]"] = "Important",
        });
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        browser.DefaultRequestHeaders.Add("RequestVerificationToken", await PortalFactory.TokenAsync(browser, "/Admin/BulkIntake"));

        var tooLarge = await browser.PostAsJsonAsync("/api/bulk-intake", new { fileName = "archief.zip", size = 2L << 30, accountManagerId = manager });
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, tooLarge.StatusCode);

        var zip = Zip(("kvk.txt", "Uittreksel Handelsregister Kamer van Koophandel"), ("notities.txt", new string('x', 11 << 20)));
        var start = await JsonAsync(await browser.PostAsJsonAsync("/api/bulk-intake", new { fileName = "archief.zip", size = zip.Length, accountManagerId = manager }));
        var id = start.GetProperty("id").GetGuid();
        var part = start.GetProperty("chunkSize").GetInt32();
        var first = await JsonAsync(await browser.PutAsync($"/api/bulk-intake/{id}/chunks/0", new ByteArrayContent(zip[..part])));
        Assert.False(first.GetProperty("complete").GetBoolean());
        // Started again, the same upload answers where it stopped.
        var resumed = await JsonAsync(await browser.PostAsJsonAsync("/api/bulk-intake", new { fileName = "archief.zip", size = zip.Length, accountManagerId = manager }));
        Assert.Equal((id, (long)part), (resumed.GetProperty("id").GetGuid(), resumed.GetProperty("received").GetInt64()));
        var rest = await JsonAsync(await browser.PutAsync($"/api/bulk-intake/{id}/chunks/{part}", new ByteArrayContent(zip[part..])));
        Assert.True(rest.GetProperty("complete").GetBoolean());
        Assert.Contains("archief.zip", await browser.GetStringAsync("/Admin/BulkIntake"));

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
        Assert.Equal(HttpStatusCode.MovedPermanently, moved.StatusCode);
        Assert.Equal("/Admin/Settings/Recognition/Learned?view=rules", PortalFactory.Location(moved));
    }
}
