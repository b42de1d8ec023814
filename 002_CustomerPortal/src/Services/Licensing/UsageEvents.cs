/*
 * Stable event names for usage reporting: a report queued, sent or not sent, and an installation
 * id being created.
 */
namespace CustomerPortal.Services.Licensing;

public static class UsageEvents
{
    public const string ReportQueued = "usage.report_queued";
    public const string ReportSent = "usage.report_sent";
    public const string ReportNotSent = "usage.report_not_sent";
    public const string InstallationIdCreated = "usage.installation_id_created";
}
