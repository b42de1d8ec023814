using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Lists;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.Security.Claims;

namespace CustomerPortal.Pages.Admin.BulkIntake;

/// <summary>
/// The bulk intake wizard as one guided flow.
/// One model, six steps; the step comes from the query string. Each
/// action checks on its own that the caller may see this intake.
/// </summary>
public class WizardModel : PageModel
{
    /// <summary>Steps 1 to 6: company, people, owners, documents, questions, approve.</summary>
    public const int Steps = 6;

    /// <summary>The owners step.</summary>
    public const int OwnersStep = 3;

    public const int QuestionsStep = 5;
    public const int DoneStep = 6;

    /// <summary>Every company form except the private individual, with Unknown last.</summary>
    public static readonly LegalForm[] FormChoices = LegalForms.All
        .Where(f => f != LegalForm.PrivateIndividual).Append(LegalForm.Unknown).ToArray();

    private readonly AppDbContext _db;
    private readonly DocumentRequestService _requests;
    private readonly BulkIntakeService _bulk;
    private readonly BulkIntakeWizard _wizard;
    private readonly BulkIntakeQuestions _questions;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IAddressLookup _addressLookup;
    private readonly BulkHoldings _holdings;

    public WizardModel(AppDbContext db, DocumentRequestService requests,
        BulkIntakeService bulk, BulkIntakeWizard wizard,
        BulkIntakeQuestions questions, IStringLocalizer<SharedResource> L,
        IAddressLookup addressLookup, BulkHoldings holdings)
    {
        _db = db; _requests = requests; _bulk = bulk; _wizard = wizard; _questions = questions; _localizer = L;
        _addressLookup = addressLookup; _holdings = holdings;
    }

    [BindProperty(SupportsGet = true)] public Guid Id { get; set; }
    /// <summary>Which step the page wants. Outside 1 to 6 the portal uses the current one.</summary>
    [BindProperty(SupportsGet = true)] public int Step { get; set; }

    // Step 1, company: ?Q searches the company register by name.
    [BindProperty(SupportsGet = true)] public string? Q { get; set; }
    [BindProperty(SupportsGet = true)] public string? Mode { get; set; }
    //   The company's fields. Values survive the round trip in a GET.
    [BindProperty(SupportsGet = true)] public string? Name { get; set; }
    [BindProperty(SupportsGet = true)] public string? Kvk { get; set; }
    [BindProperty(SupportsGet = true)] public LegalForm Form { get; set; }
    [BindProperty(SupportsGet = true)] public string? Street { get; set; }
    [BindProperty(SupportsGet = true)] public string? Number { get; set; }
    [BindProperty(SupportsGet = true)] public string? Postcode { get; set; }
    [BindProperty(SupportsGet = true)] public string? City { get; set; }
    //   Further locations ride along packed.
    [BindProperty(SupportsGet = true)] public List<string>? Extra { get; set; } = new();

    // Step 4, documents: which page of files is shown.
    [BindProperty(SupportsGet = true, Name = "p")] public int PageNumber { get; set; } = 1;

    public CustomerPortal.Data.BulkIntake Intake { get; private set; } = null!;
    public BulkWizardProgress Progress { get; private set; } = new(false, 0, 0, 0, 0, false, 0);
    public string? CompanyName { get; private set; }
    /// <summary>Step 1: what the file named, next to the register.</summary>
    public BulkCompanyProposal? Proposal { get; private set; }
    /// <summary>Step 1: the persons the extract names, each matched to a person on file or new.</summary>
    public List<(string Role, string Name, DateOnly? BirthDate, BulkPersonMatch? Match)> ExtractPersons { get; private set; } = new();
    /// <summary>The register matches behind the search: id, name, and the address line under it, which tells two same-named companies apart.</summary>
    public List<(Guid Id, string Name, string Address)> SearchResults { get; private set; } = new();
    public List<BulkPersonChip> Persons { get; private set; } = new();
    public BulkPeopleFiles PeopleFiles { get; private set; } = null!;
    public BulkQuestions Questions { get; private set; } = BulkQuestions.None;
    public List<BulkOwnerCard> Owners { get; private set; } = new();
    /// <summary>Step 3: the companies of the batch's extracts that hold or are held by another (the Holdings page divides them).</summary>
    public List<BulkHolding> Holdings { get; private set; } = new();
    public BulkDocumentsView? Documents { get; private set; }
    public BulkSummary? Summary { get; private set; }
    public List<SelectListItem> Managers { get; private set; } = new();
    /// <summary>The linked company's address as text. Null when no company is linked or it has no profile.</summary>
    public string? CompanyAddress { get; private set; }

