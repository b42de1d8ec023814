using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.M365;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.Customers;

[CompanyScope]
public partial class DetailsModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly InvitationService _invitations;
    private readonly UserManager<AppUser> _users;
    private readonly AuditLog _audit;
    private readonly Notifier _notifier;
    private readonly SharePointFolders _folders;
    private readonly RememberedDevices _remembered;
    private readonly CustomerPortal.Services.Licensing.LicenseService _licenses;
    private readonly TimeProvider _clock;
    private readonly Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> _L;
    private readonly CustomerPortal.Services.Persons.PortalAccess _portalAccess;
    private readonly CustomerPortal.Services.PortalLinks _portalLinks;

    public DetailsModel(AppDbContext db, InvitationService invitations,
        UserManager<AppUser> users, AuditLog audit, Notifier notifier, SharePointFolders folders,
        RememberedDevices remembered, CustomerPortal.Services.Licensing.LicenseService licenses, TimeProvider clock,
        Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> L, CustomerPortal.Services.Persons.PortalAccess portalAccess,
        CustomerPortal.Services.PortalLinks portalLinks)
    {
        _db = db; _invitations = invitations; _users = users; _audit = audit; _notifier = notifier; _folders = folders; _remembered = remembered; _licenses = licenses; _clock = clock;
        _L = L; _portalAccess = portalAccess; _portalLinks = portalLinks;
        Uploads = new List<Upload>();
        CategoryCounts = new Dictionary<string, int>();
        // Defaults to 1 so a request without upage starts on the first page.
        UploadPage = 1;
        Uploaders = new Dictionary<Guid, string>();
        Locations = new List<CompanyLocation>();
        SbiActivities = new List<CompanySbiActivity>();
        Subsidiaries = new List<Customer>();
        SigningRequests = new List<SigningRow>();
        Invite = new InviteInput();
        LanguageOptions = CustomerPortal.Services.Localization.Languages.All
            .Select(code => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(CustomerPortal.Services.Localization.Languages.Name(code), code))
            .ToList();
    }

    [BindProperty(SupportsGet = true)]
    public Guid Id { get; set; }
    public Customer? Customer { get; private set; }
    public List<Upload> Uploads { get; private set; }
    public int UploadTotal { get; private set; }
    public int UploadMatches { get; private set; }

    /// <summary>Search across file names and typed fields.</summary>
    [BindProperty(SupportsGet = true, Name = "uq")]
    public string? UploadQuery { get; set; }

    [BindProperty(SupportsGet = true, Name = "ucat")]
    public string? UploadCategory { get; set; }

    /// <summary>The "To be confirmed" view.</summary>
    public bool ConfirmView => UploadCategory == ToConfirm;

    /// <summary>AI categorised, but nobody has confirmed: its own sidebar link, so it is one click away.</summary>
    public string ToConfirmUrl => Url.Page("/Admin/Customers/Details", null, new { id = Id, ucat = ToConfirm }, null, null, "recent-uploads")!;

    /// <summary>Files already on the list that came in again. Reported, not stored.</summary>
    public int DuplicatesRemoved { get; private set; }

    /// <summary>"upload" = filed, "other" = let through for the office to look at.</summary>
    [BindProperty(SupportsGet = true, Name = "utype")]
    public string? UploadType { get; set; }

    /// <summary>Files per category.</summary>
    public Dictionary<string, int> CategoryCounts { get; private set; }

    /// <summary>"old" to sort oldest upload first. Anything else is newest first.</summary>
    [BindProperty(SupportsGet = true, Name = "usort")]
    public string? UploadSort { get; set; }

    public const string Unsorted = "unsorted";

    /// <summary>The pseudo category of files the AI categorised and nobody has confirmed.</summary>
    public const string ToConfirm = "toconfirm";

    [BindProperty(SupportsGet = true, Name = "upage")]
    public int UploadPage { get; set; }

    public const int UploadPageSize = 50;

    public bool UploadsOldestFirst => UploadSort == "old";

    /// <summary>Pages of the filtered list, for older files.</summary>
    public int UploadPages => Math.Max(1, (UploadMatches + UploadPageSize - 1) / UploadPageSize);

    /// <summary>Link that keeps the filters, the order and the open tab.</summary>
    public string UploadsUrl(int page, string? sort = null)
        => Url.Page("/Admin/Customers/Details", null,
            new
            {
                id = Id,
                uq = string.IsNullOrWhiteSpace(UploadQuery) ? null : UploadQuery.Trim(),
                ucat = string.IsNullOrEmpty(UploadCategory) ? null : UploadCategory,
                utype = string.IsNullOrEmpty(UploadType) ? null : UploadType,
                usort = (sort ?? UploadSort) == "old" ? "old" : null,
                upage = page <= 1 ? (int?)null : page
            }, null, null, "tab-documents")!;

    /// <summary>True if this company has its own accepted document types instead of the office default.</summary>
    public bool HasOwnUploadRules { get; private set; }
    public Dictionary<Guid, string> Uploaders { get; private set; }
    public int RecognitionsToConfirm { get; private set; }
    public Services.BulkIntake.BulkRecognitionProgress? IntakeRecognition { get; private set; }
    public List<CompanyLocation> Locations { get; private set; }
    public CompanyProfile? Profile { get; private set; }
    /// <summary>How big this client is, which decides which tabs apply: a self-employed sole trader and a group do not fill in the same things.</summary>
    public Services.Companies.ClientKind Kind { get; private set; }
    /// <summary>Whether a tab applies to this client at all.</summary>
    public bool Shows(string tab) => Services.Companies.ClientKinds.ShowsTab(Kind, tab);
    public List<CompanySbiActivity> SbiActivities { get; private set; }
    /// <summary>Companies this one owns at least half of.</summary>
    public List<Customer> Subsidiaries { get; private set; }

    /// <summary>A business can start several.</summary>
    public List<SigningRow> SigningRequests { get; private set; }
    public const int SigningRows = 25;
    /// <summary>
    /// Counts only open requests (waiting for signatures) and requests whose seal failed, as both
    /// still need action.
    /// </summary>
    public int SigningOpen => SigningRequests.Count(r => r.Status == SigningRequestStatus.Open || r.Status == SigningRequestStatus.SealFailed);
    public DateTimeOffset Now { get; private set; }
    public int PossibleDuplicateLocations { get; private set; }

    public string? NewInvitationLink { get; private set; }
    public bool InvitationEmailed { get; private set; }

    [BindProperty] public InviteInput Invite { get; set; }
    public List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem> LanguageOptions { get; }

    public async Task<IActionResult> OnGetAsync()
    {
        // LoadAsync returns false when the company cannot be shown, and every handler that depends
        // on it answers NotFound.
        if (!await LoadAsync()) return NotFound();
        // The language is set after loading because the default comes from the loaded customer.
        Invite.Language = DefaultInvitationLanguage();
        if (TempData[AddDocumentModel.ResultKey]?.ToString() is { } uploaded) await LoadStaffUploadsAsync(uploaded);
        // The tax tab (the compiled _TaxEstimate view) for the year in ?ty=, for a viewer who may manage the client.
        var services = HttpContext.RequestServices;
        if (await MayUseTaxAsync(services.GetRequiredService<CustomerPortal.Services.DocumentRequests.DocumentRequestService>()))
        {
            var others = services.GetRequiredService<CustomerPortal.Services.Tax.OtherEmployers>();
            Tax = new(Id, await services.GetRequiredService<CustomerPortal.Services.Tax.TaxOverviewService>().BuildAsync(Id, TaxYear))
                { OtherStatements = await others.ForCustomerAsync(Id), StatementPersons = await others.PersonsAsync(Id) };
        }
        return Page();
    }

    public async Task<IActionResult> OnPostInviteAsync()
    {
        if (!await LoadAsync()) return NotFound();
        // This adds an error rather than returning. The invalid ModelState then stops the
        // existing-login path, the licence check and the invitation below.
        if (Customer!.Status != CustomerStatus.Active)
            ModelState.AddModelError(string.Empty, _L["This customer is not active. Reactivate it before sending invitations."]);

        if (ModelState.IsValid)
        {
            // Being added to the company makes this person able to look. Anyone else is sent an invitation.
            var existing = await _users.FindByEmailAsync(Invite.Email.Trim());
            if (existing != null)
            {
                // A login that is not a customer account is turned down. A customer login already
                // tied to a person is granted access through that person. One without a person
                // only gets this company added to its login.
                var outcome = existing.UserType != UserType.Customer
                    ? new Services.Persons.GrantResult(Services.Persons.GrantOutcome.Failed,
                        _L["An account with this email address already exists."])
                    : existing.PersonId is { } personId
                        ? await _portalAccess.GrantAsync(Id, personId, true, CurrentUserId(), User.Identity?.Name,
                            _portalLinks.Build(Request, ""))
                        : await _portalAccess.AddLoginAsync(existing.Id, Id, User.Identity?.Name,
                            _portalLinks.Build(Request, ""));
                // Returns the page without a redirect, so the error stays on the email field and
                // the form keeps what was typed.
                if (!outcome.Succeeded) { ModelState.AddModelError("Invite.Email", outcome.Error!); return Page(); }
                TempData["Message"] = outcome.Outcome == CustomerPortal.Services.Persons.GrantOutcome.AlreadyHasAccess
                    ? _L["{0} already has access to this company.", existing.Email ?? ""].Value
                    : _L["{0} already has a login: this company was added to it and they got an email about it.", existing.Email ?? ""].Value;
                return BackTo("tab-people");
            }

            // The licence check runs only when nothing failed so far. A null result means the
            // invite is within the limit, and any text is shown as a page-wide error.
            var limit = ModelState.IsValid ? await _licenses.CheckInviteAsync(Customer!.Id) : null;
            if (limit != null) ModelState.AddModelError(string.Empty, limit);
        }
        if (!ModelState.IsValid) return Page();

        // The login and the mail are in the customer's language, chosen here. An unknown code is ignored rather
        // than stored, so a bad value cannot end up on the person.
        var language = CustomerPortal.Services.Localization.Languages.Normalize(Invite.Language) ?? DefaultInvitationLanguage();
        var created = await _invitations.CreateAsync(InvitationKind.Customer, Customer!.Id, Invite.Email,
            Invite.DisplayName, CurrentUserId(), language: language);
        await _notifier.QueueAsync(Customer!, Customer!.AccountManagerId, "contact invited",
            new[] { $"contact: {created.Invitation.DisplayName} <{created.Invitation.Email}>" });
        // The invitation is saved before the link is built and mailed. A queued mail therefore
        // never points at an invitation that failed to save.
        await _db.SaveChangesAsync();

        NewInvitationLink = _invitations.BuildLink(Request, created.Token);
        InvitationEmailed = Invite.SendEmail;
        if (Invite.SendEmail)
        {
            await _notifier.QueueInvitationAsync(created.Invitation, NewInvitationLink); // the link travels once, inside the mail
            // The queued mail is its own change, so it needs a second save.
            await _db.SaveChangesAsync();
        }
        // The form is emptied and ModelState cleared so the page shows a blank invite again
        // instead of the posted values. LoadAsync then runs again so the new invitation appears in
        // the list.
        Invite = new InviteInput { Language = DefaultInvitationLanguage() };
        ModelState.Clear();
        await LoadAsync();
        return Page();
    }

    /// <summary>A company gets its own language, else the current one.</summary>
    string DefaultInvitationLanguage()
        => CustomerPortal.Services.Localization.Languages.Normalize(Customer!.PreferredLanguage)
            ?? CustomerPortal.Services.Localization.Languages.Current;

    public async Task<IActionResult> OnPostRevokeAsync(Guid invitationId)
    {
        // The invitation must belong to the company in the route. A posted id from another company
        // gets NotFound here instead of being withdrawn from this page.
        var owns = await _db.Invitations.AnyAsync(i => i.Id == invitationId && i.CustomerId == Id);
        if (!owns) return NotFound();
        TempData["Message"] = await _invitations.RevokeAsync(invitationId)
            ? _L["Invitation withdrawn."].Value
            : _L["The invitation was no longer open."].Value;
        return BackTo("tab-people");
    }

    public async Task<IActionResult> OnPostFolderAsync()
    {
        // Only checks that the company exists. EnsureAsync reports its own success or failure
        // text.
        if (!await _db.Customers.AnyAsync(c => c.Id == Id)) return NotFound();
        var result = await _folders.EnsureAsync(Id);
        if (result.Ok) TempData["Message"] = result.Message; else TempData["Error"] = result.Message;
        return BackTo("tab-settings");
    }

    /// <summary>Makes a prospect a client by hand, for the ones that did not go through the public request.</summary>
    public async Task<IActionResult> OnPostMakeClientAsync(
        [FromServices] CustomerPortal.Services.DocumentRequests.DocumentRequestService requests,
        [FromServices] CustomerPortal.Services.Onboarding.NewCompanyWizard wizard)
    {
        var managerId = await _db.Customers.AsNoTracking().Where(c => c.Id == Id)
            .Select(c => (Guid?)c.AccountManagerId).SingleOrDefaultAsync();
        // SingleOrDefault gives null both when the company does not exist and when it has no
        // account manager. Either way the result is NotFound.
        if (managerId == null) return NotFound();
        // Only a viewer who may manage this company's account manager can turn the prospect into a
        // client.
        if (!(await requests.ViewerAsync(User)).MayManage(managerId.Value)) return Forbid();

        // Passing the request's abort token stops the wizard if the browser goes away.
        var (error, message) = await wizard.MakeClientAsync(Id, HttpContext.RequestAborted);
        if (error != null) TempData["Error"] = error; else TempData["Message"] = message;
        return RedirectToPage(new { id = Id });
    }

    public bool MayDeleteFiles => User.IsInRole("Owner") || User.IsInRole("Admin");
    /// <summary>Deleting every file of a company is the Owner's step, one above deleting one.</summary>
    public bool MayDeleteAllFiles => User.IsInRole("Owner");
    public Services.Documents.CustomerFileCounts FileCounts { get; private set; }
    /// <summary>The running or finished deletion of every file, for the Settings tab.</summary>
    public Services.Documents.FileDeletionProgress FileDeletion { get; private set; }

    public async Task<IActionResult> OnPostDeleteUploadAsync(Guid uploadId, string? returnUrl,
        [FromServices] Services.Documents.DocumentDeletion deletion, CancellationToken ct)
    {
        if (!MayDeleteFiles) return Forbid();
        if (!await _db.Customers.AnyAsync(c => c.Id == Id, ct)) return NotFound();

        // A missing file or one from another company comes back as a failed result with an error
        // key, which is translated below.
        var result = await deletion.DeleteAsync(Id, uploadId, null, null, ct);
        var headline = result.Ok ? _SharePointOutcome(result) : "";
        // Error is a localisation key, and Detail is appended untranslated. Trim removes the
        // trailing space when Detail is empty.
        var text = result.Ok ? headline : (_L[result.Error!].Value + " " + result.Detail).Trim();

        // A row is removed without reloading the page, so it does not start over at the top.
        if (Request.Headers["X-Requested-With"] == "fetch")
            return new JsonResult(new { ok = result.Ok, message = text });

        TempData[result.Ok ? "Message" : "Error"] = text;
        // A return URL is followed only when it is local and not a recognition page. Anything else
        // goes back to the documents tab.
        return !string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl) && !returnUrl.Contains("/Recognition/", StringComparison.OrdinalIgnoreCase)
            ? LocalRedirect(returnUrl)
            : BackTo("tab-documents");
    }

    string _SharePointOutcome(Services.Documents.DeletionResult result) => result.SharePoint switch
    {
        Services.Documents.SharePointRemoval.RecycleBin =>
            _L["\"{0}\" is deleted from the portal. SharePoint did not allow deleting it permanently, so it is in the site's recycle bin for up to 93 days.", result.FileName!].Value,
        Services.Documents.SharePointRemoval.LeftOutsideFolder =>
            _L["\"{0}\" is deleted from the portal. The file was moved out of the company's SharePoint folder, so it was left there.", result.FileName!].Value,
        _ => _L["\"{0}\" is deleted from the portal and from SharePoint, including its version history.", result.FileName!].Value
    };

    /// <summary>Deletes every file of the company behind a dialog that repeats its name.</summary>
    public async Task<IActionResult> OnPostDeleteAllFilesAsync(string? confirmName,
        [FromServices] Services.Documents.FileDeletionJobs jobs)
    {
        if (!MayDeleteAllFiles) return Forbid();
        var name = await _db.Customers.Where(c => c.Id == Id).Select(c => c.DisplayName).SingleOrDefaultAsync();
        if (name == null) return NotFound();

        // Both sides are trimmed, then compared ordinally, so case and inner spacing must match
        // the stored name exactly.
        if (!string.Equals(confirmName?.Trim(), name.Trim(), StringComparison.Ordinal))
            TempData["Error"] = _L["Type the company name exactly as shown to confirm."].Value;
        else if (!jobs.Start(Id, CurrentUserId(), ActorName()))
            TempData["Error"] = _L["Deleting the files of this company is already running."].Value;
        else
            TempData["Message"] = _L["Deleting all files of {0} has started.", name].Value;
        return BackTo("tab-settings");
    }

    public CustomerPortal.Services.Tax.TaxTab? Tax { get; private set; }

    [BindProperty(SupportsGet = true, Name = "ty")]
    public int? TaxYear { get; set; }

    private async Task<bool> MayUseTaxAsync(CustomerPortal.Services.DocumentRequests.DocumentRequestService requests)
    {
        var manager = await _db.Customers.Where(c => c.Id == Id)
            .Select(c => (Guid?)c.AccountManagerId).SingleOrDefaultAsync();
        // Without an account manager nobody may use the tax tab, including when the company row is
        // missing.
        return manager != null && (await requests.ViewerAsync(User)).MayManage(manager.Value);
    }

    /// <summary>
    /// Keeps the chosen year in the query so the redirect reopens the tax tab on the same year.
    /// </summary>
    RedirectToPageResult BackToTax(int year) => RedirectToPage(null, null, new { id = Id, ty = year },
        "tab-tax");

    string ActorName() => User.Identity?.Name ?? "";

    public async Task<IActionResult> OnPostTaxStatementPersonAsync(int year, Guid recognitionId, Guid? personId,
        [FromServices] CustomerPortal.Services.DocumentRequests.DocumentRequestService requests,
        [FromServices] CustomerPortal.Services.Tax.OtherEmployers others)
    {
        // A viewer without rights and a year outside the allowed range both get NotFound, so
        // neither reveals that the tax overview exists.
        if (!await MayUseTaxAsync(requests) || !TaxInput.ValidYear(year)) return NotFound();
        // SetAsync returning false, meaning the recognition does not fit this company, is also
        // reported as NotFound.
        if (!await others.SetAsync(Id, recognitionId, personId, ActorName())) return NotFound();

        // A null personId means the link is removed. The audit entry is only queued here and is
        // written by the SaveChanges that follows.
        _audit.Add(personId is null ? "tax_overview.statement_person_unlinked" : "tax_overview.statement_person_linked",
            Id, "DocumentRecognition", recognitionId.ToString(), new { year, personId });
        await _db.SaveChangesAsync();
        TempData["Message"] = (personId is null
            ? _L["Link removed. The portal does not link this annual statement by itself again."]
            : _L["Annual statement linked."]).Value;
        return BackToTax(year);
    }
}
