using System.Globalization;
using CustomerPortal.Data;
using CustomerPortal.Services.SecurityAlerts;
using CustomerPortal.Services.Uploads;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.VirusScan;

/// The outcome of the latest virus scans: when a scan last succeeded, and when and why the scanner last failed to check a file.
public sealed class ScannerStatus
{
    private readonly object _lock = new();

    public DateTimeOffset? LastCleanAt { get; private set; }

    public DateTimeOffset? LastProblemAt { get; private set; }

    public string? LastProblem { get; private set; }

    public void Record(FileScanResult result, DateTimeOffset now)
    {
        // One instance is shared by concurrent scans, so the three properties are changed together
        // under the lock to stay consistent with each other.
        lock (_lock)
        {
            // Only a NotScanned result counts as a problem; Clean and Infected both mean the
            // scanner worked, so they clear the last problem and set the success time.
            if (result.Verdict == ScanVerdict.NotScanned)
            {
                LastProblem = result.Problem;
                LastProblemAt = now;
            }
            else
            {
                LastProblem = null;
                LastProblemAt = null;
                LastCleanAt = now;
            }
        }
    }
}

/// Virus checking of files that customers upload into the portal.
/// A file with a virus is moved to a quarantine folder in the data folder, an audit entry is written, a security alert is raised for the customer's account manager, and the upload is refused with a message. When the scanner cannot check a file, the file is accepted unless refusing is switched on in the settings.
public class UploadScan
{
    public const string VirusFound = "virus_found";
    public const string ScannerDown = "scanner_down";
    /// The setting: refuse a file while the scanner can't check it (off by default).
    public const string RefuseWhenDownKey = "VirusScan:RefuseWhenDown";

    public const string AuditVirusFound = "upload.virus_found";
    public const string AuditSettingsChanged = "virus_scan.settings_changed";

    /// Infected copies are kept this long before they are deleted.
    public const int QuarantineDays = 30;

    private readonly AppDbContext _db;
    private readonly IFileScanner _scanner;
    private readonly ScannerStatus _status;
    private readonly AuditLog _audit;
    private readonly SecurityAlerts.SecurityAlerts _alerts;
    private readonly IOptions<PortalOptions> _options;
    private readonly IWebHostEnvironment _environment;
    private readonly TimeProvider _clock;
    private readonly Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> _L;
    private readonly ILogger<UploadScan> _logger;

    public UploadScan(AppDbContext db, IFileScanner scanner, ScannerStatus status, AuditLog audit,
        SecurityAlerts.SecurityAlerts alerts, IOptions<PortalOptions> options, IWebHostEnvironment environment,
        TimeProvider clock, Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> L, ILogger<UploadScan> logger)
    {
        _db = db;
        _scanner = scanner;
        _status = status;
        _audit = audit;
        _alerts = alerts;
        _options = options;
        _environment = environment;
        _clock = clock;
        _L = L;
        _logger = logger;
    }

    /// How long to wait for the scanner on a file of this size: 2 minutes, plus a minute per 500 MB, up to 30 minutes.
    public static TimeSpan TimeoutFor(long bytes) =>
        TimeSpan.FromMinutes(Math.Min(30, 2 + bytes / (500L * 1024 * 1024)));

    /// The portal's data folder, resolved against the content root.
    private string DataFolder => _options.Value.ResolveDataDirectory(_environment.ContentRootPath);

    /// Where infected files are kept, for inspection.
    public string QuarantineFolder => Path.Combine(DataFolder, "virus-quarantine");

    public string WorkFolder => Path.Combine(DataFolder, "virus-scan");

    /// Where the file of an upload in progress is spooled.
    public string SpoolPath(Guid uploadId) => Path.Combine(DataFolder, "upload-spool", uploadId.ToString("N"));

    /// Deletes the spooled file of an upload.
    public void DeleteSpool(Guid uploadId)
    {
        TryDelete(SpoolPath(uploadId));
    }

    /// Handles a file whose writing was blocked as infected: audit entry, alert and refusal, with nothing to quarantine.
    public Task<ScanCheck> BlockedWriteAsync(ScanSubject subject, CancellationToken ct = default) =>
        InfectedAsync(null, subject, null, ct);

    /// Whether a file is refused while the scanner cannot check it. Default false: the file is accepted.
    public async Task<bool> RefuseWhenDownAsync(CancellationToken ct = default)
    {
        var value = await _db.Settings.AsNoTracking().Where(s => s.Key == RefuseWhenDownKey).Select(s => s.Value).SingleOrDefaultAsync(ct);
        // Anything other than the exact text "true", a missing row included, means the file is
        // accepted.
        return value == "true";
    }

