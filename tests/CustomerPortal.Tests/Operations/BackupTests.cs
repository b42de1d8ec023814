/*
 * Drives the backup admin page end to end with an owner's HTTP client. Each scenario first saves
 * settings that point the local destination at a fresh temporary folder. It then posts page
 * handlers such as Run, TestRestore, Move or GeneratePassword and polls the Status handler until
 * the background job stops running. Results are read from the archive files in that folder, the
 * page's data attributes, the MaintenanceState service and the email outbox. Two smaller classes
 * test pure helpers: the hourly slot calculation and the choice of a default local folder from a
 * list of drives.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.Backup;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CustomerPortal.Tests.Operations;

/// <summary>The Backup page's jobs, as an owner uses them.</summary>
public class BackupTests
{
    private const string Page = "/Admin/Backup";
    private const string Password = "zeppelin marmalade quartz tundra lantern";

    /// <summary>The settings form with this server's folder as the destination, and what a test changes.</summary>
    private static Dictionary<string, string> Settings(string folder, params (string Key, string Value)[] changes)
    {
        // This is the baseline every scenario posts: local destination on, schedule and hourly
        // runs off, SharePoint and SFTP off, and the same new password entered in both fields.
        var fields = new Dictionary<string, string>
        {
            ["tab"] = "local", ["Input.DestinationSwitches"] = "true", ["Input.Enabled"] = "false", ["Input.RunAt"] = "02:30",
            ["Input.HourlyEnabled"] = "false", ["Input.HourlyFrom"] = "07:00", ["Input.HourlyUntil"] = "19:00",
            ["Input.UseLocal"] = "true", ["Input.LocalFolder"] = folder, ["Input.LocalKeepHourly"] = "24", ["Input.LocalKeepDaily"] = "14",
            ["Input.UseSharePoint"] = "false", ["Input.SharePointLibrary"] = "Portal-backups",
            ["Input.UseSftp"] = "false", ["Input.SftpPort"] = "22", ["Input.SftpFolder"] = "portal-backups",
            ["Input.KeepDaily"] = "14", ["Input.KeepWeekly"] = "8", ["Input.KeepMonthly"] = "12",
            ["Input.NewPassword"] = Password, ["Input.ConfirmPassword"] = Password,
        };
        // Indexer assignment lets a change replace a baseline value or add a key the baseline
        // lacks, such as destination or the SFTP host.
        foreach (var (key, value) in changes) fields[key] = value;
        return fields;
    }

    /// <summary>Waits until the background job has finished and returns what it said.</summary>
    private static async Task<JsonElement> FinishedAsync(HttpClient owner)
    {
        // 240 polls 250 ms apart give a job about one minute before the TimeoutException is
        // thrown.
        for (var i = 0; i < 240; i++)
        {
            var state = JsonDocument.Parse(await owner.GetStringAsync(Page + "?handler=Status")).RootElement;
            // Callers read ok and message from the state returned once running is false.
            if (!state.GetProperty("running").GetBoolean()) return state;
            await Task.Delay(250);
        }
        throw new TimeoutException("The backup job did not finish.");
    }

    private static async Task<(PortalFactory Portal, HttpClient Owner, string Folder)> StartAsync()
    {
        // Each call builds its own portal, so callers dispose the returned PortalFactory with a
        // using declaration.
        var portal = new PortalFactory();
        var owner = await portal.CreateOwnerAsync();
        var folder = Directory.CreateTempSubdirectory("portal-backups-").FullName;
        var saved = await PortalFactory.PostFormAsync(owner, Page, Settings(folder));
        // Accepted settings redirect. Refused settings re-render the page with 200, which the
        // validation test relies on.
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        return (portal, owner, folder);
    }

    [Fact]
    public async Task Run_a_backup_now_to_this_servers_folder_then_list_download_and_test_restore_it()
    {
        var (portal, owner, folder) = await StartAsync();
        using var _ = portal;

        // The Run handler only starts the job, so FinishedAsync must finish before the folder is
        // inspected.
        await PortalFactory.PostFormAsync(owner, Page, new Dictionary<string, string>(), "Run");
        var run = await FinishedAsync(owner);
        Assert.True(run.GetProperty("ok").GetBoolean(), run.GetProperty("message").GetString());
        // One run must leave exactly one .cpbak archive in the folder.
        var name = Assert.Single(Directory.GetFiles(folder, "*.cpbak"));

        var listed = await owner.GetStringAsync(Page + "?show=Local");
        Assert.Contains(Path.GetFileName(name), listed);
        // The download must return exactly the bytes of the file on disk.
        var download = await owner.GetByteArrayAsync($"{Page}?handler=Download&destination=Local&name={Path.GetFileName(name)}");
        Assert.Equal(await File.ReadAllBytesAsync(name), download);

        // TestRestore runs against the Local destination as a background job, the same way Run
        // does. On success the page then carries the data-restore-test marker.
        await PortalFactory.PostFormAsync(owner, Page, new Dictionary<string, string> { ["destination"] = "Local" }, "TestRestore");
        var test = await FinishedAsync(owner);
        Assert.True(test.GetProperty("ok").GetBoolean(), test.GetProperty("message").GetString());
        Assert.Contains("data-restore-test=\"True\"", await owner.GetStringAsync(Page));
    }

    [Fact]
    public async Task Settings_refuse_a_weak_password_and_a_folder_inside_the_data_folder()
    {
        var (portal, owner, _) = await StartAsync();
        using var __ = portal;

        // The weak password is posted with the temp folder as destination, so only the password
        // rule can fail. The second post keeps the default password and places the folder under
        // the portal's data directory.
        var weak = await PortalFactory.PostFormAsync(owner, Page, Settings(Path.GetTempPath(), ("Input.NewPassword", "Welkom2024!"), ("Input.ConfirmPassword", "Welkom2024!")));
        var inside = await PortalFactory.PostFormAsync(owner, Page, Settings(Path.Combine(portal.DataDirectory, "copies")));

        // A refusal returns 200 with the re-rendered form. HtmlDecode turns the encoded message
        // back into plain text before matching.
        Assert.Equal(HttpStatusCode.OK, weak.StatusCode);
        Assert.Contains("at least 16 characters", WebUtility.HtmlDecode(await weak.Content.ReadAsStringAsync()));
        Assert.Equal(HttpStatusCode.OK, inside.StatusCode);
        Assert.Contains("outside the portal's data folder", WebUtility.HtmlDecode(await inside.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task Sftp_destination_is_trusted_by_its_fingerprint_then_tested_and_a_wrong_password_is_reported()
    {
        // Each connection detail comes from an environment variable, with a local default used
        // when the variable is unset.
        var host = Environment.GetEnvironmentVariable("SFTP_TEST_HOST") ?? "127.0.0.1";
        var port = Environment.GetEnvironmentVariable("SFTP_TEST_PORT") ?? "2222";
        var user = Environment.GetEnvironmentVariable("SFTP_TEST_USER") ?? "portalbackup";
        var password = Environment.GetEnvironmentVariable("SFTP_TEST_PASSWORD") ?? "backup-test-pw";
        var (portal, owner, folder) = await StartAsync();
        using var _ = portal;
        (string, string)[] sftp = [("tab", "sftp"), ("Input.UseSftp", "true"), ("Input.SftpHost", host), ("Input.SftpPort", port),
            ("Input.SftpUserName", user), ("Input.SftpFolder", "portal-test-" + Guid.NewGuid().ToString("N")), ("Input.NewPassword", ""), ("Input.ConfirmPassword", "")];

        // The first Test post sends a wrong password and no fingerprint. The page then shows the
        // server's host key fingerprint in an input named fingerprint.
        await PortalFactory.PostFormAsync(owner, Page, Settings(folder, [.. sftp, ("Input.SftpPassword", "not the password"), ("destination", "Sftp")]), "Test");
        // The regex captures that input's value attribute, and HtmlDecode undoes attribute
        // encoding before the SHA256: prefix is checked.
        var seen = WebUtility.HtmlDecode(Regex.Match(await owner.GetStringAsync(Page + "?tab=sftp"), "name=\"fingerprint\" value=\"([^\"]+)\"").Groups[1].Value);
        Assert.StartsWith("SHA256:", seen);
        // Posting the fingerprint to the TrustHostKey handler accepts that host key. The later
        // posts also send it as Input.SftpHostKeyFingerprint.
        await PortalFactory.PostFormAsync(owner, Page, new Dictionary<string, string> { ["fingerprint"] = seen }, "TrustHostKey");

        // With the host key accepted, the wrong password gets as far as login, and the page
        // reports the refused credentials.
        await PortalFactory.PostFormAsync(owner, Page, Settings(folder, [.. sftp, ("Input.SftpHostKeyFingerprint", seen), ("destination", "Sftp")]), "Test");
        Assert.Contains("refused the user name, password or key", WebUtility.HtmlDecode(await owner.GetStringAsync(Page + "?tab=sftp")));

        // With the configured password, the test ends with the destination reported as writable.
        await PortalFactory.PostFormAsync(owner, Page, Settings(folder, [.. sftp, ("Input.SftpHostKeyFingerprint", seen), ("Input.SftpPassword", password), ("destination", "Sftp")]), "Test");
        Assert.Contains("can be written to", WebUtility.HtmlDecode(await owner.GetStringAsync(Page + "?tab=sftp")));
    }

    [Fact]
    public async Task Move_package_is_made_offered_and_the_move_cancelled_and_restore_says_why_it_cannot_run_here()
    {
        var (portal, owner, folder) = await StartAsync();
        using var _ = portal;

        // Move builds a move package as a background job and leaves the portal in maintenance.
        await PortalFactory.PostFormAsync(owner, Page, new Dictionary<string, string>(), "Move");
        var made = await FinishedAsync(owner);
        Assert.True(made.GetProperty("ok").GetBoolean(), made.GetProperty("message").GetString());
        Assert.Contains("data-moving", await owner.GetStringAsync(Page));
        Assert.True(portal.Services.GetRequiredService<MaintenanceState>().Active);   // what every background service checks before a round
        var package = await owner.GetAsync(Page + "?handler=MovePackage");
        Assert.Equal(HttpStatusCode.OK, package.StatusCode);

        // Cancelling must clear both the page marker and the MaintenanceState flag.
        await PortalFactory.PostFormAsync(owner, Page, new Dictionary<string, string>(), "CancelMove");
        Assert.DoesNotContain("data-moving", await owner.GetStringAsync(Page));
        Assert.False(portal.Services.GetRequiredService<MaintenanceState>().Active);

        await PortalFactory.PostFormAsync(owner, Page, new Dictionary<string, string>(), "Run");
        await FinishedAsync(owner);
        // The move package stays in the folder with a -move.cpbak suffix, so the filter picks out
        // the single regular archive written by Run.
        var backup = Path.GetFileName(Assert.Single(Directory.GetFiles(folder, "*.cpbak"), f => !f.EndsWith("-move.cpbak")));
        // A restore point is posted as the destination name and the file name joined by a pipe.
        var restore = await PortalFactory.PostFormAsync(owner, Page + "?show=restore", new Dictionary<string, string> { ["point"] = "Local|" + backup }, "Restore");
        Assert.Equal(HttpStatusCode.Redirect, restore.StatusCode);
        // The restore redirects to a page that explains why a restore cannot run in this hosting
        // mode.
        Assert.Contains("Windows service", WebUtility.HtmlDecode(await owner.GetStringAsync(PortalFactory.Location(restore))));
    }

    [Fact]
    public async Task A_generated_password_is_shown_once_on_the_password_page()
    {
        var (portal, owner, _) = await StartAsync();
        using var __ = portal;

        // GeneratePassword replaces the backup password. The Show handler on the password page
        // then reveals it.
        await PortalFactory.PostFormAsync(owner, Page, new Dictionary<string, string>(), "GeneratePassword");
        var shown = await PortalFactory.PostFormAsync(owner, Page + "/Password", new Dictionary<string, string>(), "Show");
        var again = await owner.GetStringAsync(Page + "/Password");

        // The revealed password starts with a lowercase letter right after data-password. A later
        // plain GET returns the already-viewed marker instead.
        Assert.Matches("data-password>[a-z]", await shown.Content.ReadAsStringAsync());
        Assert.Contains("data-already-viewed", again);
    }

    [Fact]
    public async Task The_daily_scheduled_backup_runs_once_a_day_and_mails_the_owner_when_it_fails_and_when_it_works_again()
    {
        var (portal, owner, folder) = await StartAsync();
        using var _ = portal;
        // The scheduler is taken from the registered hosted services so the test can call
        // RunIfDueAsync itself.
        var schedule = portal.Services.GetServices<IHostedService>().OfType<BackupScheduleService>().Single();
        async Task<List<string>> MailsAsync()
        {
            using var scope = portal.Services.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<AppDbContext>().EmailOutbox
                .Where(m => m.To == PortalFactory.OwnerEmail).Select(m => m.Subject).ToListAsync();
        }

        // SFTP chosen without a confirmed server: that destination fails.
        await PortalFactory.PostFormAsync(owner, Page, Settings(folder, ("Input.Enabled", "true"), ("Input.RunAt", "00:00"), ("Input.UseSftp", "true"),
            ("Input.SftpHost", "127.0.0.1"), ("Input.SftpUserName", "nobody"), ("Input.SftpPassword", "secret")));
        // RunAt 00:00 makes today's run due straight away. The first call runs it, and the second
        // returns false even though the SFTP part failed.
        Assert.True(await schedule.RunIfDueAsync(default));
        Assert.False(await schedule.RunIfDueAsync(default));
        Assert.Contains(await MailsAsync(), subject => subject.Contains("the off-site backup failed"));
        // The local copy is still written while SFTP fails, so exactly one archive is present.
        Assert.Single(Directory.GetFiles(folder, "*.cpbak"));

        // After saving with SFTP off, a successful manual run must queue the works-again mail for
        // the owner.
        await PortalFactory.PostFormAsync(owner, Page, Settings(folder, ("Input.UseSftp", "false")), null);
        await PortalFactory.PostFormAsync(owner, Page, new Dictionary<string, string>(), "Run");
        await FinishedAsync(owner);
        Assert.Contains(await MailsAsync(), subject => subject.Contains("works again"));
    }
}

/// <summary>When the hourly backup is due: whole hours from the start of the window, on working days only.</summary>
public class BackupScheduleTests
{
    /// <summary>
    /// The window runs from 08:30 to 18:00. At 10:45 the slot is 10:30, two whole hours after
    /// 08:30, and at 08:10 the window has not opened. At 18:40 the candidate slot 18:30 begins
    /// after 18:00, and a Saturday gives no slot.
    /// </summary>
    [Theory]
    [InlineData("2026-12-14T10:45", "2026-12-14T10:30")]   // Monday: the slot that began at 10:30
    [InlineData("2026-12-14T08:10", null)]                 // before the window
    [InlineData("2026-12-14T18:40", null)]                 // the slot would begin after its end
    [InlineData("2026-12-12T10:45", null)]                 // Saturday
    public void The_hourly_slot_is_a_whole_hour_from_the_start_on_working_days(string now, string? slot)
    {
        // The parsed time gets a fixed +1 hour offset, so HourlySlot receives a local time.
        var local = new DateTimeOffset(DateTime.Parse(now), TimeSpan.FromHours(1));

        var found = BackupSchedule.HourlySlot(local, new TimeOnly(8, 30), new TimeOnly(18, 0));

        // A missing slot formats as null, which matches a null in the data row.
        Assert.Equal(slot, found?.ToString("yyyy-MM-ddTHH:mm"));
    }
}

/// <summary>The folder on this server that the portal picks itself when none is entered.</summary>
public class LocalBackupFolderTests
{
    [Fact]
    public void With_the_data_on_a_mounted_disk_the_backups_go_to_another_disk()
    {
        // The drive sizes are written as multiples of 1 GiB (1L << 30).
        LocalDrive[] drives = [new("/", 10L << 30, 100L << 30), new("/srv", 50L << 30, 100L << 30)];

        var folder = LocalBackupDestination.DefaultFolder(drives, "/srv/portal/data");

        // The data directory lies on the /srv mount, so the default folder is placed on the root
        // drive under FolderName.
        Assert.Equal(Path.Combine("/", LocalBackupDestination.FolderName), folder);
    }
}
