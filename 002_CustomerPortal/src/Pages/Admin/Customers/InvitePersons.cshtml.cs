/*
 * Lets a company manager give people portal access to one company, found by Id. Every handler
 * first runs LoadAsync, which returns NotFound or Forbid, or else fills either the stakeholder
 * summary and legal form or the candidate list and the chosen Candidate. The single send passes
 * one person to portalAccess.GrantAsync and re-renders the page with an outcome sentence, an error
 * or the invitation link. The bulk handlers send every ticked person, through GrantAsync or
 * stakeholderIds.InviteAsync, put one summary sentence in TempData and redirect to Details.
 */
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;

namespace CustomerPortal.Pages.Admin.Customers;

// Gives people portal access to the company: either by adding the company to a
// login that exists already, or by sending an invitation to the one that will be made.
[CompanyScope]
public class InvitePersonsModel(
    AppDbContext db,
    PersonAccounts accounts,
    StakeholderIds stakeholderIds,
    PortalAccess portalAccess,
    PortalLinks links,
    IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>
    /// Bound on GET as well as POST, so every handler scopes the customer lookup, the permission
    /// check and the grants to this company.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public Guid Id { get; set; }

    /// <summary>
    /// When set, and the page is not in stakeholder mode, LoadAsync resolves it to Candidate or
    /// answers 404.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public Guid? PersonId { get; set; }

    /// <summary>
    /// True makes LoadAsync load stakeholder data only, so Candidates stays empty and Candidate
    /// stays null.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public bool Stakeholders { get; set; }

    public StakeholderSummary? StakeholderSummary { get; private set; }

    public LegalForm Form { get; private set; }

    public Customer Customer { get; private set; } = null!;

    public List<InviteCandidate> Candidates { get; private set; } = [];

    public InviteCandidate? Candidate { get; private set; }

    [BindProperty]
    public string Email { get; set; } = "";

    [BindProperty]
    public string? Language { get; set; }

    [BindProperty]
    public bool SendEmail { get; set; } = true;

    [BindProperty]
    public bool Contact { get; set; } = true;

    public string? AccessAdded { get; private set; }

    public string? Error { get; private set; }

    // Shown once: the link to copy when email could not be sent, or was not asked for.
    public string? NewInvitationLink { get; private set; }

    public bool InvitationEmailed { get; private set; }

    public List<SelectListItem> LanguageOptions { get; } =
        Languages.All.Select(code => new SelectListItem(Languages.Name(code), code)).ToList();

    public async Task<IActionResult> OnGetAsync()
    {
        var denied = await LoadAsync();
        if (denied is not null) return denied;

        // Prefilled only on GET, so a POST that re-renders keeps what the user typed.
        if (Candidate is not null)
        {
            Email = Candidate.Person.Email;
            Language = PersonAccounts.LanguageFor(Candidate.Person, Customer);
        }
        return Page();
    }

    public async Task<IActionResult> OnPostSendAsync()
    {
        var denied = await LoadAsync();
        if (denied is not null) return denied;
        // A single send needs PersonId, so without it this returns 404.
        if (Candidate is null) return NotFound();

        var result = await portalAccess.GrantAsync(
            Id,
            Candidate.Person.Id,
            Contact,
            CurrentUserId(),
            User.Identity?.Name,
            links.Build(Request),
            Email,
            Language,
            SendEmail,
            HttpContext.RequestAborted);

        if (!result.Succeeded)
        {
            Error = result.Error;
            return Page();
        }

        // Any outcome other than Invited creates no new link, so a sentence reports what happened
        // instead, and the reload refreshes Candidates after the change.
        if (result.Outcome != GrantOutcome.Invited)
        {
            AccessAdded = Outcome(result.Outcome, Candidate.Person.DisplayName);
            await LoadAsync();
            return Page();
        }

        NewInvitationLink = result.Link;
        // True when email was asked for or no link came back. With SendEmail off and a link
        // returned it is false, and the link is shown for copying.
        InvitationEmailed = SendEmail || result.Link is null;
        await LoadAsync();
        return Page();
    }

    // One invitation per ticked person, with the relations checkbox ticked for everyone.
    public async Task<IActionResult> OnPostSendAllAsync(List<Guid> personIds)
    {
        var denied = await LoadAsync();
        if (denied is not null) return denied;

        // Filters the candidate list rather than the posted ids, so unknown ids are dropped and a
        // repeated id yields one grant.
        var wanted = Candidates.Where(c => personIds.Contains(c.Person.Id)).ToList();
        if (wanted.Count == 0)
        {
            Error = L["Tick at least one person."];
            return Page();
        }

        var sent = 0;
        var errors = new List<string>();
        foreach (var candidate in wanted)
        {
            // Grants run one after another with no email or language override and email on. A
            // failure is recorded and the loop goes on.
            var result = await portalAccess.GrantAsync(
                Id,
                candidate.Person.Id,
                true,
                CurrentUserId(),
                User.Identity?.Name,
                links.Build(Request),
                null,
                null,
                true,
                HttpContext.RequestAborted);

            if (result.Succeeded) sent++;
            else errors.Add($"{candidate.Person.DisplayName}: {result.Error}");
        }

        // The count comes first, then each error. For example, 2 sent and 1 failure gives the
        // count sentence followed by "Name: error".
        TempData["Message"] = string.Join(" ", new[] { L["{0} invitation(s) created and being emailed.", sent].Value }.Concat(errors));
        return RedirectToPage("Details", new { Id });
    }

    public async Task<IActionResult> OnPostSendStakeholdersAsync(
        List<Guid> personIds,
        Dictionary<Guid, string?> emails)
    {
        // Set before LoadAsync so the stakeholder branch loads even if the form did not post the
        // flag.
        Stakeholders = true;

        var denied = await LoadAsync();
        if (denied is not null) return denied;

        if (personIds.Count == 0)
        {
            Error = L["Tick at least one person."];
            return Page();
        }

        // Distinct keeps ToDictionary from throwing on a repeated id, and an id with no posted
        // email maps to null.
        var emailsByPerson = personIds.Distinct().ToDictionary(id => id, id => emails.GetValueOrDefault(id));

        var result = await stakeholderIds.InviteAsync(
            Id,
            emailsByPerson,
            CurrentUserId(),
            User.Identity?.Name,
            links.Build(Request));

        var report = new List<string> { L["{0} invitation(s) created and being emailed.", result.Invited].Value };
        if (result.Asked > 0) report.Add(L["{0} person(s) with a login already were asked to upload their ID with it.", result.Asked].Value);

        TempData["Message"] = string.Join(" ", report.Concat(result.Errors));
        return RedirectToPage("Details", new { Id });
    }

    public string StakeholderRoles(StakeholderRow r)
    {
        // Role names depend on the company's legal form, which LoadAsync sets only in stakeholder
        // mode. "UBO" is added untranslated.
        var names = r.Roles.Select(x => (string)L[LegalFormRoles.Name(x, Form)]).ToList();
        if (r.IsUbo) names.Add("UBO");
        if (r.IsPseudoUbo) names.Add(L["Pseudo-UBO"]);
        return string.Join(", ", names);
    }

    public string RoleNames(InviteCandidate c) =>
        c.Roles.Count == 0 ? (string)L["No role, access only"] : string.Join(", ", c.Roles.Select(r => (string)L[EnumNames.Name(r)]));

    /// <summary>
    /// Invited, or any other value, gives an empty string.
    /// </summary>
    private string Outcome(GrantOutcome outcome, string name)
    {
        return outcome switch
        {
            GrantOutcome.AccessAdded => L["{0} already has a login: this company was added to it and they got an email about it.", name],
            GrantOutcome.AlreadyHasAccess => L["{0} already has access to this company.", name],
            GrantOutcome.AlreadyInvited => L["{0} has an open invitation: this company is added to their login when they accept it.", name],
            _ => "",
        };
    }

    /// <summary>
    /// Throws if the name-identifier claim is missing or is not a Guid.
    /// </summary>
    private Guid CurrentUserId() => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    private async Task<IActionResult?> LoadAsync()
    {
        // The existence check comes before the permission check, so an unknown Id gives 404 rather
        // than 403.
        var customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == Id);
        if (customer is null) return NotFound();
        if (!await accounts.MayManageAsync(User, Id)) return Forbid();
        Customer = customer;

        if (Stakeholders)
        {
            StakeholderSummary = await stakeholderIds.SummaryAsync(Id);
            // With no profile row the nullable select yields null, and Form falls back to the
            // default LegalForm value.
            Form = (await db.CompanyProfiles.AsNoTracking().Where(p => p.CustomerId == Id).Select(p => (LegalForm?)p.LegalForm).SingleOrDefaultAsync()).GetValueOrDefault();
            return null;
        }

        Candidates = await accounts.CandidatesAsync(Id);

        if (PersonId is { } id)
        {
            Candidate = await accounts.CandidateAsync(Id, id);
            if (Candidate is null) return NotFound();
        }

        return null;
    }
}
