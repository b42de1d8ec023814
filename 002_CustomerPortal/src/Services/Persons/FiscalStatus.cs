using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// A person's partner status together with the reason it is what it is.
/// </summary>
public sealed record FiscalStatus(
    bool IsPartner,
    FiscalReason Reason,
    DateOnly? Since = null,
    CohabitationConditions Condition = CohabitationConditions.None)
{
    /// <summary>
    /// Shared instance for a relation kind that cannot be a partnership; no date or condition is
    /// set.
    /// </summary>
    public static readonly FiscalStatus NotApplicable =
        new(false, FiscalReason.NotAPartnerKind);
}
