using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Initiates bulk "ask a stakeholder to complete KYC".
///
/// For each supplied PersonId the stakeholder's email is resolved and an
/// invite is sent. The result reports how many persons were invited, how
/// many were asked, and the error messages collected along the way.
/// </summary>
public interface IStakeholderInviteService
{
    /// <summary>
    /// Invites every person id in <paramref name="personIds"/> that resolves to a
    /// non-empty, well-formed email. Persons without an email (or with a
    /// malformed one) are skipped. Per-person failures are captured in
    /// <see cref="StakeholderInviteResult.Errors"/> and never throw — a partial
    /// success is a valid response.
    /// </summary>
    /// <param name="personIds">The distinct person ids to invite. Order is preserved.</param>
    /// <param name="initiatorName">Display name shown in the invite email body (e.g. "Example Ltd").</param>
    /// <param name="cancellationToken">Operation token.</param>
    Task<StakeholderInviteResult> InviteAllAsync(
        IReadOnlyCollection<int> personIds,
        string? initiatorName,
        CancellationToken cancellationToken = default);
}