    /// <summary>The addresses to choose from: those the file named, without the company's current one when a company is linked.</summary>
    public List<BulkAddressCount> AddressChoices { get; private set; } = new();
    public bool SeesAll { get; private set; }

    /// <summary>The intake is ready for review.</summary>
    public bool Reviewing => Intake.Status == BulkIntakeStatus.ReadyForReview;

    private Guid UserId => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    // ── Reading ───────────────────────────────────────────────────────

    public async Task<IActionResult> OnGetAsync()
    {
        var viewer = await _requests.ViewerAsync(User);
        var found = await _bulk.FindAsync(viewer, UserId, Id);
        // An intake that only adds documents has its own page.
        if (found is not null && await BulkIntakeModes.ResolveAsync(_db, found) == BulkIntakeMode.AddDocuments)
            return RedirectToPage("Documents", new { id = Id });
        // LoadAsync returns false only when the intake is not visible to this viewer, so an unseen
        // intake and a missing one both answer NotFound.
        return await LoadAsync() ? Page() : NotFound();
    }

    // ── Step 1, company ───────────────────────────────────────────────

    /// <summary>
    /// "Use the company on the file." A company already on file takes the
    /// files; otherwise the confirm form opens, filled from the proposal.
    /// </summary>
    public async Task<IActionResult> OnPostAcceptAsync()
    {
        var viewer = await _requests.ViewerAsync(User);
        if (await _bulk.FindAsync(viewer, UserId, Id) is null) return NotFound();
        // The proposal is read only after the visibility check, so an unseen intake never reveals
        // its proposal.
        var proposal = await _wizard.ProposalAsync(Id);
        // With a matching company already on file the files go straight to it and the page moves
        // to step 2; otherwise nothing is saved and the confirm form opens.
        if (proposal.ExistingId is { } existing)
            return await ActAsync(2, async (v, ct) =>
            {
                await _bulk.SetCompanyAsync(v, UserId, Id, existing, ct);
                return _localizer["The files go to {0}.", proposal.ExistingName ?? ""].Value;
            });
        return RedirectToPage(ConfirmRoute(proposal));
    }

    private object ConfirmRoute(BulkCompanyProposal proposal) => new
    {
        id = Id, step = 1, mode = "confirm", name = proposal.Name,
        kvk = proposal.KvkNumber, form = proposal.LegalForm,
        street = proposal.Address?.Street, number = proposal.Address?.HouseNumber,
        postcode = proposal.Address?.Postcode, city = proposal.Address?.City,
        extra = proposal.Locations.Skip(1).Select(l => Pack(l.Address)).ToList(),
    };

