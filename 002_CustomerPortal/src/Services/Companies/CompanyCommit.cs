namespace CustomerPortal.Services.Companies;

/// <summary>
/// What Commit tells the page: the audit line to write and the mail to send.
/// </summary>
public sealed record CompanyCommit
{
    public string? AuditEvent        { get; init; }
    public object? AuditDetails      { get; init; }
    public string? NotifySubject     { get; init; }
    /// <summary>
    /// A mail is sent unless a step turns this off.
    /// </summary>
    public bool Notify               { get; init; } = true;
}
