using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// One node of the portal's ownership structure: a company or person, the share it holds (null at the
/// top of the tree), whether it is the customer the user is on, whether the user may open it, and the
/// nodes below it.
/// </summary>
public sealed record PortalStructureNode(Guid Id, string Name, decimal? Share, bool IsCurrent, bool MayOpen, List<PortalStructureNode> Below);

/// <summary>
/// The structure tab's ownership tree.
/// </summary>
public class PortalStructure(AppDbContext db, TimeProvider clock)
{
    /// <summary>
    /// Links with one of these roles count as ownership for the structure.
    /// </summary>
    public static readonly CompanyRole[] ViewerRoles = [CompanyRole.Owner, CompanyRole.Shareholder, CompanyRole.Director, CompanyRole.Partner, CompanyRole.LimitedPartner];

    /// <summary>
    /// The tree stops gathering companies at this count.
    /// </summary>
    private const int MaxCompanies = 64;

    /// <summary>
    /// One owner-to-owned edge; a null share means no percentage is known.
    /// </summary>
    private sealed record Link(Guid Owner, Guid Owned, decimal? Share);
}
