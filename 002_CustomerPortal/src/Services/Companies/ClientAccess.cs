namespace CustomerPortal.Services.Companies;

/// <summary>
/// Whether the customer gets to change a corporate record directly.
/// </summary>
public enum ClientAccess
{
    /// <summary>
    /// None is the default, so a record with nothing set lets the customer change nothing.
    /// </summary>
    None,
    Direct,
    Proposal,
    Confirm,
}
