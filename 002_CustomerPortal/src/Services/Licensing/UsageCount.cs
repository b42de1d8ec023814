namespace CustomerPortal.Services.Licensing;

/// <summary>Usage counted for one month: distinct companies and client logins.</summary>
public sealed record UsageCount(int Companies, int Private) {
    /// <summary>Companies and client logins together.</summary>
    public int Total => Companies + Private;
}
