namespace CustomerPortal.Services;

using CustomerPortal.Data;
using CustomerPortal.Services.SecureMessages;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Runs while the host is starting. It brings the database up to date, applies a pending restore,
/// and runs the one-time data upgrades. It then creates or removes the setup token, depending on
/// whether any user exists yet.
/// </summary>
public class StartupTasks(IServiceProvider services, DataPaths paths, SetupToken setupToken, ILogger<StartupTasks> logger) : IHostedLifecycleService
{
    public async Task StartingAsync(CancellationToken cancellationToken)
    {
        // The database must be up to date before any scoped service below reads or writes it.
        await DatabaseInitializer.InitializeAsync(services, Path.Combine(paths.DataDirectory, "backups"), logger);
        await using var scope = services.CreateAsyncScope();
        var move = scope.ServiceProvider.GetRequiredService<Backup.MoveService>();
        // A pending restore is applied first, so the upgrades below run on the restored data
        // rather than on data about to be replaced.
        await move.ApplyRestoreMarkerAsync(cancellationToken);
        await move.LoadAsync(cancellationToken);
        var users = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
        // Store already-stored authenticator keys and recovery code lists encrypted.
        var encrypted = await scope.ServiceProvider.GetRequiredService<UserTokenProtection>()
            .EncryptExistingAsync(scope.ServiceProvider.GetRequiredService<AppDbContext>(), cancellationToken);
        if (encrypted > 0)
        {
            logger.LogInformation("Encrypted {Count} stored authenticator keys and recovery code lists.", encrypted);
        }
        // Active accounts without two-factor sign-in get the authenticator enrolment window once.
        await GrantSetupWindowOnceAsync(scope.ServiceProvider, cancellationToken);
        // Logins of external relations are switched off; their address cards and messages stay.
        var switchedOff = await scope.ServiceProvider.GetRequiredService<ExternalContacts>().SwitchOffLoginsAsync(cancellationToken);
        if (switchedOff > 0)
        {
            logger.LogInformation("Switched off {Count} login(s) of external relations; their address cards and messages stay.", switchedOff);
        }
        // Fiscal partner links are upgraded once and recomputed at every start.
        var fiscal = scope.ServiceProvider.GetRequiredService<Persons.FiscalPartnerService>();
        await fiscal.UpgradeOnceAsync(cancellationToken);
        // The recompute runs after the one-time upgrade so it always works on upgraded links, and
        // runs every start whether or not the upgrade did anything.
        await fiscal.RecomputeAllAsync("startup", cancellationToken);
        await Persons.InLaws.SyncAsync(
            scope.ServiceProvider.GetRequiredService<AppDbContext>(),
            scope.ServiceProvider.GetRequiredService<AuditLog>(),
            scope.ServiceProvider.GetRequiredService<TimeProvider>(),
            cancellationToken);
        // Missing statutory names are filled in once from the stored KVK extracts.
        var backfilled = await Companies.StatutoryNames.BackfillOnceAsync(
            scope.ServiceProvider.GetRequiredService<AppDbContext>(),
            scope.ServiceProvider.GetRequiredService<AuditLog>(),
            scope.ServiceProvider.GetRequiredService<TimeProvider>(),
            cancellationToken);
        if (backfilled > 0)
        {
            logger.LogInformation("Filled in the statutory name of {Count} companies from their KVK extracts.", backfilled);
        }
        // Company locations entered twice at the same address are merged once.
        var merged = await Companies.DuplicateLocations.MergeOnceAsync(
            scope.ServiceProvider.GetRequiredService<AppDbContext>(),
            scope.ServiceProvider.GetRequiredService<AuditLog>(),
            scope.ServiceProvider.GetRequiredService<TimeProvider>(),
            cancellationToken);
        if (merged > 0)
        {
            logger.LogInformation("Merged {Count} duplicate company locations at the same address.", merged);
        }
        // Existing children get their nationality from their parents once.
        var dutch = await scope.ServiceProvider.GetRequiredService<Persons.ChildNationality>().ApplyToExistingOnceAsync(cancellationToken);
        if (dutch > 0)
        {
            logger.LogInformation("Filled in the Dutch nationality of {Count} children from their parents.", dutch);
        }
        // The built-in request templates (once per built-in version) and the default upload policy,
        // which the upload jobs and the upload rules page read and nothing else inserts.
        var data = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var now = scope.ServiceProvider.GetRequiredService<TimeProvider>().GetUtcNow();
        await DocumentRequests.RequestTemplates.SeedAsync(data, now, cancellationToken);
        if (!await data.UploadPolicies.AnyAsync(p => p.CustomerId == null, cancellationToken))
        {
            data.UploadPolicies.Add(new UploadPolicy
            {
                Id = Guid.NewGuid(), MaxFileBytes = Uploads.StaffUploadService.MaxFileBytes, UpdatedAt = now,
                AllowedExtensions = "pdf,jpg,jpeg,png,heic,tif,tiff,doc,docx,xls,xlsx,csv,txt,zip",
            });
            await data.SaveChangesAsync(cancellationToken);
        }
        // This comes last so the check sees the restored database; a restore that brings users in
        // removes a stale setup token.
        if (!await users.Users.AnyAsync(cancellationToken))
        {
            setupToken.EnsureCreated();
        }
        else
        {
            setupToken.Delete();
        }
    }

    /// <summary>
    /// Opens the authenticator enrolment window once for every active account without two-factor
    /// sign-in, and records that this has been done.
    /// </summary>
    private static async Task GrantSetupWindowOnceAsync(IServiceProvider sp, CancellationToken ct)
    {
        var db = sp.GetRequiredService<AppDbContext>();
        // The setting row is the only record that this ran; deleting it opens the window again for
        // every active account still without two-factor sign-in.
        if (await db.Settings.AnyAsync(s => s.Key == "Upgrades:AuthenticatorSetupWindowGranted", ct))
        {
            return;
        }

        var enrolment = sp.GetRequiredService<AuthenticatorEnrolment>();
        // Inactive accounts are skipped and do not get the window later, since the marker is
        // written regardless.
        var waiting = await db.Users.Where(u => u.IsActive && !u.TwoFactorEnabled).ToListAsync(ct);
        foreach (var user in waiting)
        {
            await enrolment.AllowAsync(user, AuthenticatorEnrolment.AfterAccountCreated);
        }

        // The marker is saved only after every account got its window; if the loop fails part way,
        // the next start grants it again to all of them.
        db.Settings.Add(new Setting { Key = "Upgrades:AuthenticatorSetupWindowGranted", Value = "1", UpdatedAt = DateTimeOffset.UtcNow });
        await db.SaveChangesAsync(ct);
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StartedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StoppingAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StoppedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
