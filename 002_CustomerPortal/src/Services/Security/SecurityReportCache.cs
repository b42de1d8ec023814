namespace CustomerPortal.Services.Security;

/// <summary>The last report that was built.</summary>
public sealed class SecurityReportCache
{
    /// <summary>
    /// Volatile so the background build and page requests see the latest reference without a lock.
    /// </summary>
    private volatile SecurityReport? last;

    public SecurityReport? Last
    {
        get => last;
        set => last = value;
    }
}
