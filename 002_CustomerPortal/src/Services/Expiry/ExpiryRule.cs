namespace CustomerPortal.Services.Expiry;

/// When a certificate nearing its end is flagged: it warns from WarnDays before the end, is
/// urgent in the last UrgentDays (or the lower half of a shorter warning window), and reminder
/// mails go out at each of the Steps.
public static class ExpiryRule
{
    public const int WarnDays = 60;
    public const int UrgentDays = 14;

    /// <summary>
    /// Ordered from least to most urgent; StepFor relies on this order to take the last match.
    /// </summary>
    public static readonly int[] Steps = [60, 30, 14, 7, 0];
    public static readonly TimeSpan WarnBefore = TimeSpan.FromDays(WarnDays);
    public static readonly TimeSpan UrgentBefore = TimeSpan.FromDays(UrgentDays);

    /// Ok, warning, urgent or expired.
    public static ExpiryLevel Level(DateTimeOffset notAfter, DateTimeOffset now, int warnDays = WarnDays)
    {
        // The end moment itself already counts as expired.
        if (notAfter <= now) return ExpiryLevel.Expired;
        var days = (notAfter - now).TotalDays;
        // Urgent covers at most the lower half of the warning window, so a short window still
        // warns before it turns urgent.
        if (days <= Math.Min(UrgentDays, warnDays / 2.0)) return ExpiryLevel.Urgent;
        // Example: with warnDays 10, urgent starts at 5 days left, not 14.
        if (days <= warnDays) return ExpiryLevel.Warning;
        return ExpiryLevel.Ok;
    }

    /// Whether the warning window has begun.
    public static bool Warns(DateTimeOffset notAfter, DateTimeOffset now, int warnDays = WarnDays)
        => (notAfter - now) <= TimeSpan.FromDays(warnDays);

    /// The most urgent step this certificate has reached, or null before the first.
    public static int? StepFor(DateTimeOffset notAfter, DateTimeOffset now, int warnDays = WarnDays)
    {
        // Fractional days, so 6.5 days left reaches step 7 but not step 0.
        var days = (notAfter - now).TotalDays;
        // Steps beyond the warning window are skipped.
        return Steps.Where(s => s <= warnDays && days <= s).Select(s => (int?)s).LastOrDefault();
    }

    /// Whole days left, rounded up. Never negative.
    public static int DaysLeft(DateTimeOffset notAfter, DateTimeOffset now)
        => Math.Max(0, (int)Math.Ceiling((notAfter - now).TotalDays));

    /// The UTC date, as yyyy-MM-dd.
    public static string Day(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
