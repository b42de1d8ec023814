using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;

/// <summary>The company roles that give a person access through the company.</summary>
public static class CompanyAccessRoles
{
	public static readonly CompanyRole[] All =
	[
		CompanyRole.Owner, CompanyRole.Shareholder, CompanyRole.Director, CompanyRole.Partner,
		CompanyRole.AuthorisedSignatory, CompanyRole.Contact, CompanyRole.Self
	];

	/// <summary>
	/// Linear search is enough for seven roles.
	/// </summary>
	public static bool Gives(CompanyRole role) => Array.IndexOf(All, role) >= 0;

	/// <summary>
	/// An empty sequence gives false: a person with no roles gets no access through the company.
	/// </summary>
	public static bool Any(IEnumerable<CompanyRole> roles) => roles.Any(Gives);
}
