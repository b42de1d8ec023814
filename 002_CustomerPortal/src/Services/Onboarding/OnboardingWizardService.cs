using CustomerPortal.Services.Wwft;
using CustomerPortal.Data;
using CustomerPortal.Services.Persons;

namespace CustomerPortal.Services.Onboarding;

/// <summary>
/// The three wizard steps of the onboarding flow (intake Phase 6).
/// </summary>
public sealed record WizardStep(int Number, string Title, string Explainer, string Icon);

/// <summary>
/// One person on the "Wie zijn bij ons bekend?" step: the contact and members with a
/// portal account, then attached collaborators — the same audiences the request form
/// uses. Roles are the person's roles within the client.
/// </summary>
public sealed record WizardPerson(
    Guid PersonId, string Name, string? Email, bool IsContact,
    List<(Guid PersonId, CompanyRole Role, decimal? SharePercentage)> Roles)
{
    /// <summary>Whether the person has a portal login at all: the contact, or someone
    /// holding a role that grants access.</summary>
    public bool HasAccess => IsContact || CompanyAccessRoles.Any(Roles.Select(r => r.Role));

    /// <summary>The own roles only, without the contact role.</summary>
    public IEnumerable<(Guid PersonId, CompanyRole Role, decimal? SharePercentage)> OwnRoles =>
        Roles.Where(r => r.Role != CompanyRole.Contact);

    /// <summary>The person's share of the company, if known.</summary>
    public decimal? Share => Roles.FirstOrDefault(r => r.SharePercentage != null).SharePercentage;
}

/// <summary>
/// The data for the UBO step: the client's regime, the UBOs already established and
/// the candidates whose share is still unknown.
/// </summary>
public sealed record WizardUbos(
    ComplianceRegime Regime, List<UboCandidate> Found, List<UboCandidate> ShareUnknown)
{
    /// <summary>
    /// Returns every candidate entry for the person from both lists, established first, then
    /// share-unknown. It yields an empty sequence when the person is in neither list, and yields
    /// two entries when the same person appears in both, so callers that expect at most one should
    /// take the first. Matching is on PersonId only, so the regime plays no part here.
    /// </summary>
    public IEnumerable<UboCandidate> Of(Guid personId) =>
        Found.Concat(ShareUnknown).Where(u => u.PersonId == personId);
}

/// <summary>
/// One guarantor proposal from the file review, with the roles extraction sees in the
/// upload (§2.4) — proposal by default, never confirmed without the user.
/// </summary>
public sealed record FilePersonProposal(
    Guid IntakeId, Guid RowId, string Name, CompanyRole? Role, decimal? Share, string? Sources, bool Chosen);
