namespace CustomerPortal.Services.Companies;

/// <summary>
/// How a Company-tab field is edited — and how it is compared. Knowing the kind is what
/// lets the form decline the wrong answer.
/// </summary>
public enum CompanyFieldKind
{
    /// <summary>
    /// The kind decides both the editor and how values are compared. Adding a kind needs both.
    /// </summary>
    Text,
    MultiLine,
    Date,
    Bool,
    YesNoUnknown,
    LegalForm,
    Status,
    Advisor,
    Language,
    Country,
    Email,
    Phone,
    Iban,
}
