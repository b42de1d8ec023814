using System.Globalization;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Backup;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Backup;

/// <summary>
/// Backup settings, jobs and run buttons.
/// Owners only: the schedule, the destinations and the keep rules decide what is kept
/// and for how long.
///
/// The page is four tabs: on-site folder, SharePoint, SFTP and restore. A link to a
/// destination's list opens its tab; without a tab, the first chosen destination's tab
/// opens.
///
/// Every backup job - scheduled, "Run backup now", and the test restore - runs on the
/// host's background worker. A backup many gigabytes big over a small office connection
/// must never live inside an HTTP request, and it must never start twice at once.
///
/// Every setting that changes is written to the audit log. The backup password is never logged and the
/// connection passwords or keys never leave the protected settings store; their
/// presence is logged, nothing of the values.
/// </summary>
[Authorize(Policy = "Owner")]
public class IndexModel(
    AppDbContext db,
    BackupSettingsStore store,
    OffsiteBackup backup,
    BackupJobs jobs,
    ISftpConnector sftp,
    AuditLog audit,
    MoveService moving,
    MaintenanceState maintenance,
    OneClickRestore restore,
    BackupPasswordReveal reveal,
    IBackupHost host,
    PortalLinks links,
    DataPaths paths,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L)
    : PageModel
{
    /// <summary>The form. <see cref="DestinationKeys"/> lists the kinds whose tabs are switches.</summary>
    [BindProperty]
    public BackupSettingsInput Input { get; set; } = new();

    /// <summary>What is saved now.</summary>
    public BackupSettings Current { get; private set; } = new();

    /// <summary>
    /// Each kind's last push, keyed by <see cref="IBackupDestination.Key"/>. "Last backup"
    /// gets one column per kind that is shown, and each kind's test-restore line is read
    /// from its own tab.
    /// </summary>
    public Dictionary<string, BackupDestinationStatus> Statuses { get; } = new();

    /// <summary>The last restore test - the whole-system check - or null.</summary>
    public BackupRestoreTest? RestoreTest { get; private set; }

    /// <summary>The job running now, by any of its buttons.</summary>
    public BackupJobState Job { get; private set; } = null!;

    /// <summary>When the next scheduled backup runs, in portal time - null when off.</summary>
    public DateTimeOffset? NextRun { get; private set; }

    /// <summary>
    /// When the next hourly backup can run - its window and the rest left - in portal time,
    /// null when hourly backups are off.
    /// </summary>
    public DateTimeOffset? NextHourly { get; private set; }

    /// <summary>What the portal knows of its own last runs, read from its data folder.</summary>
    public BackupRunState RunState { get; private set; } = new();

    /// <summary>Whether a moving package is being made.</summary>
    public MoveInProgress? Move { get; private set; }

    /// <summary>The moving package, once it is done and kept until somebody downloads it.</summary>
    public FileInfo? MovePackage { get; private set; }

    /// <summary>The destination whose backups are listed, or null.</summary>
    public string? Shown { get; private set; }

    /// <summary>The backups at the listed destination.</summary>
    public List<RemoteBackup>? Listed { get; private set; }

    /// <summary>Why the destination's backups could not be listed, or null.</summary>
    public string? ListError { get; private set; }

    // --- the restore tab --------------------------------------------------------

    /// <summary>A fingerprint just read off a server - only ever lives in TempData.</summary>
    [TempData]
    public string? SeenFingerprint { get; set; }

    /// <summary>
    /// The tab to open: <c>local</c>, <c>sharepoint</c>, <c>sftp</c> or <c>restore</c>. A
    /// link to a destination's list opens its tab, <c>restore</c> opens the restore tab,
    /// and the old <c>?show=destination</c> links still work unchanged.
    /// </summary>
    public string? Tab { get; private set; } = "local";

    /// <summary>Whether the backup password is waiting to be shown.</summary>
    public PasswordRevealState? Reveal { get; private set; }

    // --- one-click restore -------------------------------------------------------

    /// <summary>What the last restore did.</summary>
    public RestoreOutcome? LastRestore { get; private set; }

    /// <summary>Why the restore can not start on this computer, or null.</summary>
    public string? RestoreUnavailable { get; private set; }

    /// <summary>Every backup a restore can take, per place.</summary>
    public List<RestorePoint>? Points { get; private set; }

    /// <summary>Why it was not possible to look at a place's backups - a connection broke.</summary>
    public Dictionary<string, string> PointErrors { get; private set; } = [];

    /// <summary>The on-site backup folder: the saved one, or the default on the server's drives.</summary>
    public string LocalFolder { get; private set; } = "";

    /// <summary>The fixed drives seen on the server.</summary>
    public IReadOnlyList<LocalDrive> Drives { get; private set; } = [];

    /// <summary>
    /// The tab a destination's copies belong to - it is a place the person looks for, not
    /// a detail of how the portal tells the places apart.
    /// </summary>
    public static string TabOf(string key) => key switch
    {
        "Sftp" => "sftp",
        "SharePoint" => "sharepoint",
        "Local" => "local",
        _ => "restore",
    };

    /// <summary>
    /// Owner pages are only reached signed in, so the name identifier claim is expected to be a
    /// Guid; otherwise Parse throws.
    /// </summary>
    private Guid UserId => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    /// <summary>How the backups are protected.</summary>
    public BackupSecurity Security { get; private set; } = null!;

    public async Task OnGetAsync(string? show, string? tab, CancellationToken ct)
    {
        // Runs before LoadAsync so the last restore's outcome is already recorded when LastRestore
        // is read.
        await restore.ApplyOutcomeAsync(ct);
        await LoadAsync(ct);
        FillInput();

        // An unknown or missing tab falls back to the first chosen destination, in the order
        // on-site, SharePoint, SFTP, and to on-site when none is chosen.
        Tab = tab is "local" or "sharepoint" or "sftp" or "restore"
            ? tab
            : Current.UsesLocal ? "local" : Current.UsesSharePoint ? "sharepoint" : Current.UsesSftp ? "sftp" : "local";

        if (show == "restore")
        {
            Tab = "restore";
            (Points, PointErrors) = await restore.PointsAsync(ct);
        }
        else if (show is not null)
        {
            var destination = backup.Destination(show);
            if (destination is not null)
            {
                // The destination's own key picks the tab, so the link's spelling of the
                // destination does not have to match a tab name.
                Tab = TabOf(destination.Key);
                Shown = destination.Key;
                try
                {
                    Listed = await destination.ListAsync(Current, ct);
                }
                catch (BackupDestinationException ex)
                {
                    // A destination that can not be reached still shows the page; only the list is
                    // replaced by the reason.
                    ListError = ex.Message;
                }
            }
        }
    }

    // The form's own values, from the saved settings.
    private void FillInput()
    {
        Input = new BackupSettingsInput
        {
            Enabled = Current.Enabled,
            RunAt = Current.RunAt.ToString("HH:mm", CultureInfo.InvariantCulture),
            HourlyEnabled = Current.HourlyEnabled,
            HourlyFrom = Current.HourlyFrom.ToString("HH:mm", CultureInfo.InvariantCulture),
            HourlyUntil = Current.HourlyUntil.ToString("HH:mm", CultureInfo.InvariantCulture),
            Destinations = Current.Destinations,
            DestinationSwitches = true,
            UseLocal = Current.UsesLocal,
            UseSharePoint = Current.UsesSharePoint,
            UseSftp = Current.UsesSftp,
            // The form shows what gets used - the saved folder when there is one, and the
            // default on the server's drives otherwise.
            LocalFolder = this.LocalFolder,
            LocalKeepHourly = Current.LocalKeepHourly,
            LocalKeepDaily = Current.LocalKeepDaily,
            SharePointLibrary = Current.SharePointLibrary,
            SftpHost = Current.SftpHost,
            SftpPort = Current.SftpPort,
            SftpUserName = Current.SftpUserName,
            SftpFolder = Current.SftpFolder,
            SftpHostKeyFingerprint = Current.SftpHostKeyFingerprint,
            KeepDaily = Current.KeepDaily,
            KeepWeekly = Current.KeepWeekly,
            KeepMonthly = Current.KeepMonthly,
        };
    }

    /// <summary>
    /// Make a new backup password, save it, and send each owner an email with a one-time
    /// link to see it.
    /// </summary>
    public async Task<IActionResult> OnPostGeneratePasswordAsync(CancellationToken ct)
    {
        // The new password is saved before the emails go out, so the links always show the
        // password in use.
        var password = BackupPasswords.Generate();
        await store.SetSecretAsync("Backup:Password", password, UserId, ct);
        // Only the fact of the change is logged, never the password itself.
        audit.Add("backup.settings_changed", entity: "Backup", data: new { Changed = new[] { "Backup password" }, anyChange = true });
        await db.SaveChangesAsync(ct);

        // The link is built from this request, so it points back to the host and scheme the owner
        // used.
        var mailed = await reveal.StartAsync(UserId, User.Identity?.Name, links.Build(this.Request, "/Admin/Backup/Password"), ct);
        TempData["Message"] =
            L["A new backup password is made and saved. {0} owner(s) got an email with a link that shows it once. Look at it now and print the recovery sheet.", mailed].Value;
        return RedirectToPage(null, null, "password");
    }

    /// <summary>The owner confirms the password is written down.</summary>
    public async Task<IActionResult> OnPostPasswordSavedAsync(CancellationToken ct)
    {
        if (await reveal.ConfirmSavedAsync(UserId, User.Identity?.Name, ct))
        {
            TempData["Message"] = L["Noted: the backup password is kept safe."].Value;
        }
        return RedirectToPage(null, null, "password");
    }

    /// <summary>
    /// Put a backup back over the portal's own data - on the host's worker, while a page
    /// waits for it (see <see cref="OneClickRestore"/>).
    /// </summary>
    public IActionResult OnPostRestore(string? point)
    {
        // The point is "destination|name"; Split with a limit of 2 keeps any further '|' in the
        // name, which IsBackupName then has to accept or reject.
        var pick = (point ?? "").Split('|', 2);
        if (pick.Length != 2 || backup.Destination(pick[0]) is null || !BackupNames.IsBackupName(pick[1]))
        {
            return BadRequest();
        }

        // And never on a computer the portal's own files can not be put back on (see
        // RestoreUnavailableReason).
        var unavailable = host.RestoreUnavailableReason();
        if (unavailable is not null)
        {
            TempData["Error"] = L[unavailable].Value;
            return RedirectToPage(null, null, new { tab = "restore" }, "where");
        }

        // Taken before the job starts, so the restoring page only shows outcomes from this run or
        // later, never an older one.
        long startedAt = clock.GetUtcNow().ToUnixTimeSeconds();
        if (!jobs.TryStart(BackupJobKind.Restore, UserId, User.Identity?.Name, pick[0], "manual", pick[1]))
        {
            TempData["Error"] = L["A backup job is already running."].Value;
            return RedirectToPage(null, null, new { tab = "restore" }, "where");
        }

        // No TempData message here: the restoring page takes over and reads the job's outcome from
        // the time given.
        return RedirectToPage("/Admin/Backup/Restoring", new { since = startedAt });
    }

    /// <summary>
    /// The owner confirms that only owners and the portal can open the SharePoint library,
    /// or takes that back - noted and logged.
    /// </summary>
    public async Task<IActionResult> OnPostLibraryLockedAsync(bool done, CancellationToken ct)
    {
        await store.SetSharePointLockedAsync(done, UserId, ct);

        var inputs = await store.GetAsync(ct);
        audit.Add("backup.library_permissions_confirmed", entity: "Backup", entityId: inputs.SharePointLibrary,
            data: new { Library = inputs.SharePointLibrary, Confirmed = done });
        await db.SaveChangesAsync(ct);

        TempData["Message"] = done
            ? L["Noted: only owners and the portal can open the library \"{0}\".", inputs.SharePointLibrary].Value
            : L["The warning about the library \"{0}\" shows again.", inputs.SharePointLibrary].Value;
        return RedirectToPage(null, null, new { tab = "sharepoint" }, "where");
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        Current = await store.GetAsync(ct);
        // Security is read alongside the settings so the page shows both from the same load.
        this.Security = await store.GetSecurityAsync(ct);
        foreach (var key in DestinationKeys)
        {
            Statuses[key] = await store.GetStatusAsync(key, ct);
        }

        RestoreTest = await store.GetRestoreTestAsync(ct);
        Job = jobs.State;
        if (Current.Enabled)
        {
            // A missing or malformed stored date counts as no scheduled run yet, rather than
            // failing the page.
            DateOnly? lastScheduled = DateOnly.TryParseExact(
                await store.GetValueAsync("Backup:LastScheduledRun", ct),
                "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var last)
                ? last
                : null;
            NextRun = BackupSchedule.NextRun(clock.GetLocalNow(), Current.RunAt, lastScheduled);
        }
        RunState = BackupRunState.Read(paths);
        // Hourly backups only count while the schedule as a whole is on, so NextHourly stays null
        // when Enabled is off even if hourly is switched on.
        if (Current.Enabled && Current.HourlyEnabled)
        {
            NextHourly = BackupSchedule.NextHourly(clock.GetLocalNow(), Current.HourlyFrom, Current.HourlyUntil, RunState.LastHourlySlot);
        }

        Reveal = await reveal.GetAsync(ct);
        LastRestore = await restore.LastOutcomeAsync(ct);
        RestoreUnavailable = host.RestoreUnavailableReason();
        Drives = host.FixedDrives();
        // The saved folder wins; without one, the default is worked out from the fixed drives
        // found just above, so Drives has to be read first.
        LocalFolder = Current.LocalFolder ?? LocalBackupDestination.DefaultFolder(Drives, paths.DataDirectory);

        Move = maintenance.Current;
        // Only a package made for this move - a stale one from an older, finished move
        // must not be offered as the way out of the current one.
        MovePackage = Move is null
            ? null
            : backup.MovePackage() is { } package && package.LastWriteTimeUtc >= Move.StartedUtc.UtcDateTime.AddMinutes(-1)
                ? package
                : null;
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        if (!ModelState.IsValid)
        {
            await LoadAsync(ct);
            var invalid = this.Request.Form["tab"].ToString();
            // The posted tab stays open
            Tab = invalid is "local" or "sharepoint" or "sftp" or "restore" ? this.Request.Form["tab"].ToString() : Tab;
            return Page();
        }

        await SaveAsync(ct);
        TempData["Message"] = L["Saved."].Value;
        var posted = this.Request.Form["tab"].ToString();
        // An empty posted tab gives no tab in the link, so OnGetAsync picks the tab from the
        // destinations.
        return RedirectToPage(null, new { tab = posted is { Length: > 0 } ? posted : null });
    }

    /// <summary>Save, then check the chosen destination can be reached.</summary>
    public async Task<IActionResult> OnPostTestAsync(string destination, CancellationToken ct)
    {
        if (!ModelState.IsValid)
        {
            await LoadAsync(ct);
            // The page is shown again with the form's errors, on the tab of the destination being
            // tested.
            Tab = TabOf(destination);
            return Page();
        }

        // The test runs against what was just saved, not the form, so the test checks the same
        // settings a backup would use.
        await SaveAsync(ct);
        var saved = await store.GetAsync(ct);

        var target = backup.Destination(destination);
        if (target is null)
        {
            // The settings are already saved at this point even when the destination is unknown.
            return BadRequest();
        }

        try
        {
            // A brand new SFTP server must be checked by hand before the portal trusts it -
            // the fingerprint is read first and shown, nothing about the server is accepted yet
            if (target is SftpBackupDestination
                && saved.SftpComplete
                && SftpHostKeyFingerprints.Normalize(saved.SftpHostKeyFingerprint) is null)
            {
                // Only the host key is read here; no sign-in is tried and nothing is stored until
                // the owner confirms the fingerprint.
                var seen = await sftp.ReadHostKeyAsync(saved.SftpHost.Trim(), saved.SftpPort, ct);
                // The fingerprint goes through TempData to the next page view and is not stored in
                // the settings.
                SeenFingerprint = seen;
                TempData["Message"] =
                    L["The server showed the fingerprint below. Check it with the server's administrator or provider, then select \"Trust this server\"."].Value;
                return RedirectToPage(null, null, new { tab = "sftp" }, "where");
            }

            TempData["Message"] = await target.TestAsync(saved, ct);
        }
        catch (SftpHostKeyMismatchException mismatch)
        {
            // The new fingerprint is shown so the owner can compare it; the stored one is left
            // unchanged.
            SeenFingerprint = mismatch.SeenFingerprint;
            TempData["Error"] = mismatch.Message;
        }
        catch (BackupDestinationException ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToPage(null, null, new { tab = TabOf(target.Key) }, "where");
    }

    /// <summary>
    /// Store the fingerprint the owner confirmed - the trust goes with the server, and a
    /// change in the stored fingerprint is logged.
    /// </summary>
    public async Task<IActionResult> OnPostTrustHostKeyAsync(string? fingerprint, CancellationToken ct)
    {
        // Anything that does not normalise to a SHA-256 fingerprint is refused before the settings
        // are touched.
        var normalized = SftpHostKeyFingerprints.Normalize(fingerprint);
        if (normalized is null)
        {
            TempData["Error"] = L["That is not a SHA-256 fingerprint."].Value;
            return RedirectToPage(null, null, new { tab = "sftp" }, "where");
        }

        var inputs = await store.GetAsync(ct);
        var before = inputs.SftpHostKeyFingerprint;
        inputs.SftpHostKeyFingerprint = normalized;
        await store.SaveAsync(inputs, UserId, ct);

        audit.Add("backup.sftp_hostkey_trusted", entity: "Backup", entityId: inputs.SftpHost,
            data: new { inputs.SftpHost, inputs.SftpPort, Before = before, normalized });
        await db.SaveChangesAsync(ct);

        // The fingerprint shown for checking is cleared once it is trusted.
        SeenFingerprint = null;
        TempData["Message"] = L["The server's fingerprint is confirmed. Select \"Save and test\" again to check the sign-in."].Value;
        return RedirectToPage(null, null, new { tab = "sftp" }, "where");
    }

    /// <summary>
    /// Start a backup now - on the host's worker, not in this request, which returns at
    /// once. The page refreshes while the job runs and shows the result when it is done.
    /// </summary>
    public IActionResult OnPostRun()
    {
        // TryStart refuses while any backup job runs, so a second click can never start a second
        // backup.
        var started = jobs.TryStart(BackupJobKind.Backup, UserId, User.Identity?.Name, null, "manual", null);
        TempData[started ? "Message" : "Error"] = started
            ? L["The backup has started. This page shows its progress."].Value
            : L["A backup job is already running."].Value;
        return RedirectToPage(null, null, "status");
    }

    /// <summary>
    /// Start a restore test now - the newest backup is downloaded, decrypted and checked,
    /// never anywhere near the live data.
    /// </summary>
    public IActionResult OnPostTestRestore(string destination)
    {
        // An unknown destination is refused before a job is started.
        if (backup.Destination(destination) is null)
        {
            return BadRequest();
        }

        var started = jobs.TryStart(BackupJobKind.RestoreTest, UserId, User.Identity?.Name, destination, "manual", null);
        TempData[started ? "Message" : "Error"] = started
            ? L["The restore test has started: the newest backup is downloaded, decrypted and checked. Your live data is not touched."].Value
            : L["A backup job is already running."].Value;
        return RedirectToPage(null, null, new { tab = TabOf(destination) }, "status");
    }

    /// <summary>
    /// Make a moving package: the portal goes into the moving state, and the page shows
    /// the progress. The result is the single file the move is built on.
    /// </summary>
    public async Task<IActionResult> OnPostMoveAsync(CancellationToken ct)
    {
        var settings = await store.GetAsync(ct);
        // Without a password the package could not be encrypted, so the move is refused before the
        // portal enters the moving state.
        if (!settings.HasPassword)
        {
            // The package is encrypted with the backup password, like a backup file.
            TempData["Error"] = L["Set a backup password first (step 1 below): the moving package is encrypted with it."].Value;
            return RedirectToPage(null, null, "move");
        }

        var started = await moving.StartAsync(UserId, User.Identity?.Name, ct);
        TempData[started ? "Message" : "Error"] = started
            ? L["The portal is now in the moving state and the moving package is being made. This page shows its progress."].Value
            : L["A backup job is already running."].Value;
        return RedirectToPage(null, null, "move");
    }

    /// <summary>Call the move off - the portal works as usual on this computer again.</summary>
    public async Task<IActionResult> OnPostCancelMoveAsync(CancellationToken ct)
    {
        TempData["Message"] = await moving.CancelAsync(UserId, ct)
            ? L["The move is cancelled. The portal works as usual on this computer again."].Value
            : L["The portal is not moving."].Value;
        return RedirectToPage(null, null, "move");
    }

    /// <summary>The owner has followed the move through to the end - nothing to show next time.</summary>
    public async Task<IActionResult> OnPostCloseMoveChecklistAsync(CancellationToken ct)
    {
        await moving.CloseChecklistAsync(ct);
        return RedirectToPage("/Admin/Index");
    }

    /// <summary>Give the moving package file, and log the download.</summary>
    public async Task<IActionResult> OnGetMovePackageAsync(CancellationToken ct)
    {
        // The package is offered while it exists, whatever the moving state.
        var package = backup.MovePackage();
        if (package is null)
        {
            return NotFound();
        }

        audit.Add("backup.downloaded", entity: "Backup", entityId: package.Name,
            data: new { Destination = "move", Size = package.Length });
        await db.SaveChangesAsync(ct);

        return File(
            new FileStream(package.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 80 * 1024, FileOptions.SequentialScan),
            "application/octet-stream",
            package.Name);
    }

    /// <summary>
    /// What the job being run on the host is doing now - step, progress and what it last
    /// said - so the page can show what it is waiting for instead of only spinning.
    /// </summary>
    public IActionResult OnGetStatus()
    {
        var state = jobs.State;
        return new JsonResult(new
        {
            running = state.Running,
            step = state.Step,
            ok = state.LastOk,
            message = state.LastMessage,
        });
    }

    /// <summary>
    /// Download a backup from a destination - every kind, through its own
    /// <see cref="IBackupDestination"/> - while signed in as an owner.
    /// </summary>
    public async Task<IActionResult> OnGetDownloadAsync(string destination, string name, CancellationToken ct)
    {
        var target = backup.Destination(destination);
        if (target is null || !BackupNames.IsBackupName(name))
        {
            return NotFound();
        }

        var settings = await store.GetAsync(ct);
        RemoteBackup? found;
        try
        {
            var all = await target.ListAsync(settings, ct);
            // The name is matched against the destination's own list, never used as a path, so
            // only a backup the destination reports can be fetched.
            found = all.FirstOrDefault(b => b.Name == name);
        }
        catch (BackupDestinationException ex)
        {
            TempData["Error"] = ex.Message;
            return RedirectToPage();
        }

        if (found is null)
        {
            return NotFound();
        }

        // The download is first copied to a temporary file in the offsite folder and sent
        // from there: the destination's connection is done before the browser reads, and
        // the temporary file is deleted when the download closes it.
        Directory.CreateDirectory(backup.OffsiteFolder);
        // The name is random per request so two downloads at once never share a file;
        // FileMode.CreateNew throws rather than overwrite one that exists.
        var temporary = Path.Combine(backup.OffsiteFolder, "download-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // The write stream is closed before the file is opened again to read, so the reader
            // sees every byte the destination sent.
            await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await target.DownloadAsync(settings, found, file, ct);
            }
        }
        catch (Exception ex) when (ex is BackupDestinationException or IOException)
        {
            // A half-written temporary file is not left behind
            System.IO.File.Delete(temporary);
            TempData["Error"] = ex.Message;
            return RedirectToPage();
        }
        catch
        {
            System.IO.File.Delete(temporary);
            throw;
        }

        // The download is logged only after the whole file is here, so a broken transfer leaves no
        // audit entry.
        audit.Add("backup.downloaded", entity: "Backup", entityId: name,
            data: new { Destination = target.Key, found.Size });
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch
        {
            System.IO.File.Delete(temporary);
            throw;
        }

        // FileShare.None with DeleteOnClose means nothing else can open the file while it is sent,
        // and the file goes away when the response stream is disposed, whether the browser read it
        // all or broke off.
        var stream = new FileStream(
            temporary, FileMode.Open, FileAccess.Read, FileShare.None,
            bufferSize: 80 * 1024, FileOptions.DeleteOnClose | FileOptions.SequentialScan);
        return File(stream, "application/octet-stream", name);
    }

    /// <summary>The kinds with switches.</summary>
    public static readonly string[] DestinationKeys = ["Local", "SharePoint", "Sftp"];

    private async Task SaveAsync(CancellationToken ct)
    {
        var inputs = await store.GetAsync(ct);
        inputs.Enabled = Input.Enabled;
        inputs.RunAt = TimeOnly.ParseExact(Input.RunAt, "HH:mm", CultureInfo.InvariantCulture);
        inputs.HourlyEnabled = Input.HourlyEnabled;
        inputs.HourlyFrom = TimeOnly.ParseExact(Input.HourlyFrom, "HH:mm", CultureInfo.InvariantCulture);
        inputs.HourlyUntil = TimeOnly.ParseExact(Input.HourlyUntil, "HH:mm", CultureInfo.InvariantCulture);
        // Chosen is worked out from the form's switches.
        inputs.Destinations = Input.Chosen;
        // The folder and the keep rules are only taken from a form that has them.
        if (Input.DestinationSwitches
            || !string.IsNullOrWhiteSpace(Input.LocalFolder))
        {
            // A folder of only spaces is saved as an empty string, not as null.
            inputs.LocalFolder = Input.LocalFolder?.Trim();
            inputs.LocalKeepHourly = Input.LocalKeepHourly;
            inputs.LocalKeepDaily = Input.LocalKeepDaily;
        }
        inputs.SharePointLibrary = Input.SharePointLibrary.Trim();
        inputs.SftpHost = Input.SftpHost;
        inputs.SftpPort = Input.SftpPort;
        inputs.SftpUserName = Input.SftpUserName;
        inputs.SftpFolder = Input.SftpFolder.Trim();
        // A fingerprint that does not normalise is saved as null, which makes the next test read
        // the server's key again.
        inputs.SftpHostKeyFingerprint = SftpHostKeyFingerprints.Normalize(Input.SftpHostKeyFingerprint);
        inputs.KeepDaily = Input.KeepDaily;
        inputs.KeepWeekly = Input.KeepWeekly;
        inputs.KeepMonthly = Input.KeepMonthly;

        // SaveAsync returns the names of the settings that changed; the secret changes are added
        // to this same list so one audit entry covers the save.
        var changed = await store.SaveAsync(inputs, UserId, ct);

        // An empty password or key field means "leave it as it is"
        if (!string.IsNullOrEmpty(Input.NewPassword)
            && await store.SetSecretAsync("Backup:Password", Input.NewPassword, UserId, ct))
        {
            changed.Add("Backup password");

            // A waiting reveal link would show the old password
            await reveal.ClearAsync(ct);
        }

        // Removing wins over anything typed into the secret fields on the same form.
        if (Input.ClearSftpSecrets)
        {
            foreach (var key in new[] { "Backup:SftpPassword", "Backup:SftpPrivateKey", "Backup:SftpPrivateKeyPassphrase" })
            {
                if (await store.SetSecretAsync(key, null, UserId, ct))
                {
                    // Logged as e.g. "SftpPassword removed": only the name of the secret, never
                    // its value.
                    changed.Add(key["Backup:".Length..] + " removed");
                }
            }
        }
        else
        {
            // Each one only changes when something was typed in
            foreach (var (key, value) in new[]
                     {
                         ("Backup:SftpPassword", Input.SftpPassword),
                         ("Backup:SftpPrivateKey", Input.SftpPrivateKey?.Trim()),
                         ("Backup:SftpPrivateKeyPassphrase", Input.SftpPrivateKeyPassphrase),
                     })
            {
                if (!string.IsNullOrEmpty(value) && await store.SetSecretAsync(key, value, UserId, ct))
                {
                    changed.Add(key["Backup:".Length..]);
                }
            }
        }

        // A save that changed nothing writes no audit entry, but SaveChangesAsync still runs for
        // what the store added.
        if (changed.Count > 0)
        {
            audit.Add("backup.settings_changed", entity: "Backup", data: new { Changed = changed });
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Shows a file size in kilobytes or megabytes.</summary>
    public static string Size(long? bytes)
        => bytes is { } n
            ? (n < 1024L * 1024
                ? Math.Max(1, n / 1024).ToString(CultureInfo.CurrentCulture) + " kB"
                : (n / 1024.0 / 1024).ToString("0.0", CultureInfo.CurrentCulture) + " MB")
            : "";
}
