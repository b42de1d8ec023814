using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Backup;

/// <summary>File names for backups on a shared drive — stamped with the PC name and the UTC time, so they sort by time and are easy to tell apart.</summary>
public static partial class BackupNames
{
    // The suffixes a name ends with record how the backup was made, so the retention can tell the hourly copies apart from the rest.
    public const string HourlySuffix = "-hourly";
    public const string MoveSuffix = "-move";
    public const string PreRestoreSuffix = "-prerestore";

    /// <summary>portal-backup-DESKTOP01-20260715-181607.cpbak (+ "-hourly", "-move" or "-prerestore" for those purposes). The machine name is cleaned up so it is always a safe file name.</summary>
    public static string For(string machineName, DateTimeOffset utc, string? purpose = null)
    {
        // The cleaned name always fits NamePattern's [A-Za-z0-9-]{1,40}, so every generated name
        // can be parsed back.
        var machine = SafeMachine(machineName);
        // A fixed-width UTC stamp in the invariant culture makes names sort by time, and
        // CreatedFrom reads it back with the same format.
        var stamp = utc.UtcDateTime.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        // Any other purpose, null included, gives no suffix, which marks a regular backup.
        var suffix = purpose switch
        {
            "hourly" => HourlySuffix,
            "move" => MoveSuffix,
            "prerestore" => PreRestoreSuffix,
            _ => ""
        };
        return $"portal-backup-{machine}-{stamp}{suffix}.cpbak";
    }

    /// <summary>Whether <paramref name="name"/> is a backup file name of the portal (see <see cref="For"/>).</summary>
    public static bool IsBackupName(string name) => NamePattern().IsMatch(name);

    /// <summary>Whether <paramref name="name"/> is an hourly copy (see <see cref="For"/>).</summary>
    public static bool IsHourly(string name)
    {
        var match = NamePattern().Match(name);
        // Group 2 is the optional suffix; it is empty for a regular backup.
        return match.Success && match.Groups[2].Value == HourlySuffix;
    }

    /// <summary>Whether <paramref name="name"/> is a pre-restore copy (see <see cref="For"/>).</summary>
    public static bool IsPreRestore(string name)
    {
        var match = NamePattern().Match(name);
        return match.Success && match.Groups[2].Value == PreRestoreSuffix;
    }

    public static string SafeMachine(string machineName)
    {
        // Every character that is not an ASCII letter or digit becomes '-', and dashes at either
        // end are trimmed. For example, "Büro PC" becomes "B-ro-PC".
        var safe = new string(machineName.Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        // A name with nothing usable left becomes "pc". The 40-character cap matches the pattern's
        // {1,40}.
        return safe.Length == 0 ? "pc" : safe[..Math.Min(safe.Length, 40)];
    }

    public static DateTimeOffset? CreatedFrom(string name)
    {
        var match = NamePattern().Match(name);
        // The stamp is read as UTC. A name that does not match, or a stamp that is not a real date
        // and time, gives null.
        return match.Success
            && DateTime.TryParseExact(match.Groups[1].Value, "yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var created)
            ? new DateTimeOffset(created, TimeSpan.Zero)
            : null;
    }

    /// <summary>
    /// The pattern is anchored at both ends. Group 1 is the time stamp and group 2 the purpose
    /// suffix.
    /// </summary>
    [GeneratedRegex($@"^portal-backup-[A-Za-z0-9-]{{1,40}}-(\d{{8}}-\d{{6}})({HourlySuffix}|{MoveSuffix}|{PreRestoreSuffix})?\.cpbak$")]
    private static partial Regex NamePattern();
}
