using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Onboarding;
using CustomerPortal.Services.SelfService;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Onboarding;

/// <summary>
/// One client onboarding: who is being guided, the invitation, and the checklist with its deadlines. Reminders and overdue
/// state are settled when the list is read, so what is shown is always current. Managers are bound, as on the customer page.
/// </summary>
[CompanyScope]
public class DetailsModel(AppDbContext db, OnboardingService onboarding, DocumentRequestService requests, PortalLinks links,
    IStringLocalizer<SharedResource> L) : PageModel
{
    private readonly AppDbContext db = db;
    private readonly OnboardingService onboarding = onboarding;
    private readonly DocumentRequestService requests = requests;
    private readonly PortalLinks links = links;
    private readonly IStringLocalizer<SharedResource> L = L;

    [BindProperty(SupportsGet = true)]
    public Guid Id { get; set; }

    public ClientOnboarding Onboarding { get; private set; } = null!;
    public Customer Customer { get; private set; } = null!;
    public CompanyProfile? Profile { get; private set; }
    public Person? Contact { get; private set; }
    public List<OnboardingItem> Checklist { get; private set; } = [];

    /// <summary>Data the client added that the manager has not decided on yet; nothing changes until they approve it.</summary>
    public int PendingProposals { get; private set; }

    /// <summary>Company data the client has confirmed so far, with the label shown for each field.</summary>
    public List<(string Label, string Value)> Agreed { get; private set; } = [];

    /// <summary>The holding KVK from the company data, while it is pending (nothing in the record yet) and applicable.</summary>
    public string? HoldingToAdd { get; private set; }

    /// <summary>Family already linked to the record (people, not pending entries).</summary>
    public int FamilyCount { get; private set; }

    /// <summary>When the next reminder will go out, if one will.</summary>
    public DateTimeOffset? NextReminder { get; private set; }

    /// <summary>Whether the invitation link has been used to open a password.</summary>
    public bool InvitationAccepted { get; private set; }

    [BindProperty]
    public string? InviteName { get; set; }

    [BindProperty]
    public string? InviteEmail { get; set; }

    [BindProperty]
    public string? InviteLanguage { get; set; }

    /// <summary>The invitation that would be sent, while the manager is previewing it; null otherwise.</summary>
    public (string Subject, string Body, string Language, bool Existing)? Preview { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        var missing = await LoadAsync();
        if (missing is not null) return missing;
        InviteName = Onboarding.ContactName;
        InviteEmail = Onboarding.ContactEmail;
        // The customer's preferred language is used when it normalizes to a known one, otherwise
        // the current UI language.
        InviteLanguage = Languages.Normalize(Customer.PreferredLanguage) ?? Languages.Current;
        return Page();
    }

    /// <summary>Show the invitation as the contact would read it, without sending it, so the wording can be checked.</summary>
    public async Task<IActionResult> OnPostPreviewAsync()
    {
        var missing = await LoadAsync();
        if (missing is not null) return missing;
        // The preview checks the input before rendering, so an empty name or a malformed address
        // never reaches the service.
        if (string.IsNullOrWhiteSpace(InviteName) || string.IsNullOrWhiteSpace(InviteEmail)
            || !new EmailAddressAttribute().IsValid(InviteEmail))
        {
            ModelState.AddModelError(string.Empty, L["Fill in a name and a valid email address."]);
            return Page();
        }
        Preview = await onboarding.PreviewAsync(Onboarding, InviteName.Trim(), InviteEmail.Trim(), InviteLanguage,
            links.Build(Request), HttpContext.RequestAborted);
        return Page();
    }

    public async Task<IActionResult> OnPostSendAsync()
    {
        var missing = await LoadAsync();
        if (missing is not null) return missing;
        // If the claim is missing or not a Guid, byPersonId stays Guid.Empty and the invite still
        // goes ahead.
        Guid.TryParse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), out var byPersonId);
        // Empty strings are passed on, so the service's own validation produces the error message
        // here, unlike the preview, which checks first.
        var result = await onboarding.InviteAsync(Onboarding, InviteName ?? "", InviteEmail ?? "", InviteLanguage,
            byPersonId, links.Build(Request), HttpContext.RequestAborted);
        if (result.Error is not null)
        {
            ModelState.AddModelError(string.Empty, result.Error);
            // After a failed send the page state is reloaded, so the data shown reflects anything
            // the failed attempt changed. The result is ignored because the record was found just
            // above.
            await LoadAsync();
            return Page();
        }
        TempData["Message"] = result.NewAccount
            ? L["Invitation sent to {0}. The link works once and expires; the email lists only what is still missing.", InviteEmail ?? ""].Value
            : L["{0} already has an account. They got an email with a link to fill in what is missing.", InviteEmail ?? ""].Value;
        // Redirecting after the post shows the TempData message once, and a refresh will not
        // repeat the action.
        return RedirectToPage(new { id = Id });
    }

    public async Task<IActionResult> OnPostDocumentsAsync()
    {
        var missing = await LoadAsync();
        if (missing is not null) return missing;
        await onboarding.EnsureDocumentsAsync(Onboarding, Customer, links.Build(Request), User.Identity?.Name,
            HttpContext.RequestAborted);
        TempData["Message"] = L["The document checklist is ready."].Value;
        return RedirectToPage(new { id = Id });
    }

    /// <summary>
    /// Complete and stop share one path and differ only in the flag passed to the service.
    /// </summary>
    public Task<IActionResult> OnPostCompleteAsync() => CloseAsync(true);
    public Task<IActionResult> OnPostCancelAsync() => CloseAsync(false);

    private async Task<IActionResult> CloseAsync(bool completed)
    {
        var missing = await LoadAsync();
        if (missing is not null) return missing;
        await onboarding.CloseAsync(Onboarding, completed, User.Identity?.Name, HttpContext.RequestAborted);
        TempData["Message"] = completed ? L["Onboarding completed."].Value : L["Onboarding stopped."].Value;
        return RedirectToPage(new { id = Id });
    }

    private async Task<IActionResult?> LoadAsync()
    {
        // This one is tracked, unlike the other reads, because the service calls below are handed
        // this entity.
        var found = await db.Onboardings.SingleOrDefaultAsync(o => o.Id == Id);
        if (found is null) return NotFound();
        var customer = await db.Customers.AsNoTracking().Include(c => c.AccountManager).SingleAsync(c => c.Id == found.CustomerId);
        // A manager who may not manage this customer gets NotFound, the same as for an unknown id,
        // so the page does not show that the onboarding exists.
        if (!(await requests.ViewerAsync(User, HttpContext.RequestAborted)).MayManage(customer.AccountManagerId)) return NotFound();
        Onboarding = found;
        Customer = customer;
        Profile = await db.CompanyProfiles.AsNoTracking().SingleOrDefaultAsync(p => p.CustomerId == customer.Id);
        Contact = await onboarding.FindExistingPersonAsync(found, null, HttpContext.RequestAborted);
        // The checklist is read through the service, which settles reminders and overdue state as
        // it reads.
        Checklist = await onboarding.ChecklistAsync(found, HttpContext.RequestAborted);
        var proposals = await db.PersonProposals.AsNoTracking().Where(p => p.CustomerId == customer.Id).ToListAsync();
        PendingProposals = proposals.Count(p => p.Status == ProposalStatus.Pending);
        // For each company field, only the most recently reviewed approved company proposal
        // counts. Fields with no such value are dropped, and the shown value is passed through the
        // localizer.
        Agreed = PersonProposals.CompanyFields.Select(f => (f.Label,
                Value: proposals.Where(p => p.Field == f.Field && p.Status == ProposalStatus.Approved
                        && PersonProposals.IsCompanyProposal(p))
                    .OrderByDescending(p => p.ReviewedAt).Select(p => p.NewValue).FirstOrDefault(), f.Field))
            .Where(x => x.Value != null)
            .Select(x => (x.Label, Value: L[PersonProposals.ShowCompanyValue(x.Field, x.Value)].Value))
            .ToList()!;
        // Rejected proposals are skipped and the latest proposed one wins, so a pending value
        // still counts here, unlike in Agreed.
        var holdingKvk = proposals.Where(p => p.Field == "Company.HoldingKvk" && p.Status != ProposalStatus.Rejected)
            .OrderByDescending(p => p.ProposedAt).Select(p => p.NewValue).FirstOrDefault();
        // The holding is offered only when the customer has no parent yet and its legal form calls
        // for a structure. Another customer's profile must not already carry that KVK, so an
        // existing holding is never proposed twice.
        HoldingToAdd = holdingKvk is not null && customer.ParentCustomerId is null
            && ClientKinds.HasStructure(Profile?.LegalForm ?? LegalForm.Unknown, customer.IsZzp)
            && !await db.CompanyProfiles.AnyAsync(p => p.KvkNumber == holdingKvk && p.CustomerId != customer.Id)
                ? holdingKvk : null;
        // A relation counts only while it is neither suppressed nor ended. Which kinds count
        // depends on the direction of the relation: from the contact's side partner, child and other count,
        // from the other side parent, partner and other.
        FamilyCount = Contact is null ? 0 : await db.PersonRelations.AsNoTracking().CountAsync(r => !r.Suppressed
            && r.Until == null && (r.PersonId == Contact.Id && (r.Kind == RelationKind.Partner || r.Kind == RelationKind.ParentOf
                || r.Kind == RelationKind.Other) || r.RelatedPersonId == Contact.Id
                && (r.Kind == RelationKind.ParentOf || r.Kind == RelationKind.Partner || r.Kind == RelationKind.Other)));
        if (found.InvitationId is { } iid)
            InvitationAccepted = await db.Invitations.AnyAsync(i => i.Id == iid && i.RedeemedAt != null);
        // A reminder is only expected while the onboarding is active, has been sent, is still
        // Invited or InProgress, and fewer than two reminders have gone out. It counts from the
        // last reminder, or from the invitation if none went out yet. For example, invited on the
        // 1st with a 7-day interval and no reminder yet gives the 8th.
        if (found.IsActive && found.InvitedAt is { } invited && found.ReminderCount < 2
            && found.Status is OnboardingStatus.Invited or OnboardingStatus.InProgress)
            NextReminder = (found.LastReminderAt ?? invited).AddDays(await onboarding.ReminderDaysAsync(HttpContext.RequestAborted));
        return null;
    }
}
