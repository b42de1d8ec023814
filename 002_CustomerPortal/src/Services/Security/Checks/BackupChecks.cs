/*
 * Gathers the backup facts in one reader and turns them into four Backups results: daily off-site,
 * hourly, destination and restore test. BackupFactsReader loads settings, a status per
 * destination, the run state and both restore-test marks into one BackupFacts record, and keeps
 * it. Each check's RunAsync awaits ReadAsync and hands the record to a static Evaluate, which
 * builds one result. Checks that share a reader instance see the same facts and cause only one
 * read.
 */
using CustomerPortal.Services.Backup;
using CustomerPortal.Services.Manual;

namespace CustomerPortal.Services.Security.Checks;

/// <summary>The backup facts, read once: settings, a per-destination status, the run state, the restore test marks.</summary>
public sealed class BackupFactsReader(BackupSettingsStore store, DataPaths paths, SecurityDecisions decisions)
{
    /// <summary>
    /// Null until the first ReadAsync completes, and never reset after that, so this instance keeps
    /// returning the same facts even if the settings change later.
    /// </summary>
    private BackupFacts? _facts;

    public async Task<BackupFacts> ReadAsync(CancellationToken ct)
    {
        if (_facts is not null) return _facts;

        var settings = await store.GetAsync(ct);
        // Status is fetched for both destinations, chosen or not. The ordinal keys must match the
        // strings that Destinations yields, or lookups find nothing.
        var status = new Dictionary<string, BackupDestinationStatus>(StringComparer.Ordinal);
        foreach (var destination in new[] { "SharePoint", "Sftp" })
            status[destination] = await store.GetStatusAsync(destination, ct);

        // Configured needs all three: switched on, configured, and at least one destination. For
        // example, Enabled and IsConfigured both true with neither SharePoint nor SFTP chosen
        // gives false.
        return _facts = new BackupFacts(
            Enabled: settings.Enabled,
            Configured: settings.Enabled && settings.IsConfigured && (settings.UsesSharePoint || settings.UsesSftp),
            HourlyEnabled: settings.HourlyEnabled,
            UsesSharePoint: settings.UsesSharePoint,
            UsesSftp: settings.UsesSftp,
            SftpHost: settings.SftpHost,
            Status: status,
            Run: BackupRunState.Read(paths),
            RestoreTest: await store.GetRestoreTestAsync(ct),
            ManualRestoreTest: await decisions.RestoreTestAsync(ct));
    }
}

public sealed record BackupFacts(
    bool Enabled,
    bool Configured,
    bool HourlyEnabled,
    bool UsesSharePoint,
    bool UsesSftp,
    string? SftpHost,
    IReadOnlyDictionary<string, BackupDestinationStatus> Status,
    BackupRunState Run,
    BackupRestoreTest RestoreTest,
    ManualRestoreTest ManualRestoreTest)
{
    /// <summary>The chosen destinations, by key.</summary>
    public IEnumerable<string> Destinations
    {
        // Yields the keys in a fixed order, SharePoint then Sftp, and yields nothing when neither
        // is chosen. The daily check relies on this order when it picks the first error.
        get
        {
            if (UsesSharePoint) yield return "SharePoint";
            if (UsesSftp) yield return "Sftp";
        }
    }
}

/// <summary>Daily off-site backup: the last successful run, per destination.</summary>
public sealed class DailyBackupCheck(BackupFactsReader backups) : ISecurityCheck
{
    public const string Key = "backup-daily";
    private const string Title = "Daily off-site backup";

    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(
        SecurityCheckContext context, CancellationToken ct) =>
        [Evaluate(await backups.ReadAsync(ct), context.Now)];

