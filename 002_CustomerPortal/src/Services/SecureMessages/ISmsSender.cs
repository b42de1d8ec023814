/*
 * Sends one text message to a number with a reference and returns an SmsResult.
 */
namespace CustomerPortal.Services.SecureMessages;

public interface ISmsSender
{
    Task<SmsResult> SendAsync(string to, string text, string reference, CancellationToken ct = default);
}
