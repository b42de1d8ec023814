using CustomerPortal.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Tests.Operations;

/// <summary>The nightly run of RetentionService: the dated snapshot of the database and keys, of which 14 are kept.</summary>
public class NightlyTests
{
    [Fact]
    public async Task Nightly_backup_writes_the_database_and_keys_and_keeps_the_newest_14()
    {
        using var portal = new PortalFactory();
        await portal.Browser().GetStringAsync("/Setup");   // the first form makes the key ring's first key
        var backups = Path.Combine(portal.DataDirectory, "backups");
        for (var day = 1; day <= 15; day++)
            Directory.CreateDirectory(Path.Combine(backups, $"daily-202001{day:00}"));

        using var scope = portal.Services.CreateScope();
        var folder = await scope.ServiceProvider.GetRequiredService<NightlyBackup>().RunAsync();
        var purge = await scope.ServiceProvider.GetRequiredService<Retention>().PurgeAsync(false);

        Assert.True(new FileInfo(Path.Combine(folder, "portal.db")).Length > 0);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(folder, "keys"), "*.xml"));
        Assert.Equal(NightlyBackup.Keep, Directory.GetDirectories(backups, "daily-*").Length);
        Assert.False(Directory.Exists(Path.Combine(backups, "daily-20200101")));
        Assert.Equal(0, purge.AuditEvents);
    }
}