    /// <summary>
    /// Line fills in the group, title and links that every result here shares. The branches add
    /// Steps with a with expression.
    /// </summary>
    public static SecurityCheckResult Evaluate(BackupFacts facts, DateTimeOffset now)
    {
        SecurityCheckResult Line(SecurityLevel level, SecurityText status) => new(Key, SecurityGroup.Backups,
            Title, level, status)
        { Page = "/Admin/Backup/Index", PageLabel = "Settings > Back-up", MoreHref = ManualHelpLinks.Href("back-up") };

        if (!facts.Configured)
        {
            return Line(SecurityLevel.Critical,
                    "There is no off-site backup: if this PC breaks or is stolen, the portal's data is lost.")
                with
            {
                Steps = ["Settings > Back-up: choose SharePoint and/or an SFTP server, enter a backup password, switch it on and choose \"Back up now\"."]
            };
        }

        // The check is as old as its least recent successful destination (a destination never ran counts as "never").
        var oldest = facts.Destinations
            .Select(d => facts.Status.GetValueOrDefault(d)?.LastSuccessUtc)
            .Aggregate((DateTimeOffset?)DateTimeOffset.MaxValue,
                (current, next) => current is null || next is null ? null : next < current ? next : current);

        // The fold above becomes null as soon as any chosen destination lacks a status or a
        // success time. For example, SharePoint succeeded yesterday and Sftp never did: oldest is
        // null, and the result is "not succeeded yet". MaxValue survives only when no destination
        // is chosen.
        if (oldest is not { } last || last == DateTimeOffset.MaxValue)
        {
            return Line(SecurityLevel.Critical, "The off-site backup has not succeeded yet.")
                with { Steps = ["Settings > Back-up: choose \"Back up now\" and read the error, if any."] };
        }

        // Measured against the least recent destination, so one destination failing for days turns
        // the whole line Critical even if the other is current.
        if (now - last > BackupSettingsStore.WarnAfter)
        {
            // Takes the first non-empty error in destination order, so a SharePoint error wins
            // over an SFTP one.
            var error = facts.Destinations.Select(d => facts.Status.GetValueOrDefault(d)?.LastError)
                .FirstOrDefault(e => !string.IsNullOrEmpty(e));
            return Line(SecurityLevel.Critical,
                    new SecurityText("The last successful off-site backup was on {0}, more than two days ago.", CheckHelpers.When(last)))
                with
            {
                // Long errors are cut to 200 characters plus an ellipsis. A 250-character error
                // shows its first 200.
                Steps = error is null
                    ? ["Settings > Back-up: choose \"Back up now\" and read the error, if any."]
                    : [new SecurityText("The last error: {0}", error.Length > 200 ? error[..200] + "…" : error),
                       "Settings > Back-up: fix it and choose \"Back up now\"."]
            };
        }

        return Line(SecurityLevel.Ok,
            new SecurityText("The last successful off-site backup was on {0}.", CheckHelpers.When(last)));
    }
}

/// <summary>Hourly backup: whether it is on, and whether the last run succeeded.</summary>
public sealed class HourlyBackupCheck(BackupFactsReader backups) : ISecurityCheck
{
    public const string Key = "backup-hourly";
    private const string Title = "Hourly backup";

    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(
        SecurityCheckContext context, CancellationToken ct) =>
        [Evaluate(await backups.ReadAsync(ct))];

    public static SecurityCheckResult Evaluate(BackupFacts facts)
    {
        // Unknown rather than Critical, because the daily and destination checks already report a
        // missing backup as Critical.
        if (!facts.Configured)
            return new SecurityCheckResult(Key, SecurityGroup.Backups, Title, SecurityLevel.Unknown,
                "Can't be determined: there is no off-site backup yet (see above).");

        if (!facts.HourlyEnabled)
            return new SecurityCheckResult(Key, SecurityGroup.Backups, Title, SecurityLevel.Ok,
                "Off. That is a choice: after a broken PC at most one working day is lost. Switched on (Settings > Back-up), it is at most an hour.");

        // Compared with false so that only a recorded failure warns. Any other value falls through
        // to the Ok branch below.
        if (facts.Run.LastHourlyOk == false)
            return new SecurityCheckResult(Key, SecurityGroup.Backups, Title, SecurityLevel.Warning,
                    new SecurityText("The last hourly backup failed ({0}).",
                        facts.Run.LastHourlyUtc is { } at ? CheckHelpers.When(at) : "?"))
                with
            {
                // The Length > 0 pattern rejects both a null and an empty error, and those get the
                // general step instead.
                Steps = facts.Run.LastHourlyError is { Length: > 0 } error
                    ? [new SecurityText("The last error: {0}", error.Length > 200 ? error[..200] + "…" : error),
                       "Settings > Back-up: fix it; the next hour tries again."]
                    : ["Settings > Back-up: read the error; the next hour tries again."],
                Page = "/Admin/Backup/Index",
                PageLabel = "Settings > Back-up"
            };

        // The wording depends on whether an hourly run time has been recorded yet. The level stays
        // Ok either way.
        return new SecurityCheckResult(Key, SecurityGroup.Backups, Title, SecurityLevel.Ok,
            facts.Run.LastHourlyUtc is { } last
                ? new SecurityText("On, in office hours. The last hourly backup was on {0}.", CheckHelpers.When(last))
                : (SecurityText)"On, in office hours. It runs at the next whole hour when something changed.");
    }
}

