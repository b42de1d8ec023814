/*
 * Records describing a company tree: each company can name a parent with a share percent, and
 * lists person roles and holding companies.
 */
using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

public record UboRole(Guid PersonId, string Name, CompanyRole Role, decimal? SharePercent, bool IsUbo);

/// <summary>
/// CompanyHolders is null, not an empty list, when omitted.
/// </summary>
public record UboCompany(
    Guid Id,
    string Name,
    LegalForm LegalForm,
    Guid? ParentId,
    decimal? ParentSharePercent,
    IReadOnlyList<UboRole> Roles,
    IReadOnlyList<UboCompanyHolder>? CompanyHolders = null);

public record UboCompanyHolder(Guid CompanyId, decimal? Percent, CompanyRole Role = CompanyRole.CertificateHolder);
