using System.IO;
using Microsoft.AspNetCore.DataProtection;

namespace CustomerPortal.Services.Backup;

/// <summary>The hidden <c>restore-job</c> entry point: completes a restore scheduled by the web site.
/// It reads the job from the restore folder of the default data directory, returns a plain exit code and
/// writes its log to a file in that folder.</summary>
public static class RestoreHelperCommand
{
    public const string Verb = "restore-job";

    /// <summary>
    /// Only the first argument selects the helper; any further arguments are ignored.
    /// </summary>
    public static bool IsCommand(string[] args) => args.Length > 0 && args[0] == Verb;

    /// <summary>Returns the process exit code: 0 done, 1 no job, 2 password unreadable, 3 failed.</summary>
    public static async Task<int> RunAsync(string[] args, TextWriter output)
    {
        var dataDirectory = BackupCommands.DefaultDataDirectory();
        var restoreFolder = RestoreFiles.Folder(dataDirectory);
        var jobPath = Path.Combine(restoreFolder, "job.json");
        var job = RestoreFiles.ReadJson<RestoreJob>(jobPath);
        if (job is null)
        {
            output.WriteLine("No restore job.");
            return 1;
        }
        // The job file is removed before anything else runs, so a helper that crashes or is
        // started again never repeats the same restore.
        File.Delete(jobPath);

        await using var log = new StreamWriter(Path.Combine(restoreFolder, $"restore-{DateTime.Now:yyyyMMdd-HHmmss}.log"))
        { AutoFlush = true };
        string encryptionPassword;
        try
        {
            // The password is unprotected with the same application name and purpose string the
            // portal used; changing either in Protector makes every scheduled job end with exit
            // code 2.
            encryptionPassword = Protector(dataDirectory).Unprotect(job.ProtectedPassword);
        }
        catch (System.Security.Cryptography.CryptographicException exception)
        {
            log.WriteLine($"The password could not be read: {exception.Message}");
            RestoreFiles.WriteJson(Path.Combine(restoreFolder, "result.json"), new RestoreOutcome
            {
                JobId = job.Id,
                Ok = false,
                Error = "The restore helper could not read the backup password. Nothing was changed.",
                StartedUtc = DateTimeOffset.UtcNow,
                FinishedUtc = DateTimeOffset.UtcNow,
                Source = job.Source,
                BackupName = job.BackupName,
                SafetyName = job.SafetyName,
                ByUserId = job.ByUserId,
                ByName = job.ByName,
                RequestedUtc = job.RequestedUtc,
                BackupCreatedUtc = job.BackupCreatedUtc,
                RolledBack = true,
            });
            // No restore step has run at this point, so the outcome written above reports the site
            // unchanged.
            return 2;
        }
        // Only a loopback HealthUrl is trusted: a job file on disk is not a trustworthy command.
        var trustedJob = Uri.TryCreate(job.HealthUrl, UriKind.Absolute, out var healthUri) && healthUri.IsLoopback
            ? job
            : job with { HealthUrl = null };
        var restore = new RestoreHelper(new WindowsRestoreMachine(), TimeProvider.System, log);
        var outcome = await restore.RunAsync(dataDirectory, trustedJob, encryptionPassword, default);
        return outcome.Ok ? 0 : 3;
    }

    /// <summary>The protector for the backup password, on the key ring in the data directory's "keys" folder.</summary>
    public static IDataProtector Protector(string dataDirectory) =>
        DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(dataDirectory, "keys")),
            builder =>
            {
                builder.SetApplicationName("CustomerPortal");
                if (OperatingSystem.IsWindows()) builder.ProtectKeysWithDpapi(protectToLocalMachine: true);
            }).CreateProtector("CustomerPortal.OneClickRestore.v1");
}
