namespace CustomerPortal.Services.Licensing;

/// <summary>
/// What the status file and the offline window say about this portal's licence today.
/// </summary>
/// <param name="Level">None, a warning, or restricted.</param>
/// <param name="From">The day the licence stops running, when an entry of the status file says so.</param>
/// <param name="Reason">Why, from the status file.</param>
/// <param name="AdminUnlocked">An unlock code lifted the entry.</param>
public sealed record Restriction(RestrictionLevel Level, DateOnly? From = null, string? Reason = null, bool AdminUnlocked = false)
{
    public static readonly Restriction None = new(RestrictionLevel.None);

    public RestrictionCause Cause { get; init; } = RestrictionCause.StatusFile;

    /// <summary>The offline window, when the licence could not be checked for a while.</summary>
    public OfflineCheck? Offline { get; init; }

    public bool IsRestricted => Level == RestrictionLevel.Restricted;
}
