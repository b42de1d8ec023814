/*
 * Serves the admin page for backups: the GET handler loads settings, secret status, job state, the
 * moving package and local drives into properties for the page to render. Each POST handler makes
 * one call to the backup, scheduler or restore service, stores an "Ok" or "Error" message in
 * TempData and redirects back to this page. The next GET then shows fresh state along with that
 * message. The attributes on the class limit the page to users meeting the ManageSystem policy and
 * the recent-authentication check.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using CustomerPortal.Services.Backup;

namespace CustomerPortal.Pages.Admin.Backup;

[Authorize(Policy = AppCapability.ManageSystem)]
[RequireRecentAuth]
public partial class IndexModel(BackupService backup, BackupScheduler scheduler, BackupRestoreService restore) : PageModel
{
    /// <summary>
    /// These properties are filled only by OnGetAsync; POST handlers never read them because each
    /// one ends in a redirect.
    /// </summary>
    public BackupSettings Settings { get; private set; } = default!;
    public BackupSecretsStatus Secrets { get; private set; } = default!;
    public BackupJobState Job { get; private set; } = default!;
    public BackupPackageInfo? Package { get; private set; }
    public List<LocalDrive> Drives { get; private set; } = [];

    public async Task OnGetAsync()
    {
        // The five loads run one after another, and each passes RequestAborted so that a closed
        // request cancels the rest.
        Settings = await backup.GetSettingsAsync(HttpContext.RequestAborted);
        Secrets = await backup.GetSecretsStatusAsync(HttpContext.RequestAborted);
        Job = await backup.GetStateAsync(HttpContext.RequestAborted);
        Package = await backup.GetPackageAsync(HttpContext.RequestAborted);
        Drives = await backup.ListLocalDrivesAsync(HttpContext.RequestAborted);
    }

    public async Task<IActionResult> OnPostSaveAsync(BackupSettings settings)
    {
        // Whatever Id the form posted is replaced with 1 before saving, and all other posted
        // fields are kept as they are.
        await backup.SaveSettingsAsync(settings with { Id = 1 }, HttpContext.RequestAborted);
        await audit.LogAsync("Backup.ChangeSettings", HttpContext.RequestAborted);
        TempData["Ok"] = L["Under these settings, future backups are made and checked."].Value;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostSecretsAsync(string? sftpPassword, string? sftpPrivateKey)
    {
        await backup.SaveSecretsAsync(HttpContext.RequestAborted, sftpPassword: sftpPassword, sftpPrivateKey: sftpPrivateKey);
        // Saving settings, saving secrets, deleting secrets and trusting a host key all log the
        // same action name, and only the host-key entry adds a detail text.
        await audit.LogAsync("Backup.ChangeSettings", HttpContext.RequestAborted);
        TempData["Ok"] = L["The SFTP login is ready for the next backup."].Value;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostBackupNowAsync()
    {
        try
        {
            // Only InvalidOperationException is turned into a page message here; any other
            // exception from the scheduler propagates out of the handler.
            await scheduler.EnqueueManualAsync(HttpContext.RequestAborted);
            TempData["Ok"] = L["The backup has been handed over to the back office. It runs in the background; you can follow it on this page or the Log."].Value;
        }
        catch (InvalidOperationException e)
        {
            TempData["Error"] = BackupError.Localize(e.Message, L);
        }
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeleteSecretsAsync()
    {
        // No password or key is passed; the forgetSftp flag alone drives the deletion.
        await backup.SaveSecretsAsync(HttpContext.RequestAborted, forgetSftp: true);
        await audit.LogAsync("Backup.ChangeSettings", HttpContext.RequestAborted);
        TempData["Ok"] = L["The saved SFTP password and the key {0} have been deleted.", BackupSecretsStatus.SftpPrivateKeyPath].Value;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostTrustHostKeyAsync(string fingerprint)
    {
        // A blank or whitespace fingerprint skips all saving and copying and only sets the error
        // message.
        if (!string.IsNullOrWhiteSpace(fingerprint))
        {
            // The approved fingerprint is saved as the server's trusted one, so the server is held
            // to what the admin approved and not to whatever key the copied file holds.
            var settings = await backup.GetSettingsAsync(HttpContext.RequestAborted);
            // Reading the current settings first and copying them with the with expression changes
            // only the fingerprint field.
            await backup.SaveSettingsAsync(settings with { SftpHostKeyFingerprint = fingerprint }, HttpContext.RequestAborted);
            await backup.CopySecretFileAsync(@"logs\backup-hostkeys.conf", @"certificates\backup-hostkeys.conf", HttpContext.RequestAborted);
            await audit.LogAsync("Backup.ChangeSettings", HttpContext.RequestAborted, $"host key sha256:{fingerprint}");
            TempData["Ok"] = L["The backup server is trusted; every backup checks that it has not changed."].Value;
        }
        else TempData["Error"] = L["The fingerprint of this file is missing, so the connection could not be connected."].Value;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCreateKeyAsync()
    {
        // The value returned by CreateSftpKeyPairAsync fills the {0} placeholder in the message,
        // and any exception becomes an error message instead.
        try { TempData["Ok"] = L["Key pair {0} was made. Its public line is ready to copy below.", await backup.CreateSftpKeyPairAsync(HttpContext.RequestAborted)].Value; }
        catch (Exception e) { TempData["Error"] = BackupError.Localize("Could not be located", L, e.Message); }
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCreatePackageAsync()
    {
        try
        {
            // The returned path is appended after the success text with a single space between
            // them.
            var path = await backup.CreateMovingPackageAsync(Guid.Empty, HttpContext.RequestAborted);
            TempData["Ok"] = L["The moving package has been made and saved. It shows the backup server, the password and a step-by-step plan for the move."].Value + " " + path;
        }
        catch (Exception e) { TempData["Error"] = BackupError.Localize(e.Message, L); }
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRestoreAsync(string name, string? confirm)
    {
        var settings = await backup.GetSettingsAsync(HttpContext.RequestAborted);
        // For example, a DatabaseFile of data\portal.db is joined onto the hosting base path; if
        // DatabaseFile is already rooted, Path.Combine returns it unchanged.
        var target = Path.Combine(HostingBase.Path(""), settings.DatabaseFile);
        // The restore reports success as a bool, and only a true result is audited.
        if (await restore.CopyLocalBackupAsync(name, target, settings.BackupFolder, HttpContext.RequestAborted))
        {
            await audit.LogAsync("Backup.Restore", HttpContext.RequestAborted);
            TempData["Ok"] = L["The database has been put back from the local {0} copy and checked. Possible files with new photos were not put back; if needed, ask IT support to do so.", name].Value;
        }
        else TempData["Error"] = L["The restore point could not be found or the database did not pass the check. The database was put back to where it was."].Value + (restore.LastError is { } why ? " (" + why + ")" : "");
        return RedirectToPage();
    }
}
