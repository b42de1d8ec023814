using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Data;

/// <summary>
/// Brings the database up at start: creates the schema from the model when the database is new,
/// and seeds the roles and the global upload policy. The migrations in Data/Migrations are not applied: the schema is the model.
/// </summary>
public static class DatabaseInitializer
{
    public static async Task InitializeAsync(IServiceProvider services, string backupsFolder, ILogger logger)
    {
        Directory.CreateDirectory(backupsFolder);
        await using var scope = services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        if (await db.Database.EnsureCreatedAsync())
        {
            logger.LogInformation("Created the database schema.");
        }

        var roles = scope.ServiceProvider.GetRequiredService<RoleManager<AppRole>>();
        foreach (var name in Roles.All)
        {
            if (!await roles.RoleExistsAsync(name))
            {
                await roles.CreateAsync(new AppRole(name));
            }
        }

        // The global upload policy (the row without a customer) that UploadService falls back to;
        // staff change it under /Admin/UploadRules.
        if (!await db.UploadPolicies.AnyAsync(p => p.CustomerId == null))
        {
            db.UploadPolicies.Add(new UploadPolicy
            {
                MaxFileBytes = 52_428_800,
                AllowedExtensions = "pdf,jpg,jpeg,png,heic,doc,docx,xls,xlsx,csv,txt",
                UpdatedAt = DateTimeOffset.UtcNow,
            });
            await db.SaveChangesAsync();
        }
    }

    /// <summary>Copies the live database to <paramref name="path"/> with SQLite's online backup.</summary>
    public static async Task BackupAsync(AppDbContext db, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var source = (SqliteConnection)db.Database.GetDbConnection();
        var wasOpen = source.State == System.Data.ConnectionState.Open;
        if (!wasOpen) await source.OpenAsync();
        try
        {
            await using var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            await target.OpenAsync();
            source.BackupDatabase(target);
        }
        finally
        {
            if (!wasOpen) await source.CloseAsync();
        }
    }
}