    /// <summary>
    /// "A different address": an address the file named, or a new one
    /// typed by postcode and house number.
    /// </summary>
    public async Task<IActionResult> OnPostChooseAddressAsync(string? address,
        string? typedPostcode, string? typedNumber, string? typedStreet, string? typedCity)
    {
        var viewer = await _requests.ViewerAsync(User);
        if (await _bulk.FindAsync(viewer, UserId, Id) is null) return NotFound();
        var chosen = Unpack(address);
        // An address the file never named is typed:
        // postcode, house number, street and city.
        if (chosen is null && !string.IsNullOrWhiteSpace(typedPostcode)
                           && !string.IsNullOrWhiteSpace(typedNumber))
        {
            // A street or city left empty is looked up; what he typed wins.
            var street = typedStreet?.Trim();
            var city = typedCity?.Trim();
            // The lookup runs only when street or city is empty, and fills just the empty one;
            // when the lookup finds nothing both may stay null.
            if (string.IsNullOrEmpty(street) || string.IsNullOrEmpty(city))
            {
                var found = await _addressLookup.FindAsync(typedPostcode, typedNumber, HttpContext.RequestAborted);
                street = string.IsNullOrEmpty(street) ? found?.Street : street;
                city = string.IsNullOrEmpty(city) ? found?.City : city;
            }
            chosen = new BulkAddress(typedPostcode.Trim(), typedNumber.Trim(), street, city);
        }
        try
        {
            if (chosen is null)
                throw new BulkIntakeException(_localizer["Fill in a postcode and house number, like 1234 AB and 12."]);
            TempData["Message"] = await _wizard.ChooseAddressAsync(viewer, UserId, User.Identity?.Name, Id, chosen, HttpContext.RequestAborted);
        }
        catch (BulkIntakeException e)
        {
            TempData["Error"] = e.Message;
            return RedirectToPage(new { id = Id, step = 1 });
        }
        // On to the people when a company is linked.
        var current = (await _bulk.FindAsync(viewer, UserId, Id))?.CustomerId;
        if (current is not null) return RedirectToPage(new { id = Id, step = 2 });
        // Otherwise the confirm form, filled from the proposal again.
        var rest = await _wizard.ProposalAsync(Id);
        return RedirectToPage(ConfirmRoute(rest));
    }

    /// <summary>
    /// "Use this one" on the register matches: the files go to a company
    /// already on file.
    /// </summary>
    public Task<IActionResult> OnPostUseCompanyAsync(Guid companyId) =>
        ActAsync(2, async (viewer, ct) =>
        {
            await _bulk.SetCompanyAsync(viewer, UserId, Id, companyId, ct);
            return _localizer["Saved."].Value;
        });

    /// <summary>
    /// No register match: create the company now, from the confirmed
    /// fields, with the kept locations and an advisor.
    /// </summary>
    public async Task<IActionResult> OnPostCreateCompanyAsync(Guid? accountManagerId, List<string>? keep)
    {
        var viewer = await _requests.ViewerAsync(User);
        var found = await _bulk.FindAsync(viewer, UserId, Id);
        if (found is null) return NotFound();
        // A viewer who does not see everything can only name his own
        // advisor; the others choose one or keep the intake's.
        var manager = viewer.SeesAll
            ? accountManagerId ?? found.AccountManagerId
            : viewer.AccountManagerId;
        try
        {
            if (manager is not { } advisor)
                throw new BulkIntakeException(_localizer["Choose an advisor."]);
            // Kept locations that do not unpack are dropped silently rather than failing the
            // create; an empty or missing list means no further locations.
            var addresses = (keep ?? []).Select(Unpack).OfType<BulkAddress>().ToList();
            await _wizard.CreateCompanyAsync(viewer, UserId, User.Identity?.Name, Id,
                new BulkCompanyInput(Name, Kvk, Form, Street, Number, Postcode, City,
                    addresses),
                advisor, HttpContext.RequestAborted);
            TempData["Message"] = _localizer["The company is added."].Value;
            return RedirectToPage(new { id = Id, step = 2 });
        }
        catch (BulkIntakeException e)
        {
            TempData["Error"] = e.Message;
            // On failure the typed fields and the kept packed locations go back into the query
            // string, so the confirm form reopens with what was entered.
            return RedirectToPage(new
            {
                id = Id, step = 1, mode = "confirm", name = Name, kvk = Kvk, form = Form,
                street = Street, number = Number, postcode = Postcode, city = City,
                extra = keep,
            });
        }
    }

    /// <summary>
    /// A file uploaded now. The proposal is made again when the read is
    /// done.
    /// </summary>
    public async Task<IActionResult> OnPostImportAsync(IFormFile? file)
    {
        var viewer = await _requests.ViewerAsync(User);
        if (await _bulk.FindAsync(viewer, UserId, Id) is null) return NotFound();
        try
        {
            if (file is null) throw new BulkIntakeException(_localizer["Choose a file."]);
            await using var content = file.OpenReadStream();
            await _wizard.AddFileAsync(viewer, UserId, Id, file.FileName, content, file.Length,
                HttpContext.RequestAborted);
            TempData["Message"] = _localizer["Received. The portal reads the file now; the proposal is made again when it is done."].Value;
        }
        catch (BulkIntakeException e) { TempData["Error"] = e.Message; }
        return RedirectToPage(new { id = Id, step = 1 });
    }

