using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Mvc;

namespace CustomerPortal.Pages.Shared.Components.CompanyPeople;

/// <summary>
/// Builds the people widget for one client company. Every service is injected per request, and the
/// time source is injected so that "current role" checks can be tested against a fixed clock.
/// </summary>
public class CompanyPeopleViewComponent(
    AppDbContext db,
    PersonPhotos photos,
    PersonAccounts personAccounts,
    RememberedDevices remembered,
    StaffScopes scopes,
    TimeProvider clock) : ViewComponent
{
    /// <summary>
    /// The query-string key that carries the person search text, shared with the page that posts
    /// the search.
    /// </summary>
    public const string PersonQueryKey = "personq";
    public const string PickAnchor = "person-pick";

    public const string CountKey = "CompanyPeople.Count";

    /// <summary>
    /// Current and Ubo are stored on each row, so the view does not work them out again.
    /// </summary>
    public record Row(PersonCompanyRole Role, bool Current, bool Ubo, PortalStatus Portal);

    public record Member(
        Person? Person,
        string Name,
        string? Email,
        List<Row> Roles,
        PortalStatus? Portal,
        AppUser? Account,
        Invitation? Invitation);

    public record ViewModel(
        Guid CustomerId,
        string CustomerName,
        LegalForm LegalForm,
        List<Row> Rows,
        Dictionary<Guid, string> Photos,
        List<Ownership.Warning> Warnings,
        decimal TotalShare,
        string? ParentName,
        decimal? ParentShare,
        PersonPickModel? Pick,
        string ReturnUrl,
        List<PersonCompanyRole> DirectorCandidates,
        PersonCompanyRole? AutoDirector,
        List<AccountProposal> Proposals,
        bool MayManageAccounts,
        List<Member> Members,
        List<Invitation> EarlierInvitations,
        bool RememberDeviceAllowed,
        DateTimeOffset Now,
        ClientKind Kind = ClientKind.Other);

    /// <summary>
    /// Total may be larger than the number of entries in Hits.
    /// </summary>
    public record PersonPickModel(
        string Query,
        List<PersonPickHit> Hits,
        int Total,
        string SearchUrl);
}
