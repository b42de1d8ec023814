/*
 * Gathers everything the status page shows into one StatusDashboard, drawing on the database, the
 * settings rows, the license service, files in the data folder, the local disk and the service
 * probes. BuildAsync first decides whether the database file exists and can be opened. That
 * verdict gates every later database read through its local Part helper, which also turns the
 * expected read failures into entries in a shared problems list. Settings are fetched once as a
 * key/value dictionary and reused by the Setting helper, the offsite backup list and the update
 * check. The filesystem helpers catch their own IO errors and fall back to empty, null or
 * not-found values.
 */
using System.Reflection;
using CustomerPortal.Data;
using CustomerPortal.Services.Backup;
using CustomerPortal.Services.Licensing;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Security;
using CustomerPortal.Services.Updates;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.Security.Cryptography.X509Certificates;

namespace CustomerPortal.Services.ServerStatus;

/// <summary>
/// Collects everything the status page shows into one <see cref="StatusDashboard"/>.
///
/// The database reads are guarded: a read that fails is reported in the list of problems and
/// the rest of the page is still built. Once the database is known to be unreadable, no further
/// database reads are attempted. The live health check only runs when asked for.
/// </summary>
public class StatusDashboardBuilder(AppDbContext db, DataPaths paths, IOptions<PortalOptions> options,
    LicenseService licenses, LearnedOverviewService learned, LanguageSettings languages,
    IServiceStatusProbe services, ILiveHealthProbe health, TimeProvider clock)
{
    /// <summary>The service name of the portal.</summary>
    public const string PortalServiceName = "CustomerPortal";

    /// <summary>The Caddy service, the web server in front of the portal.</summary>
    public const string CaddyServiceName = "CustomerPortalCaddy";

    /// <summary>
    /// Web defaults match property names case-insensitively and use camelCase, so stored setting
    /// JSON reads back whatever casing it was written with.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>Assembly informational version minus the "+commit" build suffix.</summary>
    public static string ProgramVersion() =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0]
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";

    /// <summary>The license key with its middle blanked; short keys are masked completely.</summary>
    public static string? MaskKey(string? key)
    {
        // An empty or missing key yields null, so the page shows no key at all rather than an
        // empty mask.
        if (string.IsNullOrEmpty(key)) return null;
        var clean = LicenseKey.Clean(key);
        // A cleaned 20-character key keeps its first 8 and last 4 characters around an ellipsis. A
        // cleaned 16-character key becomes 16 asterisks.
        return clean.Length > 16 ? clean[..8] + "…" + clean[^4..] : new string('*', clean.Length);
    }

    /// <summary>
    /// With checkLive false the live probe is skipped, so Live stays null and the HTTPS certificate
    /// drops out of the expiry list; every other section is still built.
    /// </summary>
    public async Task<StatusDashboard> BuildAsync(bool checkLive = true, CancellationToken ct = default)
    {
        var opt = options.Value;
        // Filled both by the database check and by the Part helper, in the order the failures
        // occur; the page shows it as is.
        var problems = new List<string>();

        var databasePath = DatabasePath();
        // The size is the main file plus its SQLite write-ahead log, since committed pages can sit
        // in the -wal file; for example, 4 MB plus 1 MB of WAL reports 5 MB. It is null when the
        // main file is absent.
        long? databaseBytes = File.Exists(databasePath) ? new FileInfo(databasePath).Length
            + (File.Exists(databasePath + "-wal") ? new FileInfo(databasePath + "-wal").Length : 0) : null;
        // While this stays null, the database reads below are attempted; once it is set, all of
        // them are skipped.
        string? databaseError = null;
        try
        {
            // A missing file is reported as "no database yet" without trying to connect; an empty
            // path goes straight to the connection test.
            if (!databaseBytes.HasValue && !string.IsNullOrEmpty(databasePath))
                databaseError = "There is no portal database in the data folder yet.";
            else if (!await db.Database.CanConnectAsync(ct)) databaseError = "The database could not be opened.";
        }
        catch (Exception ex) when (ex is SqliteException or UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            // Only these exception types are absorbed: the page shows the generic text and the raw
            // message goes to the problems list. Any other exception leaves BuildAsync.
            databaseError = "The database could not be opened.";
            problems.Add(ex.Message);
        }

        // One read of the page: skipped when the database is broken, reported when it fails.
        async Task<T?> Part<T>(string part, Func<Task<T>> read) where T : class
        {
            // Returning null lets each caller's ?? fallback supply the value for a broken
            // database.
            if (databaseError is not null) return null;
            try
            {
                return await read();
            }
            catch (Exception ex) when (ex is SqliteException or InvalidOperationException or System.Text.Json.JsonException or DbUpdateException)
            {
                // The label tells the reader which section failed, e.g. "counts: …". Exceptions
                // outside the filter, such as cancellation, are not caught here.
                problems.Add(part + ": " + ex.Message);
                return null;
            }
        }

        // Falls back from the stored default language to the normalized configured one, then to
        // "nl".
        var language = await Part("language", () => languages.DefaultAsync(ct)) ?? Languages.Normalize(opt.DefaultLanguage) ?? "nl";
        // Only the listed keys are read, and protected rows are filtered out, so their values
        // never reach the dashboard. When the read is skipped or fails, the empty dictionary makes
        // every later lookup return null.
        var settings = await Part("settings", () => db.Settings.AsNoTracking()
            .Where(s =>
                s.Key.StartsWith("Backup:") ||
                s.Key == "Health:LastReport" ||
                s.Key == "License:Key" ||
                s.Key == "Updates:Enabled" || s.Key == "Updates:State" ||
                s.Key == "SecurityPage:LastSummary")
            .Where(s => !s.IsProtected)
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct))
            ?? new Dictionary<string, string?>();

        // A missing or empty value gives null, and so does malformed JSON, which is swallowed
        // silently rather than added to the problems list.
        T? Setting<T>(string key) where T : class
        {
            try
            {
                var raw = settings.GetValueOrDefault(key);
                return raw is { Length: > 0 } ? System.Text.Json.JsonSerializer.Deserialize<T>(raw, Json) : null;
            }
            catch (System.Text.Json.JsonException) { return null; }
        }

        // Only the staff list gets an empty default; counts and license stay null when their read
        // is skipped or fails.
        var accounts = await Part("accounts", () => StaffAsync(ct)) ?? new List<StaffAccount>();
        var counts = await Part("counts", () => CountsAsync(ct));
        var license = await Part("license", () => LicenseAsync(settings.GetValueOrDefault("License:Key"), ct));
        // The application's own certificates: the Microsoft 365 credential and the signing certificate.
        var graphCertificate = await Part("certificates", async () => new[]
        {
            await db.GraphCredentials.AsNoTracking().Where(c => c.Status == GraphCredentialStatus.Active)
                .Select(c => (DateTimeOffset?)c.NotAfter).FirstOrDefaultAsync(ct),
        });
        // DateTimeOffset? is a value type, and Part requires a reference type, so the date is
        // wrapped in a one-element array. A null array means the read did not happen; a null
        // element means there is no active row.
        var signingCertificate = await Part("certificates", async () => new[]
        {
            await db.SigningCertificates.AsNoTracking().Where(c => c.IsActive)
                .Select(c => (DateTimeOffset?)c.NotAfter).FirstOrDefaultAsync(ct),
        });

        // Live health is only checked when asked for.
        var live = checkLive ? await health.CheckAsync(opt, ct) : null;

        // ── what is coming due — the soonest first ────────────────────────────────────
        var expiries = new List<Expiry>();
        // Each source is added only when it produced a date, so the list can hold anywhere from
        // zero to five entries.
        if (graphCertificate?[0] is { } graph) expiries.Add(new("Microsoft 365 certificate", graph));
        if (signingCertificate?[0] is { } signing) expiries.Add(new("Signing certificate", signing));
        if (InternalCaExpiry() is { } ca) expiries.Add(new("Internal certificate authority (for Caddy)", ca));
        // Without an internal HTTPS port, the probed certificate is taken to be the one on the
        // public address; otherwise it is the portal's internal one.
        if (live?.CertificateNotAfter is { } tls)
            expiries.Add(new(opt.InternalHttpsPort is null ? "HTTPS certificate of the public address" : "Internal HTTPS certificate of the portal", tls));
        // The license's date-only expiry becomes the last tick of that day in UTC, so it sorts
        // after anything else due on the same day.
        if (license?.Expires is { } expires) expiries.Add(new("License", new DateTimeOffset(expires.ToDateTime(TimeOnly.MaxValue), TimeSpan.Zero)));

        // Keys look like "Backup:Status:<destination>", and the suffix becomes the destination
        // name. Rows whose JSON is empty or malformed are dropped, and ordinal sorting keeps the
        // order independent of culture.
        var offsite = settings
            .Where(s => s.Key.StartsWith("Backup:Status:", StringComparison.Ordinal))
            .Select(s => (Destination: s.Key["Backup:Status:".Length..], Stored: Setting<BackupDestinationStatus>(s.Key)))
            .Where(s => s.Stored is not null)
            .Select(s => new OffsiteBackupState(s.Destination, s.Stored!.LastSuccessUtc, s.Stored.LastSuccessFile, s.Stored.LastFailureUtc, s.Stored.LastError))
            .OrderBy(s => s.Destination, StringComparer.Ordinal)
            .ToList();

        // Updates is left null when the database is broken, because the empty settings dictionary
        // would otherwise be evaluated as real state. For SFTP, a host h with no port row and a
        // folder f gives "h:22/f"; with no host row, no server is shown. The SharePoint folder
        // defaults to "Portal-backups", and the expiries are sorted soonest first.
        return new StatusDashboard
        {
            Now = clock.GetUtcNow(),
            Language = language,
            Version = ProgramVersion(),
            RuntimeVersion = UpdateCheck.Runtime().ToString(),
            Updates = databaseError is null
                ? UpdateCheck.Evaluate(UpdateCheck.IsEnabled(settings.GetValueOrDefault("Updates:Enabled")),
                    UpdateCheck.ReadState(settings.GetValueOrDefault("Updates:State")),
                    ProgramVersion(), UpdateCheck.Runtime(), clock.GetUtcNow())
                : null,
            MachineName = Environment.MachineName,
            DataDirectory = paths.DataDirectory,
            ProgramPath = StatusConsole.ShownProgramPath(),
            DatabasePath = databasePath,
            DatabaseBytes = databaseBytes,
            DatabaseError = databaseError,
            PortalService = services.State(PortalServiceName),
            CaddyService = services.State(CaddyServiceName),
            PublicBaseUrl = opt.PublicBaseUrl,
            InternalHttpsPort = opt.InternalHttpsPort,
            ListenAddress = opt.ListenAddress,
            Live = live,
            LastHealthCheck = Setting<HealthReport>("Health:LastReport"),
            Security = SecurityDecisions.ReadSummary(settings.GetValueOrDefault("SecurityPage:LastSummary")),
            BackupFolder = paths.Backups,
            LocalBackups = LocalBackups(),
            OffsiteEnabled = settings.GetValueOrDefault("Backup:Enabled") == "true",
            OffsiteDestinations = settings.GetValueOrDefault("Backup:Destinations"),
            SharePointFolder = settings.GetValueOrDefault("Backup:SharePointLibrary") ?? "Portal-backups",
            SftpServer = settings.GetValueOrDefault("Backup:SftpHost") is { Length: > 0 } host
                ? $"{host}:{settings.GetValueOrDefault("Backup:SftpPort") ?? "22"}/{settings.GetValueOrDefault("Backup:SftpFolder")}" : null,
            Offsite = offsite,
            RestoreTest = Setting<BackupRestoreTest>("Backup:RestoreTest"),
            Staff = accounts,
            Counts = counts,
            License = license,
            Disk = Disk(paths.DataDirectory),
            Expiries = expiries.OrderBy(e => e.At).ToList(),
            Logs = Logs(),
            Problems = problems,
        };
    }

    /// <summary>The database path as EF configured it; portal.db in the data folder when the connection string cannot be read.</summary>
    string DatabasePath()
    {
        // A relative Data Source is resolved against the process's current directory. If the
        // connection string cannot be parsed, the path falls back to portal.db in the data folder.
        try { return Path.GetFullPath(new SqliteConnectionStringBuilder(db.Database.GetConnectionString()!).DataSource); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        { return Path.Combine(paths.DataDirectory, "portal.db"); }
    }

    async Task<List<StaffAccount>> StaffAsync(CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        // The role subquery prefers "Owner" when a user has several roles. Among the other roles
        // the query fixes no order, and a user with no role gets null.
        return (await db.Users.AsNoTracking()
            .Select(u => new { u.DisplayName, u.Email, u.UserName, Role = db.UserRoles.Where(ur => ur.UserId == u.Id).Join(db.Roles, ur => ur.RoleId, r => r.Id, (ur, r) => r.Name).OrderBy(n => n == "Owner" ? 0 : 1).FirstOrDefault(), u.IsPrimaryOwner, u.TwoFactorEnabled, u.IsActive, u.LockoutEnd, u.LastSignInAt })
            .ToListAsync(ct))
            // One row per address; where an address has more than one, the owner's row wins.
            .GroupBy(u => u.Email ?? u.UserName ?? "")
            .Select(g => g.OrderBy(u => u.Role == "Owner" ? 0 : 1).First())
            .Select(u =>
            {
                // A user without an email or a user name gets the empty string as key, so all such
                // users collapse into one row in the grouping above.
                var email = u.Email ?? u.UserName ?? "";
                var owner = u.Role == "Owner";
                // A LockoutEnd in the past counts as not locked out; only a lockout that ends
                // after now is reported.
                var lockedOut = u.LockoutEnd is { } end && end > now;
                return new StaffAccount(u.DisplayName, email, owner, u.IsPrimaryOwner, u.TwoFactorEnabled, u.IsActive, lockedOut, u.LastSignInAt);
            })
            .OrderBy(s => s.IsOwner ? 0 : 1).ThenBy(s => s.Email).ToList();
    }

    async Task<PortalCounts> CountsAsync(CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        // Groups by status and a private flag; a customer without a profile counts as not private.
        var clients = await db.Customers.AsNoTracking()
            .GroupBy(c => new { c.Status, Private = c.Profile != null && c.Profile.LegalForm == LegalForm.PrivateIndividual })
            .Select(g => new { g.Key.Status, g.Key.Private, N = g.Count() })
            .ToListAsync(ct);

        // Counts only active customers. For groups (Active, not private, 5), (Active, private, 2)
        // and (Archived, not private, 3), false gives 5 and true gives 2.
        var clientCount = (bool isPrivate) => clients.Where(c => c.Status == CustomerStatus.Active && c.Private == isPrivate).Sum(c => c.N);

        var mails = await db.EmailOutbox.AsNoTracking()
            .GroupBy(m => m.Status)
            .Select(g => new { g.Key, N = g.Count() })
            .ToListAsync(ct);
        var mailCount = (EmailStatus status) => mails.Where(m => m.Key == status).Sum(m => m.N);

        var recs = await db.DocumentRecognitions.AsNoTracking()
            .GroupBy(r => r.Status)
            .Select(g => new { g.Key, N = g.Count() })
            .ToListAsync(ct);

        // The queries run one after another because a DbContext does not allow concurrent
        // operations. The fourth count adds archived customers to the structure-only ones. Only an
        // invitation that is not redeemed, not revoked and expires after now counts as open.
        return new PortalCounts(
            clientCount(false),
            clientCount(true),
            clients.Where(c => c.Status == CustomerStatus.StructureOnly).Sum(c => c.N),
            clients.Where(c => c.Status is CustomerStatus.StructureOnly or CustomerStatus.Archived).Sum(c => c.N),
            await db.Persons.CountAsync(ct),
            await db.Families.CountAsync(ct),
            await db.Uploads.CountAsync(ct),
            recs.Where(r => r.Key is RecognitionStatus.Waiting or RecognitionStatus.Reading).Sum(r => r.N),
            recs.Where(r => r.Key is RecognitionStatus.Failed or RecognitionStatus.NotRecognised).Sum(r => r.N),
            (await learned.CountsAsync(ct)).Total,
            await db.TrainingDocuments.CountAsync(ct),
            mailCount(EmailStatus.Sent),
            mailCount(EmailStatus.Pending),
            mailCount(EmailStatus.Failed),
            await db.Invitations.CountAsync(
                i => i.RedeemedAt == null && i.RevokedAt == null && i.ExpiresAt > now, ct));
    }

    async Task<LicenseSummary?> LicenseAsync(string? key, CancellationToken ct)
    {
        var state = await licenses.GetAsync(ct);
        // The key shown is masked here; a missing module list becomes an empty one.
        return new LicenseSummary(state.Status, state.License?.LicensedTo, MaskKey(key), state.ActiveCustomers,
            state.MaxCustomers, state.License?.Expires,
            state.License?.Modules?.Select(licenses.ModuleName).ToList() ?? [], state.Problem);
    }

    List<LocalBackup> LocalBackups()
    {
        try
        {
            // A missing backup folder means no local backups rather than an error.
            if (!Directory.Exists(paths.Backups)) return [];
            // Only "daily-*" subfolders count. Each backup takes the time and size of the
            // portal.db inside it, or the folder's own write time and size 0 when that file is
            // absent. ToList runs the lazy enumeration inside the try, so IO errors are still
            // caught. Backups are listed in descending ordinal order of folder name.
            return Directory.EnumerateDirectories(paths.Backups, "daily-*")
                .Select(d => new DirectoryInfo(d))
                .Select(d =>
                {
                    var file = new FileInfo(Path.Combine(d.FullName, "portal.db"));
                    return new LocalBackup(d.FullName,
                        new DateTimeOffset(file.Exists ? file.LastWriteTimeUtc : d.LastWriteTimeUtc, TimeSpan.Zero),
                        file.Exists ? file.Length : 0);
                })
                .OrderByDescending(b => Path.GetFileName(b.Folder), StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    DateTimeOffset? InternalCaExpiry()
    {
        var file = Path.Combine(paths.DataDirectory, "internal-ca.crt");
        try
        {
            if (!File.Exists(file)) return null;
            using var cert = X509CertificateLoader.LoadCertificateFromFile(file);
            // NotAfter is a local time, so it is converted to UTC before being wrapped with a zero
            // offset.
            return new DateTimeOffset(cert.NotAfter.ToUniversalTime());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { return null; }
    }

    static DiskSpace? Disk(string folder)
    {
        try
        {
            // The root of the full path is used, so a relative folder resolves against the current
            // directory first; a drive that is not ready gives null.
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            if (string.IsNullOrEmpty(root)) return null;
            var drive = new DriveInfo(root);
            return drive.IsReady ? new DiskSpace(drive.Name, drive.AvailableFreeSpace, drive.TotalSize) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    List<LogLocation> Logs()
    {
        LogLocation Of(string name, string path)
        {
            try
            {
                // A path counts as present whether it is a file or a folder, but only a file gets
                // a last-write time.
                return new LogLocation(name, path, File.Exists(path) || Directory.Exists(path),
                    File.Exists(path) ? new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero) : null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { return new LogLocation(name, path, false, null); }
        }
        // A fixed list of two entries: the startup error file, then the Caddy log.
        return
        [
            Of("Why the portal did not start", Path.Combine(paths.DataDirectory, "logs", "startup-error.txt")),
            Of("Caddy (the web server in front of the portal)", Path.Combine(paths.DataDirectory, "caddy", "logs", "caddy.log")),
        ];
    }
}
