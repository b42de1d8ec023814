/*
 * Event names for advisor mail: a setting changed, the group name changed, and a test sent.
 */
namespace CustomerPortal.Services.M365;

public static class AdvisorMailEvents
{
    public const string SettingChanged = "microsoft.advisor_mail_setting_changed";
    public const string GroupNameChanged = "microsoft.advisor_mail_group_changed";
    public const string TestSent = "microsoft.advisor_mail_test";
}
