namespace CustomerPortal.Services.Persons;

/// <summary>Why an overview that would otherwise exist isn't there.</summary>
public enum FiscalReason
{
    /// <summary>
    /// NotAPartnerKind is the default value.
    /// </summary>
    NotAPartnerKind,
    NotStarted,
    Ended,
    Married,
    Separated,
    Cohabiting,
    /// <summary>Not married, not together.</summary>
    NoCondition,
    /// <summary>
    /// The reasons that follow are not about the relationship itself but about the person or the
    /// candidates.
    /// </summary>
    NotSameAddress,
    Minor,
    CheckNeeded,
    SpouseComesFirst,
    OtherPartnerComesFirst,
    SeveralCandidates,
}