    // ── Step 2, people ────────────────────────────────────────────────

    /// <summary>The people on the file: the ticked persons and an optional new name.</summary>
    public Task<IActionResult> OnPostPersonsAsync(List<Guid>? chosen, string? extraName, bool remember) =>
        ActAsync(3, (viewer, ct) => _wizard.ChoosePersonsAsync(viewer, UserId, Id,
            chosen ?? new List<Guid>(), extraName, remember, User.Identity?.Name, ct));

    // ── Step 3, owners ────────────────────────────────────────────────

    /// <summary>Confirms an owner's card. A role left empty is director; a partner kind left unset is spouse.</summary>
    public Task<IActionResult> OnPostOwnerAsync(Guid rowId, string? personId, string? role,
        decimal? share, DateOnly? dateOfBirth,
        string? ownerStreet, string? ownerNumber, string? ownerPostcode, string? ownerCity,
        string? partner, RelationKind partnerKind) => ActAsync(OwnersStep, (viewer, ct) =>
            _wizard.ConfirmOwnerAsync(viewer, UserId, Id, rowId,
                new BulkOwnerInput(
                    Guid.TryParse(personId, out var pid) ? pid : null,
                    role ?? "director",
                    share, dateOfBirth,
                    ownerStreet, ownerNumber, ownerPostcode, ownerCity,
                    string.IsNullOrEmpty(partner) ? null : partner,
                    partnerKind == 0 ? RelationKind.Spouse : partnerKind), ct));

    /// <summary>Drops an owner's card.</summary>
    public Task<IActionResult> OnPostDropOwnerAsync(Guid rowId) =>
        ActAsync(OwnersStep, (viewer, ct) => _wizard.DropOwnerAsync(viewer, UserId, Id, rowId, ct));

    // ── Step 4, documents ─────────────────────────────────────────────

    /// <summary>Approves the group of files of one person.</summary>
    public Task<IActionResult> OnPostGroupAsync(Guid? personId) =>
        ActAsync(4, (viewer, ct) =>
            _wizard.ApproveGroupAsync(viewer, UserId, Id, personId, ct));

    /// <summary>One file moves to another pile.</summary>
    public Task<IActionResult> OnPostItemAsync(Guid itemId, BulkBucket to, string? owner) =>
        ActAsync(4, (viewer, ct) =>
            _wizard.DecideItemAsync(viewer, UserId, Id, itemId, to, owner, ct));

    public Task<IActionResult> OnPostRestAsync() =>
        ActAsync(4, (viewer, ct) => _wizard.RestNotNeededAsync(viewer, UserId, Id, ct));

    /// <summary>"This one is not needed": every file from one sender goes to the not-needed pile.</summary>
    public Task<IActionResult> OnPostSenderAsync(string? sender) =>
        ActAsync(4, (viewer, ct) =>
            _wizard.DecideSenderAsync(viewer, UserId, User.Identity?.Name, Id, sender,
                BulkBucket.NotNeeded, ct));

    // ── Step 5, questions ─────────────────────────────────────────────

    /// <summary>The share per owner, read from the share-{id} fields. Sent from the owners step, it returns there.</summary>
    public Task<IActionResult> OnPostSharesAsync(bool equal, int? back) =>
        ActAsync(back == OwnersStep ? OwnersStep : QuestionsStep, (viewer, ct) =>
            _questions.AnswerSharesAsync(viewer, UserId, Id, equal,
                Request.Form.Keys.Where(k => k.StartsWith("share-", StringComparison.Ordinal) && Guid.TryParse(k[6..], out _))
                    .ToDictionary(k => Guid.Parse(k[6..]), k => BulkIntakeQuestions.ParsePercent(Request.Form[k])), ct));

    /// <summary>Whether a contact person signs.</summary>
    public Task<IActionResult> OnPostContactAsync(Guid personId, bool signs) =>
        ActAsync(QuestionsStep, (viewer, ct) =>
            _questions.AnswerContactAsync(viewer, UserId, Id, personId, signs, ct));

