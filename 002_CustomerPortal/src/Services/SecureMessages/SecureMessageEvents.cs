/*
 * Holds the code-check outcomes and the activity log names for secure messages, external contacts
 * and SMS provider settings. Message events use the "securemsg." prefix and external-contact
 * events use "external.". The two provider constants use "settings." and "cmcom." instead, so no
 * single prefix filter catches them all.
 */
namespace CustomerPortal.Services.SecureMessages;

/// <summary>
/// Accepted is member zero, so a default CodeCheck holds Accepted.
/// </summary>
public enum CodeCheck { Accepted, Wrong, Expired, TooManyAttempts }

public static class SecureMessageEvents
{
    public const string Created = "securemsg.created";
    public const string Sent = "securemsg.sent";
    public const string Read = "securemsg.read";
    public const string FileDownloaded = "securemsg.file_downloaded";
    public const string Replied = "securemsg.replied";
    public const string Retracted = "securemsg.retracted";
    public const string Deleted = "securemsg.deleted";
    public const string Reminder = "securemsg.reminder";
    public const string SharedExternally = "securemsg.shared_externally";
    public const string FileRefused = "securemsg.file_refused";
    public const string CodeSent = "securemsg.code_sent";
    public const string CodeCreated = "securemsg.code_created";
    public const string CodeFailed = "securemsg.code_failed";
    public const string CodeAccepted = "securemsg.code_accepted";
    public const string ReplyForwarded = "securemsg.reply_forwarded";
    public const string SettingsChanged = "securemsg.settings_changed";

    public const string ExternalCreated = "external.created";
    public const string ExternalChanged = "external.changed";
    public const string ExternalDeleted = "external.deleted";
    public const string ExternalActivated = "external.activated";
    public const string ExternalInvited = "external.invited";
    public const string ExternalDeactivated = "external.deactivated";
    public const string ExternalLoginSwitchedOff = "external.login_switched_off";
    /// <summary>
    /// This value starts with "settings." rather than "securemsg.", and the test-send event below
    /// uses "cmcom.".
    /// </summary>
    public const string CmSettingsChanged = "settings.cmcom_changed";
    public const string CmTestSent = "cmcom.test_sms";
}