    public async Task SetRefuseWhenDownAsync(bool refuse, Guid userId, CancellationToken ct = default)
    {
        var setting = await _db.Settings.SingleOrDefaultAsync(s => s.Key == RefuseWhenDownKey, ct);
        if (setting is null)
        {
            setting = new Setting { Key = RefuseWhenDownKey };
            _db.Settings.Add(setting);
        }

        // Compared before overwriting, so the audit entry is written only for a real change, while
        // the update time and user are stored on every save.
        var changed = setting.Value != (refuse ? "true" : "false");
        setting.Value = refuse ? "true" : "false";
        setting.UpdatedAt = _clock.GetUtcNow();
        setting.UpdatedByUserId = userId;
        if (changed)
            _audit.Add(AuditSettingsChanged, details: new { refuse });
        await _db.SaveChangesAsync(ct);
    }

    /// Checks one file on the disk. The caller keeps the file himself. When the file comes from a customer (ScanSubject.CustomerId is set), that customer's account manager gets the alert. Use CheckFolderAsync for a folder.
    public async Task<ScanCheck> CheckFileAsync(string path, ScanSubject subject, CancellationToken ct = default)
    {
        // A missing file is given size 0, which still gets the minimum 2-minute timeout; the
        // scanner decides how a missing path turns out.
        var size = File.Exists(path) ? new FileInfo(path).Length : 0;
        var result = await ScanAsync(path, size, ct);
        return result.Verdict switch
        {
            ScanVerdict.Clean => ScanCheck.Ok,
            ScanVerdict.Infected => await InfectedAsync(path, subject, result.Threat, ct),
            _ => await NotScannedAsync(ct)
        };
    }

    /// Checks the files of one upload folder: the folder (or the single file) is scanned once. When the scanner could not check it, the refusal is returned if refusing is switched on. When something was found, each file is scanned on its own and every infected one is quarantined, reported and returned in the set.
    public async Task<BatchScan> CheckFolderAsync(string folder, IReadOnlyList<(string Path, ScanSubject Subject)> files, CancellationToken ct = default)
    {
        if (files.Count == 0)
            return new BatchScan(new HashSet<string>(), null);

        var size = files.Sum(f => File.Exists(f.Path) ? new FileInfo(f.Path).Length : 0);
        // A single file is scanned by its own path so that its result can be reused in the loop
        // below; for several files the folder is scanned once and the summed size sets the
        // timeout.
        var whole = files.Count == 1 ? await ScanAsync(files[0].Path, size, ct) : await ScanAsync(folder, size, ct);

        if (whole.Verdict == ScanVerdict.NotScanned)
        {
            var notScanned = await NotScannedAsync(ct);
            // The batch is refused as a whole only when refusing is switched on; otherwise it
            // passes with an empty infected set.
            return new BatchScan(new HashSet<string>(), notScanned.Allowed ? null : notScanned);
        }
        var infected = new HashSet<string>(StringComparer.Ordinal);
        if (whole.Verdict == ScanVerdict.Clean)
            return new BatchScan(infected, null);

        // Reached only when the whole scan reported something: each file is then scanned on its
        // own to find which ones are infected, so a batch of n files costs up to n+1 scans.
        foreach (var (path, subject) in files)
        {
            var result = files.Count == 1 ? whole : await ScanAsync(path, File.Exists(path) ? new FileInfo(path).Length : 0, ct);
            if (result.Verdict != ScanVerdict.Infected)
                continue;
            infected.Add(path);
            await InfectedAsync(path, subject, result.Threat, ct);
        }
        return new BatchScan(infected, null);
    }

    /// Checks bytes that have not been saved anywhere yet: writes them to a file in the work folder, checks that file and deletes it. When writing is blocked as a virus, the upload is handled as infected.
    public async Task<ScanCheck> CheckBytesAsync(byte[] content, ScanSubject subject, CancellationToken ct = default)
    {
        Directory.CreateDirectory(WorkFolder);
        var path = Path.Combine(WorkFolder, Guid.NewGuid().ToString("N") + SafeExtension(subject.FileName));
        try
        {
            try
            {
                await File.WriteAllBytesAsync(path, content, ct);
            }
            catch (IOException ex) when (FileScanner.IsVirusError(ex))
            {
                return await BlockedWriteAsync(subject, ct);
            }

            return await CheckFileAsync(path, subject, ct);
        }
        finally
        {
            TryDelete(path);
        }
    }

