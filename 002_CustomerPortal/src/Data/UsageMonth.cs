namespace CustomerPortal.Data;

public class UsageMonth
{
    public Guid Id { get; set; }
    public string Month { get; set; } = "";
    public int DeveloperInstances { get; set; }
    public int TenantInstances { get; set; }
    public int DemoInstances { get; set; }
    public DateOnly FirstReportDate { get; set; }
    public int ActiveDeveloperDatabases { get; set; }
    public int ActiveTenantDatabases { get; set; }
    public int ActiveDemoDatabases { get; set; }
    public DateOnly LastReportDate { get; set; }
}
