namespace CustomerPortal.Services.Backup;

/// <summary>Which remote backups to delete after a new one has been uploaded: the newest, the newest hourly copies, then one a day, one a week and one a month of the other backups. Works off names and clocks alone — never asks the drive anything.</summary>
public static class BackupRetentionPolicy
{
    /// <summary>How many hourly backups are kept by default.</summary>
    public const int KeepHourly = 24;

    /// <summary>The backups to keep: the newest one, the newest <paramref name="hourly"/> hourly backups, the newest non-hourly one, and of the non-hourly backups the newest one of each of the newest <paramref name="daily"/> UTC dates, <paramref name="weekly"/> ISO weeks and <paramref name="monthly"/> calendar months. Hourly backups don't count towards those dates, weeks or months.</summary>
    public static HashSet<string> Keep(IEnumerable<RemoteBackup> backups, int daily, int weekly, int monthly, int hourly = KeepHourly)
    {
        // Newest first. Equal times are ordered by name, descending, so the result does not depend
        // on the input order.
        var newestFirst = backups.Where(b => BackupNames.IsBackupName(b.Name))
            .OrderByDescending(b => b.CreatedUtc).ThenByDescending(b => b.Name, StringComparer.Ordinal).ToList();
        var keep = new HashSet<string>(StringComparer.Ordinal);
        if (newestFirst.Count == 0)
            return keep;
        keep.Add(newestFirst[0].Name);                                                      // always keep something recent
        foreach (var hourlyBackup in newestFirst.Where(b => BackupNames.IsHourly(b.Name)).Take(hourly))   // the newest hourly copies, on their own allowance
            keep.Add(hourlyBackup.Name);
        // The daily, weekly and monthly allowances count only the backups that are not hourly copies.
        var regular = newestFirst.Where(b => !BackupNames.IsHourly(b.Name)).ToList();
        if (regular.Count == 0)
            return keep;
        keep.Add(regular[0].Name);                                                          // and the newest of those
        // Periods are taken from the UTC time, so a backup made just after local midnight can
        // still fall on the previous day.
        KeepNewestPer(regular, daily, b => b.CreatedUtc.UtcDateTime.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), keep);
        KeepNewestPer(regular, weekly, b =>
        {
            var utc = b.CreatedUtc.UtcDateTime;
            // The ISO week-based year is used, because early January days can belong to the last
            // week of the year before; a calendar year would split that week in two.
            return $"{System.Globalization.ISOWeek.GetYear(utc)}-W{System.Globalization.ISOWeek.GetWeekOfYear(utc):00}";
        }, keep);
        KeepNewestPer(regular, monthly, b => b.CreatedUtc.UtcDateTime.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture), keep);
        return keep;
    }

    public static List<RemoteBackup> ToDelete(IEnumerable<RemoteBackup> backups, int daily, int weekly, int monthly, int hourly = KeepHourly)
    {
        var list = backups.Where(b => BackupNames.IsBackupName(b.Name)).ToList();
        var keep = Keep(list, daily, weekly, monthly, hourly);
        // Oldest first, so deletions start with the oldest backups.
        return list.Where(b => !keep.Contains(b.Name)).OrderBy(b => b.CreatedUtc).ToList();
    }

    private static void KeepNewestPer(List<RemoteBackup> newestFirst, int periods, Func<RemoteBackup, string> period, HashSet<string> keep)
    {
        var kept = new HashSet<string>(StringComparer.Ordinal);
        foreach (var backup in newestFirst)
        {
            // Once `periods` distinct periods are kept, the walk stops at the first backup of a
            // new period. A count of zero or less keeps nothing here.
            if (kept.Count >= periods && !kept.Contains(period(backup)))
                return;
            // The list is newest first, so the first backup met in each period is that period's
            // newest.
            if (kept.Add(period(backup)))
                keep.Add(backup.Name);
        }
    }
}
