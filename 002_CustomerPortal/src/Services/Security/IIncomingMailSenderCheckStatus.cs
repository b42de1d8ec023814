/*
 * Reports whether sender checking on incoming mail is on, as true, false or null.
 */
namespace CustomerPortal.Services.Security;

public interface IIncomingMailSenderCheckStatus
{
    Task<bool?> SenderCheckOnAsync(CancellationToken ct = default);
}