    public Task<IActionResult> OnPostPartnersAsync(List<Guid>? asked) =>
        ActAsync(QuestionsStep, (viewer, ct) => _questions.AnswerPartnersAsync(viewer, UserId, Id,
            (asked ?? new List<Guid>()).Select(p => new BulkIntakeQuestions.PartnerAnswer(
                p, Request.Form["partner-" + p], Enum.TryParse<RelationKind>(Request.Form["kind-" + p], out var k)
                    ? k : RelationKind.Spouse,
                Request.Form["name-" + p])).ToList(), ct));

    public Task<IActionResult> OnPostSinceAsync(DateOnly? since) =>
        ActAsync(QuestionsStep, (viewer, ct) => _questions.AnswerSinceAsync(viewer, UserId, Id, since, ct));

    public Task<IActionResult> OnPostSkipAsync(string? code) =>
        ActAsync(QuestionsStep, (viewer, ct) => _questions.SkipAsync(viewer, UserId, Id, code!, ct));

    /// <summary>Skips all open questions.</summary>
    public Task<IActionResult> OnPostSkipAllAsync() =>
        ActAsync(DoneStep, (viewer, ct) => _questions.SkipAsync(viewer, UserId, Id, "all", ct));

    // ── Step 6, approve ───────────────────────────────────────────────

    public async Task<IActionResult> OnPostApproveAsync()
    {
        var viewer = await _requests.ViewerAsync(User);
        var found = await _bulk.FindAsync(viewer, UserId, Id);
        if (found is null) return NotFound();
        // Progress is worked out from the intake just read, not from the page that sent the form.
        var progress = await _wizard.ProgressAsync(found);
        // Approving waits until every step is done; otherwise the page
        // goes back to the current step.
        if (!progress.ReadyToFinish)
        {
            TempData["Error"] = _localizer["Finish the steps above first."].Value;
            return RedirectToPage(new { id = Id, step = progress.Current });
        }
        return await ActAsync(DoneStep, async (v, ct) =>
        {
            await _bulk.ApproveAsync(v, UserId, User.Identity?.Name, Id, ct);
            return _localizer["Approved. The important files are filed in the background; the rest is deleted after that."].Value;
        });
    }

    // ── Plumbing ──────────────────────────────────────────────────────

    /// <summary>
    /// Runs an action and sends the page to the given step. A
    /// BulkIntakeException comes back as a message rather than an error
    /// page.
    /// </summary>
    private async Task<IActionResult> ActAsync(int step,
        Func<DocumentRequestViewer, CancellationToken, Task<string>> action)
    {
        var viewer = await _requests.ViewerAsync(User);
        // The visibility check runs here again, even where the caller already ran it, because
        // every handler that goes through ActAsync relies on this one check before the action
        // touches the intake.
        if (await _bulk.FindAsync(viewer, UserId, Id) is null) return NotFound();
        // The request's abort token reaches the action, so a closed browser can cancel the work; a
        // BulkIntakeException becomes a message, while any other exception still escapes to the
        // error page.
        try { TempData["Message"] = await action(viewer, HttpContext.RequestAborted); }
        catch (BulkIntakeException e) { TempData["Error"] = e.Message; }
        // Every action ends in a redirect to a GET, so a refresh after a post shows the page again
        // rather than sending the form twice.
        return RedirectToPage(new { id = Id, step });
    }

    /// <summary>An address packed into one form value.</summary>
    public static string Pack(BulkAddress a) => a.Packed;

    public static BulkAddress? Unpack(string? value) => BulkAddress.Unpack(value);

