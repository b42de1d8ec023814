namespace CustomerPortal.Services.Persons;

/// <summary>
/// Where a person stands with the firm itself.
/// </summary>
public enum ClientStatus
{
    /// <summary>
    /// None is the default value.
    /// </summary>
    None,
    Private,
    /// <summary>A private client through the partner.</summary>
    PrivateViaPartner,
    /// <summary>
    /// PrivateAndBusiness is its own member, not a flag combination.
    /// </summary>
    Business,
    PrivateAndBusiness,
    /// <summary>Only for tax returns; counted as private (<see cref="Entrepreneurs.IsPrivate"/>).</summary>
    Tax,
    /// <summary>Business through the partner; counted as business (<see cref="Entrepreneurs.IsBusiness"/>).</summary>
    ViaPartner,
}
