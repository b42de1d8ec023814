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
    public string ReportPeriodStart { get; set; } = "";
    public string ReportPeriodEnd { get; set; } = "";
    public string GeneratedAt { get; set; } = "";
    public Guid? ReplacedByReportId { get; set; }
    public int MaxVisibleDemoDatabases { get; set; }
    public string? ProcessingUnit { get; set; }
    public long ExecutionsTotal { get; set; }
    public long? BatchsTotal { get; set; }
}
