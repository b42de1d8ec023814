namespace CustomerPortal.Services.Persons;

/// <summary>
/// What function a person performs in relation to the company — read off the document, not
/// chosen here. Kept apart from <see cref="Data.CompanyPerson"/>.<c>Role</c>, which is free text.
/// </summary>
public enum ExtractRole
{
    /// <summary>
    /// Owner is the default role. Shareholder is last, so adding a member before it shifts its
    /// number.
    /// </summary>
    Owner,
    Director,
    SoleShareholder,
    AuthorisedSignatory,
    SupervisoryDirector,
    Partner,
    LimitedPartner,
    Other,
    Shareholder,
}
