/*
 * Reports whether the process is elevated, and resets two-factor for an email, returning an exit
 * code and its output.
 */
namespace CustomerPortal.Services.ServerStatus;

public interface IStatusActions
{
    bool IsElevated { get; }

    Task<(int Code, string Output)> ResetTwoFactorAsync(string email, CancellationToken ct);
}
