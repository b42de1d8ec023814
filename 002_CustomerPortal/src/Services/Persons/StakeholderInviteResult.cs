using System.Collections.Generic;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Outcome of a bulk stakeholder invite: the number of persons invited, the
/// number of persons asked, and the error messages collected while sending.
/// </summary>
public sealed record StakeholderInviteResult(int Invited, int Asked, List<string> Errors);
