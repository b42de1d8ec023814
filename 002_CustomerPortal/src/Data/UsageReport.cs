/*
 * One monthly usage report: its source and the figures it held, then the mail to send with
 * recipient, copies, subject and body, and its status, outbox message, sent time and last error.
 */
namespace CustomerPortal.Data;

public class UsageReport
{
    public Guid Id { get; set; }
    public string Month { get; set; } = "";
    public Guid UploadUtc { get; set; }
    public Guid UploadedByUserId { get; set; }
    public int DeveloperInstances { get; set; }
    public int TenantInstances { get; set; }
    public int LicensedDeveloperUsers { get; set; }
    public int LicensedClassicUsers { get; set; }
    public string SourceFile { get; set; } = "";
    /// <summary>
    /// ReportPeriodStart, ReportPeriodEnd and GeneratedAt are strings, so comparing them as dates
    /// needs parsing first; as text, for example, "10" sorts before "9".
    /// </summary>
    public string ReportPeriodStart { get; set; } = "";
    public string ReportPeriodEnd { get; set; } = "";
    public string GeneratedAt { get; set; } = "";
    public Guid? ReplacedByReportId { get; set; }
    public int MaxVisibleDemoDatabases { get; set; }
    public string? ProcessingUnit { get; set; }
    public long ExecutionsTotal { get; set; }
    public long? BatchsTotal { get; set; }

    // The monthly report as the usage reporting queues it.
    public Guid LicenseId { get; set; }
    public Guid InstallationId { get; set; }
    public int PeakTotal { get; set; }
    public int PeakCompanies { get; set; }
    public int PeakPrivate { get; set; }
    public int LastTotal { get; set; }
    public string To { get; set; } = "";
    public string? Copies { get; set; }
    public string Subject { get; set; } = "";
    public string BodyText { get; set; } = "";
    /// <summary>
    /// Status starts at its enum's 0 member on a new report, and SentAt and LastError stay null
    /// until set.
    /// </summary>
    public UsageReportStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public Guid? EmailOutboxMessageId { get; set; }
    public DateTimeOffset? SentAt { get; set; }
    public string? LastError { get; set; }
}
