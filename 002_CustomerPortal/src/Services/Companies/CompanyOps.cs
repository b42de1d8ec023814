using CustomerPortal.Data;

namespace CustomerPortal.Services.Companies;

/// <summary>The deletion plan for one company: the company and its roles.</summary>
public sealed record PurgePlan(Guid CompanyId, string Name, List<string> Roles);

/// <summary>A company found in Plus.</summary>
public sealed record PlusFound(string Key, string Name, string Detail, LegalForm Form, bool InDrawing);

/// <summary>
/// One Plus relationship to save: the client of the portal, or a contact of it
/// in a certain role.
/// </summary>
/// <param name="Spot">Where it stands: the client, one of its drawings, or an intermediary's.</param>
/// <param name="At">The drawing's code, where the spot has one.</param>
/// <param name="IsPerson">Whether the picked contact is a person rather than a company.</param>
/// <param name="Pick">The Plus key of the company or the Plus number of the person.</param>
/// <param name="Name">The name of a person.</param>
/// <param name="Kvk">The KvK number of a company.</param>
/// <param name="Form">The legal form.</param>
/// <param name="AsClient">On the client's spot: a client or prospect.</param>
/// <param name="Role">The role held.</param>
/// <param name="AlsoDirector">Whether they are also director.</param>
/// <param name="Percent">An ownership share.</param>
public sealed record PlusInput(
    PlusSpot Spot, string? At, bool IsPerson, string? Pick, string? Name, string? Kvk,
    LegalForm Form, bool? AsClient, CompanyRole Role, bool AlsoDirector, decimal? Percent);
