/*
 * Builds a real backup archive from a small SQLite database and checks that verification opens it
 * with the right password and reports the Customers table's row count. It also checks that a wrong
 * password, a shortened file or a single changed bit each make VerifyAsync throw a
 * BackupFormatException carrying the matching problem kind. Each test works in its own temporary
 * folder, so archives and verification output never collide.
 */
using CustomerPortal.Services.Backup;
using Microsoft.Data.Sqlite;

namespace CustomerPortal.Tests.Operations;

/// <summary>The backup file's rules: it opens with its password only, and a cut-off or changed file is refused.</summary>
public class BackupArchiveTests
{
    private static async Task<byte[]> BackupAsync(string folder)
    {
        var database = Path.Combine(folder, "portal.db");
        // Pooling=false makes disposing the connection close the database file instead of
        // returning it to a pool, before the archive writer reads it.
        using (var connection = new SqliteConnection($"Data Source={database};Pooling=false"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE Customers(Id INTEGER); INSERT INTO Customers VALUES (1), (2);";
            command.ExecuteNonQuery();
        }

        using var output = new MemoryStream();
        await BackupArchive.WriteAsync(output, "correct horse battery staple", [new BackupSource("portal.db", database, null)],
            new BackupManifest { PortalVersion = "test", MachineName = "test" }, 1000, default);
        return output.ToArray();
    }

    [Fact]
    public async Task A_backup_opens_with_its_password_and_passes_the_check()
    {
        var folder = Directory.CreateTempSubdirectory("backup-").FullName;
        var file = await BackupAsync(folder);

        var check = await BackupArchive.VerifyAsync(new MemoryStream(file), "correct horse battery staple", Path.Combine(folder, "out"), default);

        Assert.True(check.Ok, string.Join(" ", check.Problems));
        Assert.Equal(2, check.TableCounts["Customers"]);
    }

    [Theory]
    [InlineData("wrong password", BackupProblem.WrongPassword)]
    [InlineData("cut off", BackupProblem.Truncated)]
    [InlineData("changed", BackupProblem.Damaged)]
    public async Task A_backup_that_cannot_be_trusted_is_refused(string what, BackupProblem expected)
    {
        var folder = Directory.CreateTempSubdirectory("backup-").FullName;
        var file = await BackupAsync(folder);
        var password = what == "wrong password" ? "another password entirely" : "correct horse battery staple";
        // Dropping the last 40 bytes leaves a readable start but no complete end, which must be
        // reported as Truncated and not as Damaged.
        if (what == "cut off") file = file[..^40];
        // Flipping the lowest bit of the middle byte keeps the length intact, so the refusal has
        // to come from the content check and be reported as Damaged.
        if (what == "changed") file[file.Length / 2] ^= 1;

        var error = await Assert.ThrowsAsync<BackupFormatException>(() =>
            BackupArchive.VerifyAsync(new MemoryStream(file), password, Path.Combine(folder, "out"), default));

        Assert.Equal(expected, error.Problem);
    }
}