    /// Runs the scanner and records the outcome. When the scanner fails with an IOException, UnauthorizedAccessException or InvalidOperationException, the file counts as not scanned.
    private async Task<FileScanResult> ScanAsync(string path, long size, CancellationToken ct)
    {
        FileScanResult result;
        try
        {
            result = await _scanner.ScanAsync(path, TimeoutFor(size), ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _logger.LogWarning("The virus scan of an upload failed: {Message}", ex.Message);
            // Recording this as "error" lets the status show the scanner as down, so the
            // refuse-when-down setting applies.
            result = FileScanResult.Missing("error");
        }
        _status.Record(result, _clock.GetUtcNow());
        return result;
    }

    /// When the scanner has not checked the files: accepted, unless refusing is switched on — then the upload is refused with a message.
    private async Task<ScanCheck> NotScannedAsync(CancellationToken ct) =>
        await RefuseWhenDownAsync(ct)
            ? new ScanCheck(false, ScannerDown, _L["Files can't be checked for viruses right now, so they are not accepted. Please try again later."])
            : ScanCheck.Ok;

    /// A file with a virus: quarantine (when there is a file), an audit entry, an alert for the account manager, and a refusal for the customer.
    private async Task<ScanCheck> InfectedAsync(string? path, ScanSubject subject, string? threat, CancellationToken ct)
    {
        var quarantined = path is null ? null : Quarantine(path, subject.FileName);
        var fileName = Cut(subject.FileName, 260);
        _audit.Add(AuditVirusFound, subjectCustomerId: subject.CustomerId,
            details: new { from = fileName, subject.Source, threat, quarantined });
        // The audit entry is saved before the alert is raised, so it is kept even if finding the
        // manager or raising the alert fails.
        await _db.SaveChangesAsync(ct);

        // The customer's account manager; without a customer there is no one to notify directly.
        Guid? customerId = subject.CustomerId;
        var company = customerId is null
            ? null
            : await _db.Customers.AsNoTracking().Where(c => c.Id == customerId).Select(c => new { c.DisplayName, c.AccountManagerId }).SingleOrDefaultAsync(ct);
        // The manager is looked up only when there is a customer, and the mail goes out only if
        // that manager is active; otherwise the alert has no direct recipient.
        Guid? managerId = subject.CustomerId.HasValue ? company?.AccountManagerId : null;
        var managerMail = managerId is null
            ? null
            : await _db.AccountManagers.AsNoTracking().Where(m => m.Id == managerId && m.IsActive).Select(m => m.Email).SingleOrDefaultAsync(ct);

        // The customer id is used as the alert key when there is one, and the upload source
        // otherwise.
        await _alerts.RaiseAsync("virus", subject.CustomerId?.ToString() ?? subject.Source,
            "Microsoft Defender found a virus in {0}, sent by {1} (company: {2}; threat: {3}). The file was refused and is in the quarantine folder on the server, not in SharePoint.",
            new[] { fileName, subject.UserName ?? "-", company?.DisplayName ?? "-", threat ?? "-" },
            subject.CustomerId, subject.UserId, managerMail is null ? null : new[] { managerMail }, ct);

        _logger.LogWarning("Virus found in an upload ({Source}): {Threat}", subject.Source, threat);
        return new ScanCheck(false, VirusFound, RefusedMessage);
    }

    public string RefusedMessage => _L["This file was refused."];

    /// Moves an infected file into the quarantine folder and returns its new name; null when there was no file or it could not be moved (then it is deleted).
    private string? Quarantine(string path, string fileName)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            Directory.CreateDirectory(QuarantineFolder);
            var safe = FileChecks.CleanName(fileName) ?? "file";
            // Time stamp plus eight characters of a new Guid keeps names unique within the same
            // second; the original name is shortened to 120 characters to keep the path length
            // bounded.
            var name = $"{_clock.GetUtcNow().UtcDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}-{Guid.NewGuid().ToString("N")[..8]}-{Cut(safe, 120)}.quarantine";
            var target = Path.Combine(QuarantineFolder, name);
            File.Move(path, target);
            return Path.GetFileName(target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("An infected upload could not be moved to quarantine: {Message}", ex.Message);
            TryDelete(path);
            return null;
        }
    }

    /// Removes quarantined copies, leftover scan files and leftover spooled uploads that are older than their storage periods.
    public int PurgeOld()
    {
        var now = _clock.GetUtcNow().UtcDateTime;
        var deleted = 0;
        // Storage periods: 30 days for quarantined copies, 1 day for scan work files and 2 days
        // for spooled uploads.
        foreach (var (folder, max) in new[] { (QuarantineFolder, TimeSpan.FromDays(QuarantineDays)), (WorkFolder, TimeSpan.FromDays(1)), (Path.Combine(DataFolder, "upload-spool"), TimeSpan.FromDays(2)) })
        {
            if (!Directory.Exists(folder))
                continue;
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                // Age is counted from the last write time; a file that cannot be deleted is
                // skipped and not counted.
                if (now - File.GetLastWriteTimeUtc(file) > max && TryDelete(file))
                    deleted++;
            }
        }
        return deleted;
    }

    /// The extension of the file for the temporary file, but only a simple one (ASCII letters and digits).
    private static string SafeExtension(string fileName)
    {
        var extension = FileChecks.Extension(fileName);
        // The extension keeps its leading dot; only 1 to 9 ASCII letters or digits after it are
        // kept, and anything else gives no extension.
        return extension.Length is > 1 and <= 10 && extension[1..].All(char.IsAsciiLetterOrDigit) ? extension : "";
    }

    /// <summary>
    /// Returns true only when a file existed and was deleted; a missing file or a failed delete
    /// gives false and never throws.
    /// </summary>
    private static bool TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                return true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return false;
    }

    /// <summary>
    /// Cuts to the first max characters; shorter values are returned unchanged.
    /// </summary>
    private static string Cut(string value, int max) => value.Length <= max ? value : value[..max];
}
