/*
 * Runs the invitation step of the new-company wizard. The GET handler and the Send and Later posts
 * first call LoadAsync, which checks that the caller may manage the customer and that the wizard
 * is still in progress, and then builds the invite lines from the access candidates. GET shows
 * those lines and, when the card's person can be invited, a preview of their e-mail. Send invites
 * the card's person through the onboarding service and grants access to each other chosen person,
 * while Later invites nobody. Both posts then prefill the Wwft, try to finish it, mark step 5
 * reached and redirect to the customer's details with TempData messages.
 */
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Onboarding;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.NewCompany;

/// <summary>A line of the invitation step: a person and who is able to invite them from here.</summary>
public sealed record InviteLine(Guid Id, string? Name, string? Email, InviteKind Kind,
    IReadOnlyList<CompanyRole> Roles, string? Login, bool HasAccessHere, bool Invited, bool CanInvite,
    string? Why);

[CompanyScope]
public class InviteModel(AppDbContext db, NewCompanyWizard wizard, OnboardingService onboarding,
    DocumentRequestService requests, PortalLinks links, PortalAccess access, WwftService wwft,
    IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>
    /// Bound on GET as well as POST, so the customer id from the query reaches every handler, and
    /// all loading and redirects key on it.
    /// </summary>
    [BindProperty(SupportsGet = true)] public Guid Id { get; set; }

    public Customer? Customer { get; private set; }
    public ClientOnboarding? Onboarding { get; private set; }
    public List<(string Name, string Rule)> Missing { get; private set; } = [];

    /// <summary>The e-mail that would go out to the first person, in the customer's preferred language.</summary>
    public (string Subject, string Body, string Language, bool Existing)? Preview { get; private set; }

    /// <summary>
    /// Rebuilt by every LoadAsync. The send handler picks only from this list, so a post acts only
    /// on people the server itself judges invitable, whatever ids the form sends.
    /// </summary>
    public List<InviteLine> Lines { get; private set; } = [];

    /// <summary>Why no invitation can be sent at all, if one cannot.</summary>
    public string? CannotInvite { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        // LoadAsync returns an action only when the page must not render: customer not found, not
        // manageable, or already a client.
        if (await LoadAsync() is { } failed) { return failed; }

        var primary = Lines.FirstOrDefault(l => l.Kind == InviteKind.Primary);
        // No preview without an invitable card line that has an e-mail. For an inactive customer
        // the card line has CanInvite false, so Preview stays null.
        if (primary is { CanInvite: true, Email: { } email })
        {
            Preview = await onboarding.PreviewAsync(
                Onboarding!, primary.Name, email, Customer!.PreferredLanguage,
                links.Build(Request), HttpContext.RequestAborted);
        }

        return Page();
    }

    /// <summary>
    /// Sends the chosen people their e-mail. The first one becomes the contact person and gets
    /// the response portal; everyone coming in later gets access to this company beside their
    /// own.
    /// </summary>
    public async Task<IActionResult> OnPostSendAsync(List<Guid> invite)
    {
        if (await LoadAsync() is { } failed) { return failed; }

        var ct = HttpContext.RequestAborted;
        var baseUrl = links.Build(Request);
        var letter = Onboarding!;
        // The parse result is not checked; me is passed on as the inviting user either way.
        var claim = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        Guid.TryParse(claim, out var me);

        // only the people who can really receive it, and the one on the card first
        var chosen = Lines.Where(l => l.CanInvite && invite.Contains(l.Id)).ToList();
        // The ticked card line becomes the contact person. If it was not ticked and invitations
        // are allowed, the first ticked contact with an e-mail takes its place, so ticking only a
        // second director still yields a contact person. With nothing suitable ticked, primary is
        // null and everyone goes through GrantAsync.
        var primary = chosen.FirstOrDefault(l => l.Kind == InviteKind.Primary) ??
                      (CannotInvite is null ? chosen.FirstOrDefault(l => l.Kind == InviteKind.Contact && l.Email is not null) : null);

        var errors = new List<string>();
        var invited = new List<string>();
        var added = new List<string>();

        // Runs once per post, before any invitation and however many people were chosen.
        await wizard.PrefillWwftAsync(Id, User.Identity?.Name, ct);

        foreach (var line in chosen)
        {
            if (line == primary)
            {
                // The contact person and documents are set up before InviteAsync; if the invite
                // then fails, they stay in place and only an error line is added.
                await wizard.SetContactAsync(letter, line.Id, ct);
                await onboarding.EnsureDocumentsAsync(letter, Customer!, baseUrl, User.Identity?.Name, ct);

                var result = await onboarding.InviteAsync(
                    letter, line.Name, line.Email!, Customer!.PreferredLanguage, me, baseUrl, ct);

                if (result.Error is not null) { errors.Add($"{line.Name}: {result.Error}"); continue; }

                (result.NewAccount || line.HasAccessHere ? invited : added).Add(line.Name!);
                continue;
            }

            // The bool tells the access service whether the line is a company-portal contact or an
            // own-part-only person; no language is passed.
            var grant = await access.GrantAsync(
                Id, line.Id, line.Kind == InviteKind.Contact, me, User.Identity?.Name, baseUrl,
                language: null, ct: ct);

            // Any outcome other than these three adds nothing to any list.
            switch (grant.Outcome)
            {
                case GrantOutcome.Failed: errors.Add($"{line.Name}: {grant.Error}"); break;
                case GrantOutcome.Invited: invited.Add(line.Name!); break;
                case GrantOutcome.AccessAdded: added.Add(line.Name!); break;
            }
        }

        var wwftMessage = await FinishWwftAsync(ct);

        // Step 5 is marked reached even when every chosen invitation failed.
        await wizard.ReachedAsync(Onboarding!, 5, User.Identity?.Name, ct);

        var sentParts = new List<string>();
        if (invited.Count > 0)
        {
            sentParts.Add(L["Invitation sent to {0}.", string.Join(", ", invited)]);
        }
        if (added.Count > 0)
        {
            sentParts.Add(L["{0}: now also access to {1}, with the login they already have.",
                string.Join(", ", added), Customer!.DisplayName]);
        }
        // Also shown when all chosen people failed; their failures then appear separately under
        // TempData Error.
        if (invited.Count + added.Count == 0)
        {
            sentParts.Add(L["Nobody was invited; invite them later from the company's People or \"Not complete yet\"."]);
        }
        sentParts.Add(wwftMessage);

        TempData["Message"] = $"{L["Done."]} {string.Join(" ", sentParts)}";
        if (errors.Count > 0)
        {
            TempData["Error"] = string.Join(" ", errors);
        }

        return RedirectToPage("/Admin/Customers/Details", new { Id });
    }

    /// <summary>Saves this step without inviting anyone; all of it can still happen later.</summary>
    public async Task<IActionResult> OnPostLaterAsync()
    {
        if (await LoadAsync() is { } failed) { return failed; }

        var ct = HttpContext.RequestAborted;
        // Same Wwft and step bookkeeping as the send handler, without touching any person.
        await wizard.PrefillWwftAsync(Id, User.Identity?.Name, ct);
        var wwftMessage = await FinishWwftAsync(ct);
        await wizard.ReachedAsync(Onboarding!, 5, User.Identity?.Name, ct);

        TempData["Message"] = $"{L["Saved without invitations. Invite later from the company's People or \"Not complete yet\"."]} {wwftMessage}";

        return RedirectToPage("/Admin/Customers/Details", new { Id });
    }

    /// <summary>
    /// Marks the Wwft files finished if they are, and says so in the wizard's own words.
    /// </summary>
    private async Task<string> FinishWwftAsync(CancellationToken ct)
    {
        // The && short-circuits, so CompleteAsync runs only when readiness reports Ready, and the
        // Wwft counts as finished only if that call also returns true.
        var finished = (await wizard.WwftReadinessAsync(Id, ct)).Ready
                       && await wwft.CompleteAsync(Id, User.Identity?.Name, ct);

        return finished
            ? L["The Wwft is finished."]
            : L["The Wwft is still open: it is listed under \"Not complete yet\"."];
    }

    /// <summary>
    /// Opens the combined Wwft file for this company, started if it is still the first time.
    /// </summary>
    public async Task<IActionResult> OnPostWwftAsync()
    {
        // Checks only existence and management rights, not whether the wizard is in progress, so a
        // company that is already a client is not redirected away.
        var customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == Id);
        if (customer is null || !(await requests.ViewerAsync(User, HttpContext.RequestAborted)).MayManage(customer.AccountManagerId))
        {
            return NotFound();
        }

        await wizard.PrefillWwftAsync(Id, User.Identity?.Name, HttpContext.RequestAborted);

        return RedirectToPage("/Admin/Wwft/File", new { customerId = Id });
    }

    /// <summary>What this kind of invitation is about, in words.</summary>
    public string Gets(InviteLine line) =>
        line.Kind == InviteKind.Own
            ? L["Own part only: own details, ID document and own documents"]
            : L["Company portal and own part: the company's documents and what is still missing"];

    private async Task<IActionResult?> LoadAsync()
    {
        var ct = HttpContext.RequestAborted;

        var customer = await db.Customers.AsNoTracking()
            .Include(c => c.AccountManager)
            .SingleOrDefaultAsync(c => c.Id == Id, ct);
        // An unknown customer and one the viewer may not manage both give NotFound, so the two
        // cannot be told apart.
        if (customer is null
            || !(await requests.ViewerAsync(User, ct)).MayManage(customer.AccountManagerId))
        {
            return NotFound();
        }

        // A company whose wizard is no longer in progress is sent to its existing page for this
        // step instead.
        if (!await wizard.InProgressAsync(Id, ct))
        {
            TempData["Message"] = L["This company is already a client: it is managed on its own page, not in New company."].Value;

            return Redirect(WizardLinks.ExistingCompany(Url, NewCompanyWizard.InviteStep, Id));
        }

        Customer = customer;
        // The onboarding record is needed before Missing and before the lead choice, which reads
        // its ContactPersonId.
        Onboarding = await wizard.EnsureAsync(Id, User.Identity?.Name, ct);
        Missing = await onboarding.MissingAsync(Onboarding, ct);

        var live = customer.Status == CustomerStatus.Active;

        var candidates = await access.CandidatesAsync(Id, ct);

        // An inactive customer takes precedence. For an active one, the block applies when no
        // candidate is both a contact and has an e-mail. That block reaches only the card line:
        // own-part people with an e-mail still get a null reason below.
        CannotInvite = !live
            ? L["This customer is not active. Reactivate it before sending invitations."].Value
            : candidates.All(c => !c.Contact || !c.HasEmail)
                ? L["Nobody with access to the company portal (owner, director, shareholder, partner, proxy or contact person) has an e-mail address yet. Add one in step 2."].Value
                : null;

        var people = candidates.Where(c => c.Contact && c.HasEmail).ToList();
        // The stored contact person if they still qualify, else the first contact without access
        // or open invitation, else the first contact. Lead is null when no contact has an e-mail,
        // and then there is no card line.
        var lead = people.FirstOrDefault(c => c.Person.Id == Onboarding.ContactPersonId)
                   ?? people.FirstOrDefault(c => !c.HasAccessHere && !c.Invited)
                   ?? people.FirstOrDefault();

        var noEmail = L["no e-mail address: cannot be invited"].Value;

        Lines = [];
        foreach (var c in candidates)
        {
            // The card line's CanInvite ignores HasAccessHere, Invited and the candidate's own
            // CanInvite, so a lead who already has access can still be sent the e-mail.
            if (c.Person.Id == lead?.Person.Id)
            {
                // The line on the card is never in the list below it as well.
                Lines.Add(new InviteLine(c.Person.Id, c.Person.DisplayName,
                    c.Person.Email!.Trim(), InviteKind.Primary, c.Roles, c.Login,
                    c.HasAccessHere, c.Invited, CannotInvite is null, CannotInvite));

                continue;
            }

            // The first matching reason wins: no e-mail, then an inactive customer, then existing
            // access, then an open invitation. Any reason makes CanInvite false; with none, the
            // candidate's own CanInvite decides.
            var why = !c.HasEmail ? noEmail
                      : !live ? CannotInvite
                      : c.HasAccessHere ? L["already has access to this company"].Value
                      : c.Invited ? L["invitation still open"].Value
                      : null;

            Lines.Add(new InviteLine(c.Person.Id, c.Person.DisplayName,
                c.Person.Email?.Trim(), c.Contact ? InviteKind.Contact : InviteKind.Own,
                c.Roles, c.Login, c.HasAccessHere, c.Invited, why is null && c.CanInvite, why));
        }

        // OrderBy is stable, so within one Kind the lines keep the order CandidatesAsync returned.
        Lines = [.. Lines.OrderBy(l => l.Kind)];

        return null;
    }
}
