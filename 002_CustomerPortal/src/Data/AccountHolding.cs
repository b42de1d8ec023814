namespace CustomerPortal.Data;

/// <summary>
/// Who holds an account of an individual.
/// </summary>
public enum AccountHolding
{
    /// <summary>
    /// Own is zero, so an account holding left unset reads as the individual's own account.
    /// </summary>
    Own = 0,
    JointWithPartner = 1,
    Partner = 2,
    JointWithOther = 3,
    Business = 4,
    MinorChild = 5,
}