    private async Task<bool> LoadAsync()
    {
        var viewer = await _requests.ViewerAsync(User);
        SeesAll = viewer.SeesAll;
        var intake = await _bulk.FindAsync(viewer, UserId, Id);
        if (intake is null) return false;
        Intake = intake;
        // A stray step number behaves like nothing having been named.
        Progress = await _wizard.ProgressAsync(intake);
        // A step outside 1 to 6, including the unbound default of 0, falls back to the current
        // step from the progress, so a stray number never selects the summary branch by way of the
        // default case.
        Step = Step is >= 1 and <= Steps ? Step : Progress.Current;
        if (intake.CustomerId is { } cid)
            CompanyName = await _db.Customers.AsNoTracking().Where(c => c.Id == cid)
                .Select(c => c.DisplayName).SingleOrDefaultAsync();
        switch (Step)
        {
            case 1:
                Proposal = await _wizard.ProposalAsync(Id);
                AddressChoices = Proposal.OtherAddresses.ToList();
                // With a company linked, its address is shown, and the choices
                // are the locations the file named without the current one.
                if (intake.CustomerId is { } linked)
                {
                    var profile = await _db.CompanyProfiles.AsNoTracking()
                        .SingleOrDefaultAsync(p => p.CustomerId == linked);
                    var current = profile is null ? null : LocationAddress.Key(profile);
                    CompanyAddress = profile is null ? null
                        : CompanyLocations.AddressText(profile.Street, profile.HouseNumber,
                            profile.Postcode, profile.City, profile.Country);
                    // Locations come before other addresses, so when both name the same place the
                    // location's entry wins in DistinctBy; the current address is removed and at
                    // most six remain.
                    AddressChoices = Proposal.Locations
                        .Concat(Proposal.OtherAddresses)
                        .DistinctBy(a => a.Address.LocationKey ?? a.Address.Key)
                        .Where(a => a.Address.LocationKey != current)
                        .Take(6).ToList();
                }
                // Mode=choose: the register is searched, and the matches come back
                // beside the form.
                if (Mode == "choose")
                    SearchResults = await _wizard.SearchCompaniesAsync(viewer, Q);
                // Mode=change starts from the proposal unless a name or number
                // was typed already.
                if (Mode == "change" && string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(Kvk))
                {
                    Name = Proposal.Name;
                    Kvk = Proposal.KvkNumber;
                    Form = Proposal.LegalForm;
                    Street = Proposal.Address?.Street;
                    Number = Proposal.Address?.HouseNumber;
                    Postcode = Proposal.Address?.Postcode;
                    City = Proposal.Address?.City;
                }
                // The extract's persons are read only while no company is linked and the number on
                // the form still equals the proposal's, so a changed number never shows persons
                // from another company's extract.
                if (Mode == "confirm" && intake.CustomerId is null
                    && Proposal.ExtractItemId is { } read && Kvk == Proposal.KvkNumber)
                    ExtractPersons = await _wizard.ExtractPersonsAsync(viewer, UserId, Id, read);
                if (SeesAll)
                {
                    Managers = await _db.AccountManagers.AsNoTracking()
                        .Where(m => m.IsActive).OrderBy(m => m.DisplayName)
                        .Select(m => new SelectListItem(m.DisplayName, m.Id.ToString(), m.Id == intake.AccountManagerId))
                        .ToListAsync();
                    // The list is sorted again after the database ordering, by the portal's own
                    // alphabetical order.
                    Managers = Managers.Alphabetical();
                }
                break;
            case 2:
                Persons = await _wizard.PersonsAsync(intake);
                PeopleFiles = await _wizard.PeopleFilesAsync(intake);
                break;
            case OwnersStep:
                Owners = await _wizard.OwnerCardsAsync(intake);
                Persons = await _wizard.PersonsAsync(intake);
                Holdings = await _holdings.ListAsync(viewer, UserId, Id);
                // Without owners yet, the share questions are loaded here.
                if (Owners.Count == 0) Questions = await _questions.LoadAsync(intake);
                break;
            case 4:
                Documents = await _wizard.DocumentsAsync(intake, PageNumber);
                // Progress is read again after the documents page loads, so the counts shown match
                // that page.
                Progress = await _wizard.ProgressAsync(intake);
                break;
            case QuestionsStep:
                Questions = await _questions.LoadAsync(intake);
                break;
            default:
                Summary = await _wizard.SummaryAsync(intake);
                break;
        }
        return true;
    }

    public sealed record SharesView(Guid IntakeId, BulkQuestions Questions, int Step, bool Edit, bool Reviewing);

    public sealed record AddressChoicesView(Guid IntakeId, IReadOnlyList<BulkAddressCount> Choices);
}
