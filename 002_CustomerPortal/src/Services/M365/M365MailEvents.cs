/*
 * The audit event name for the recent-emails setting being changed.
 */
namespace CustomerPortal.Services.M365;

public static class M365MailEvents
{
    public const string RecentEmailsSettingChanged = "microsoft.recent_emails_setting_changed";
}
