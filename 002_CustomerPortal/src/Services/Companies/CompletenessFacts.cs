using CustomerPortal.Data;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// The five facts a company's profile completeness is computed from, together
/// with the legal form of the company.
/// </summary>
public sealed record CompletenessFacts(
    LegalForm LegalForm,
    bool HasCompanyEmail,
    bool HasContactEmail,
    bool HasKvk,
    bool HasPortalAccount,
    bool UbosUndetermined,
    int EmptyBoxes = 0
);
