using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Kvk.Dataservice;
using CustomerPortal.Services.Onboarding;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.NewCompany;

using KvkDataservice = CustomerPortal.Services.Kvk.Dataservice.KvkDataservice;

/// <summary>Step 2 of the wizard: the people of the company. The role depends on the legal form.</summary>
[AutoInvite]
[CompanyScope]
public class PersonsModel(AppDbContext db, NewCompanyWizard wizard, DocumentRequestService requests,
    IStringLocalizer<SharedResource> L, KvkDataservice dataservice) : PageModel
{
    [BindProperty(SupportsGet = true)]
    public Guid Id { get; set; }

    /// <summary>Search text for filling in a person.</summary>
    [BindProperty(SupportsGet = true)]
    public string? Q { get; set; }

    public Customer? Customer { get; private set; }
    public LegalForm Form { get; private set; }
    public ClientOnboarding? Onboarding { get; private set; }
    public List<WizardPerson> People { get; private set; } = [];

    /// <summary>The people found for the search text, to choose from.</summary>
    public List<(Guid PersonId, string Name, string Detail)> Choices { get; private set; } = [];

    /// <summary>The latest KVK fetch for the company, if any.</summary>
    public KvkDataserviceFetch? KvkFetch { get; private set; }

    /// <summary>The roles the chosen legal form allows, as cards. Contact is not a structure role, so
    /// it is not among them.</summary>
    public List<CompanyRole> Roles { get; private set; } = [];

    /// <summary>The common case, ticked by default when someone is first filled in.</summary>
    public CompanyRole DefaultRole { get; private set; }

    /// <summary>Whether a role's checkbox is ticked for the person being filled in: the default one,
    /// and with a share-capital form additionally the director.</summary>
    public bool Ticked(CompanyRole role)
        => role == DefaultRole || LegalStructureRules.IsCapitalCompany(Form) && role == CompanyRole.Director;

    /// <summary>The people who have access.</summary>
    public List<WizardPerson> AccessPeople => People.Where(p => p.HasAccess).ToList();

    public async Task<IActionResult> OnGetAsync()
    {
        // The search and the KVK fetch are only done for the page view; the posts redirect and
        // never need them.
        if (await LoadAsync() is { } missing) return missing;
        Choices = await wizard.SearchPeopleAsync(Q, HttpContext.RequestAborted);
        KvkFetch = await dataservice.LatestAsync(Id, HttpContext.RequestAborted);
        return Page();
    }

    public async Task<IActionResult> OnPostAddAsync(Guid? personId, string? name, string? email,
        CompanyRole? role, List<CompanyRole>? roles, string? percent, bool contact)
    {
        if (await LoadAsync() is { } missing) return missing;
        if (personId is null && string.IsNullOrWhiteSpace(name))
            return Done(L["Choose a person from the list, or fill in a name."]);
        // Someone who is only noted as a contact needs no structure role.
        var chosen = (roles ?? []).Concat(role is not null ? [(CompanyRole)role] : [])
            .Where(Enum.IsDefined).Distinct().ToList();
        // A contact alone may be saved with no role, but anyone else needs at least one.
        if (chosen.Count == 0 && !contact) return Done(L["Choose a role."]);
        // Runs after the role check, so a missing role is reported before a bad share.
        if (!CompanyGroups.TryParseShare(percent, out var share))
            return Done(L["The share must be a number from 0 to 100, with at most two decimals."]);
        var error = await wizard.AddPersonAsync(Onboarding!, personId, name, email, chosen, share,
            contact, HttpContext.RequestAborted);
        // The wizard's error is passed on as it is; the saved message is only shown when it
        // returned none.
        return Done(error, error is null ? L["Saved."].Value : null);
    }

    /// <summary>Tidies up after a person that is already there: the roles, the share and the email.</summary>
    public async Task<IActionResult> OnPostEditAsync(Guid personId, List<CompanyRole>? roles,
        string? percent, string? email, bool contact)
    {
        if (await LoadAsync() is { } missing) return missing;
        // The person id comes from the form, so it is checked against this company's own people
        // before anything is changed.
        if (People.All(p => p.PersonId != personId)) return NotFound();
        if (!CompanyGroups.TryParseShare(percent, out var share))
            return Done(L["The share must be a number from 0 to 100, with at most two decimals."]);
        // Unlike adding, an edit may leave no role ticked at all, so an empty list passes on to
        // the wizard unchanged.
        var chosen = (roles ?? []).Where(Enum.IsDefined).Distinct().ToList();
        var error = await wizard.EditPersonAsync(Onboarding!, personId, email, chosen, share, contact,
            HttpContext.RequestAborted);
        return Done(error, error is null ? L["Saved."].Value : null);
    }

    /// <summary>Removes one line of a person.</summary>
    public async Task<IActionResult> OnPostRemoveRoleAsync(Guid roleId)
    {
        if (await LoadAsync() is { } missing) return missing;
        // False means the line was not found for this company, which answers not-found.
        return await wizard.RemoveRoleAsync(Id, roleId, HttpContext.RequestAborted)
            ? Done(null, L["Line removed."])
            : NotFound();
    }

    /// <summary>
    /// Every post ends in a redirect back to the people section, so a refresh does not repeat the
    /// post. An error takes precedence over the message and only one of them is stored.
    /// </summary>
    private IActionResult Done(string? error, string? message = null)
    {
        if (error is not null) TempData["Error"] = error;
        else if (message is not null) TempData["Message"] = message;
        return RedirectToPage(null, null, new { id = Id }, "people");
    }

    /// <summary>
    /// Returns null when the page may go on, with every property filled in; otherwise it returns
    /// the response to send instead. Each handler calls this first, so it is also the only access
    /// check.
    /// </summary>
    private async Task<IActionResult?> LoadAsync()
    {
        var customer = await db.Customers.AsNoTracking().Include(c => c.Profile).SingleOrDefaultAsync(c => c.Id == Id);
        // An unknown company and one the viewer may not manage give the same not-found answer.
        if (customer is null || !(await requests.ViewerAsync(User, HttpContext.RequestAborted)).MayManage(customer.AccountManagerId)) return NotFound();
        // Only a company that is still being set up gets the wizard; one that is already a client
        // goes to its own page.
        if (!await wizard.InProgressAsync(customer.Id, HttpContext.RequestAborted))
        {
            TempData["Message"] = L[WizardLinks.ExistingNote].Value;
            return Redirect(WizardLinks.ExistingCompany(Url, NewCompanyWizard.PersonsStep, customer.Id));
        }

        Customer = customer;
        // A company with no profile is treated as an unknown legal form rather than failing.
        Form = customer.Profile?.LegalForm ?? LegalForm.Unknown;
        // Ensured only after the in-progress check, so a company that is already a client never
        // gets an onboarding record from this page.
        Onboarding = await wizard.EnsureAsync(customer.Id, User.Identity?.Name, HttpContext.RequestAborted);
        People = await wizard.PeopleAsync(customer.Id, Onboarding, HttpContext.RequestAborted);
        // Contact is no structure role: it has its own checkbox.
        Roles = LegalStructureRules.ChecklistRoles(Form, customer.StructureKind).Where(r => r != CompanyRole.Contact).ToList();
        DefaultRole = LegalFormRoles.Default(Form);
        // The UBO set is loaded with everything else, so both the badges and the list of UBOs
        // elsewhere depend on this call having run.
        Ubos = await wizard.UbosAsync(customer.Id, HttpContext.RequestAborted);
        return null;
    }

    /// <summary>The name of a role for the legal form.</summary>
    public string RoleName(CompanyRole role) => L[LegalFormRoles.Name(role, Form)];

    /// <summary>Required persons with no one linked yet.</summary>
    public List<PersonNeed> Unmet => ClientKinds.Unmet(
        ClientKinds.RequiredPersons(Form, Customer!.IsZzp, Customer.StructureKind), Links);

    /// <summary>Every linked role as an edge, for `ClientKinds` to match against.</summary>
    public List<(Guid PersonId, CompanyRole Role)> Links =>
        People.SelectMany(p => p.Roles.Select(r => (p.PersonId, r.Role))).ToList();

    /// <summary>People with no email yet: the operator notes them, but nothing can be sent to them.</summary>
    public int WithoutEmail => People.Count(p => string.IsNullOrWhiteSpace(p.Email));

    /// <summary>
    /// Lowers only the first letter, so a role name can sit mid-badge; an empty text is returned as
    /// it is.
    /// </summary>
    private static string Lower(string text) => text.Length == 0 ? text : char.ToLower(text[0]) + text[1..];

    // --- WWFT/CDD: who owns / is the policymaker --------------------------------------------------

    public WizardUbos Ubos { get; private set; } = new(ComplianceRegime.Wwft, [], []);

    /// <summary>The rule currently encoded, said once above the list: the portal decides who
    /// qualifies by the percentages.</summary>
    public string UboExplainer => Ubos.Regime == ComplianceRegime.Amlr
        ? L["The portal determines the UBOs itself from the percentages: 25 % or more (AMLR, from 10 July 2027). Nobody qualifies: the directors are recorded as senior managing officials. For example: a shareholder with exactly 25 % is UBO."]
        : L["The portal determines the UBOs itself from the percentages: more than 25 % (from 10 July 2027: 25 % or more). Nobody qualifies: the directors are pseudo-UBO. For example: a shareholder with 60 % is UBO, one with exactly 25 % is not."];

    /// <summary>What counts about somebody's ownership, as badges on that person's own card.</summary>
    public List<(string Text, string Tone)> UboBadges(Guid personId,
        IEnumerable<(Guid PersonId, CompanyRole Role, decimal? Percent)> roles)
    {
        var badges = new List<(string Text, string Tone)>();
        // Their own line in this company, if they have one: a family role, or owning or holding shares.
        var own = roles.Select(r => r.Role).FirstOrDefault(r => ShareBalance.Family(r, Form) is not null
            || r is CompanyRole.Owner or CompanyRole.Shareholder);
        void Beneficial(UboCandidate u, string via)
        {
            // With a known share the text reads "UBO · 30 % via"; without one it names the route
            // and says the percentage is unknown.
            var text = "UBO · " + (u.Percent is { } p ? CompanyGroups.FormatShare(p) + " " + via : via + " · " + L["percentage unknown"].Value);
            badges.Add((text, u.Percent is null ? "warning" : "primary"));
        }
        // A person may get several badges, one for each candidate line.
        foreach (var u in Ubos.Of(personId))
        {
            // The pseudo case is checked first, so a fallback director gets that badge even if
            // other fields are set.
            if (u.IsPseudo)
                badges.Add((L[ComplianceRegimes.FallbackLabel(Ubos.Regime)].Value + " · " + Lower(RoleName(CompanyRole.Director)), "secondary"));
            else if (u.ShareUnknown)
                badges.Add((L["Possibly UBO"].Value + " · " + L["percentage unknown"].Value, "warning"));
            else if (u.Basis == UboBasis.Ownership)
                Beneficial(u, own != default ? Lower(RoleName(own)) : L["through the structure"].Value);
            else
                badges.Add(("UBO · " + Lower(L[WwftText.Name(u.Basis)].Value) + (u.Percent is { } p ? " " + CompanyGroups.FormatShare(p) : ""), "primary"));
        }
        return badges;
    }

    /// <summary>Qualifying persons who are not among the company's people.</summary>
    public List<(string Name, List<(string Text, string Tone)> Badges)> UbosElsewhere =>
        Ubos.Found.Concat(Ubos.ShareUnknown)
            .Where(u => People.All(p => p.PersonId != u.PersonId))
            .DistinctBy(u => u.PersonId)
            .Select(u => (u.Name, UboBadges(u.PersonId, [])))
            .ToList();
}