/// <summary>Where the encrypted copies go: the chosen destinations, by name.</summary>
public sealed class BackupDestinationCheck(BackupFactsReader backups) : ISecurityCheck
{
    public const string Key = "backup-destination";
    private const string Title = "Off-site destination";

    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(
        SecurityCheckContext context, CancellationToken ct) =>
        [Evaluate(await backups.ReadAsync(ct))];

    public static SecurityCheckResult Evaluate(BackupFacts facts)
    {
        // Here Critical, with steps and a link. The other backup checks give this same
        // unconfigured case Critical, Critical with steps, and Unknown.
        if (!facts.Configured)
            return new SecurityCheckResult(Key, SecurityGroup.Backups, Title, SecurityLevel.Critical,
                "No off-site destination is set: the only copies are on this PC.")
            {
                Steps = ["Settings > Back-up: choose SharePoint (no extra cost with Microsoft 365) or an SFTP server, or both."],
                Page = "/Admin/Backup/Index",
                PageLabel = "Settings > Back-up"
            };

        // The (true, false) case falls to the default SharePoint text. (false, false) cannot reach
        // this switch, because Configured requires a destination. A missing host name shows as
        // "?".
        var where = (facts.UsesSharePoint, facts.UsesSftp) switch
        {
            (true, true) => new SecurityText("Encrypted backups go to two places: SharePoint and the SFTP server {0}.",
                facts.SftpHost ?? "?"),
            (false, true) => new SecurityText("Encrypted backups go to the SFTP server {0}.", facts.SftpHost ?? "?"),
            _ => (SecurityText)"Encrypted backups go to SharePoint."
        };

        return new SecurityCheckResult(Key, SecurityGroup.Backups, Title, SecurityLevel.Ok, where);
    }
}

/// <summary>A backup restored once works: the last restore test, automatic or by hand.</summary>
public sealed class RestoreTestCheck(BackupFactsReader backups) : ISecurityCheck
{
    public const string Key = "restore-test";
    private const string Title = "Restore test";

    /// <summary>How long a restore test counts.</summary>
    public static readonly TimeSpan ValidFor = TimeSpan.FromDays(183);

    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(
        SecurityCheckContext context, CancellationToken ct) =>
        [Evaluate(await backups.ReadAsync(ct), context.Now)];

    public static SecurityCheckResult Evaluate(BackupFacts facts, DateTimeOffset now)
    {
        // The newer of the two marks: the automatic test or the manual one.
        var automatic = facts.RestoreTest is { Ok: true } test ? test.AtUtc : (DateTimeOffset?)null;
        // The manual mark carries only a date, which is taken as midnight UTC on that day.
        var manual = facts.ManualRestoreTest is { } mark
            ? new DateTimeOffset(mark.Date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero)
            : (DateTimeOffset?)null;
        // Max ignores the nulls that remain. It yields null only when neither mark exists. A
        // failed automatic test was already dropped above, so it never counts.
        var last = new[] { automatic, manual }.Where(d => d.HasValue).Max();
        // The window includes its end: a test exactly 183 days old is still Ok, and one at 184
        // days gives Warning.
        if (last is { } at && now - at <= ValidFor)
        {
            // When both marks hold the same instant, at equals automatic and the automatic text
            // wins. Otherwise the manual mark is the one that set at, so reading it here is
            // non-null.
            return new SecurityCheckResult(Key, SecurityGroup.Backups, Title, SecurityLevel.Ok,
                at == automatic
                    ? new SecurityText("A backup was restored as a test on {0} and was complete.", CheckHelpers.Day(at))
                    : new SecurityText("{0} restored a backup as a test on {1}.", facts.ManualRestoreTest!.By, CheckHelpers.Day(facts.ManualRestoreTest.Date)));
        }

        // A mark older than ValidFor still shows its date in the warning. Only the total absence
        // of marks gives the "never" text.
        return new SecurityCheckResult(Key, SecurityGroup.Backups, Title, SecurityLevel.Warning,
            last is { } older
                ? new SecurityText("The last test restore was on {0}, more than six months ago. A backup you never tried may not work when you need it.", CheckHelpers.Day(older))
                : "No backup was ever restored as a test. A backup you never tried may not work when you need it.")
        {
            Steps =
            [
                "Settings > Back-up > \"Test restore\": the portal opens the newest backup with its password and checks it, without changing anything.",
                "Or restore a backup on another PC (docs\\INSTALL.md, section 11) and then tick \"Test restore done\" below, with the date."
            ],
            Page = "/Admin/Backup/Index",
            PageLabel = "Settings > Back-up",
            MoreHref = ManualHelpLinks.Href("noodherstel")
        };
    }
}
