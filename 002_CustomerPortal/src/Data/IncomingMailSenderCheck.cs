namespace CustomerPortal.Data;

/// <summary>
/// The outcome of the sender check on an incoming mail.
/// </summary>
public enum IncomingMailSenderCheck
{
    /// <summary>
    /// NotChecked is zero, so a mail that has not been checked is neither passed nor failed.
    /// </summary>
    NotChecked = 0,
    Passed = 1,
    Failed = 2,
}
