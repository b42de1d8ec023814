using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using CustomerPortal.Services.Persons;
namespace CustomerPortal.Services.Onboarding;
// The intake checklist: documents the case still needs, named before the client ever lands here
// so nobody stares at an empty page wondering what to provide (the white-glove brief). Three
// independent axes feed it and this type joins them: what lives on the case (a category section),
// what they said they have (a declaration), what front-line has reviewed (ChecklistState).
public sealed record BoardMember(Guid? PersonId, string Name, CompanyRole Role, decimal? Share,
    bool IsCompany);
// The structure the client already declared around the company: a holding above it, local
// shareholders beneath it. Fed from whichever steps exist, each optional, so the checklist sharpens
// as the intake moves without a later form changing what earlier uploads now need.
public sealed record KnownStructure(
    string CompanyName,
    bool? HasHolding,
    IReadOnlyList<string> Holdings,
    IReadOnlyList<string> PersonShareholders);
/// <summary>
/// Joins one checklist document with its request, if any, and its review state. People and
/// OwnIdDone default to null and false, so callers that track no identity persons can leave them
/// out.
/// </summary>
public sealed record OnboardingDocumentState(OnboardingDocument Document, DocumentRequest? Request,
    ChecklistState State, bool Recognised, IReadOnlyList<IdentityPerson>? People = null,
    bool OwnIdDone = false);
// One person named in the intake, with how far their Identity is along. The page reads this to show
// who Identity already holds, and to start the later documents once that person is done with it.
public sealed record IdentityPerson(Guid PersonId, string Name, StakeholderState State, bool IsYou)
{
    /// <summary>
    /// Counts on StakeholderState being ordered, so any state at or past IdReceived is done. A new
    /// state added after IdReceived would count as done as well.
    /// </summary>
    public bool Done => State >= StakeholderState.IdReceived;
}
