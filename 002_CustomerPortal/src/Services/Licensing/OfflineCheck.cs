namespace CustomerPortal.Services.Licensing;

/// <summary>
/// How long the licence could not be checked, and what that means.
/// </summary>
/// <param name="Level">A warning after two weeks, restricted after four.</param>
/// <param name="Days">Days since the last good check (or the first failure).</param>
/// <param name="DaysLeft">Days until restricted mode; 0 once restricted.</param>
/// <param name="LastGoodCheckUtc">The last good check, if there was one.</param>
public sealed record OfflineCheck(RestrictionLevel Level, int Days, int DaysLeft, DateTimeOffset? LastGoodCheckUtc)
{
    public bool IsRestricted => Level == RestrictionLevel.Restricted;
}
