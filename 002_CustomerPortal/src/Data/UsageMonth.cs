/*
 * One month of usage figures, keyed by Month as text, with instance and database counts, first and
 * last report dates, and peak and last totals with their dates.
 */
namespace CustomerPortal.Data;

public class UsageMonth
{
    public Guid Id { get; set; }
    public string Month { get; set; } = "";
    public int DeveloperInstances { get; set; }
    public int TenantInstances { get; set; }
    public int DemoInstances { get; set; }
    /// <summary>
    /// A DateOnly that was never set holds 0001-01-01, not null, so an unset date looks like a
    /// real, very early one.
    /// </summary>
    public DateOnly FirstReportDate { get; set; }
    public int ActiveDeveloperDatabases { get; set; }
    public int ActiveTenantDatabases { get; set; }
    public int ActiveDemoDatabases { get; set; }
    public DateOnly LastReportDate { get; set; }

    // The month's figures as the usage reporting records them.
    public int PeakTotal { get; set; }
    public int PeakCompanies { get; set; }
    public int PeakPrivate { get; set; }
    public DateOnly PeakDate { get; set; }
    public int LastTotal { get; set; }
    public int LastCompanies { get; set; }
    public int LastPrivate { get; set; }
    public DateOnly LastDate { get; set; }
}
