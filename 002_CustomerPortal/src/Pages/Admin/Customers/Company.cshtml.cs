namespace CustomerPortal.Pages.Admin.Customers;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Kvk;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.SelfService;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;

/// <summary>
/// The advisor's screen for one administrative company.
/// <para>
/// One page, one section open at a time: the section the advisor opens
/// becomes a form bound to <see cref="CompanyProfileInput"/>, and saving it
/// runs through <see cref="CompanyDataService"/>.
/// </para>
/// </summary>
[CompanyScope]
public partial class CompanyModel(
    AppDbContext db,
    CompanyProfiles profiles,
    CompanyDataService data,
    PersonProposals proposals,
    DocumentRequestService requests,
    SbiActivities sbi,
    KvkApi kvk,
    KvkProfileUpdate kvkUpdate,
    CompanyLocations locations,
    KvkLocationImport locationImport,
    IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>The company record being edited (the admin <c>Customer</c> id).</summary>
    [BindProperty(SupportsGet = true)]
    public Guid Id { get; set; }

    /// <summary>What the advisor types into the section being edited.</summary>
    [BindProperty]
    public CompanyProfileInput Input { get; set; } = new();

    /// <summary>The section shown as a form; the rest are read-only summaries.</summary>
    [BindProperty(SupportsGet = true)]
    public string? Edit { get; set; }

    /// <summary>The company record being shown.</summary>
    public Customer? Customer { get; private set; }

    /// <summary>Customer proposals waiting for this advisor, keyed by field.</summary>
    public Dictionary<string, List<PersonProposal>> Proposals { get; private set; } = [];

    /// <summary>Proposals for a company this advisor does not look after.</summary>
    public int OtherProposals { get; private set; }

    /// <summary>True when the sign-in may change proposals of this company.</summary>
    public bool MayReview { get; private set; }

    /// <summary>The advisors, for the contact form's advisor choice.</summary>
    public List<SelectListItem> Advisors { get; private set; } = [];

    /// <summary>The portal languages, for the contact form's language choice.</summary>
    public List<SelectListItem> LanguageOptions { get; } =
        Languages.All
            .Select(code => new SelectListItem(Languages.Name(code), code))
            .ToList();

    /// <summary>The other company this one is part of, named in the form.</summary>
    public Customer? Parent { get; private set; }

    /// <summary>The companies that are part of this one.</summary>
    public List<Customer> Subsidiaries { get; private set; } = [];

    /// <summary>How many person records this advisor looks after on the card.</summary>
    public int PeopleCount { get; private set; }

    /// <summary>How many accounts the card holds.</summary>
    public int Accounts { get; private set; }

    /// <summary>The recent changes to the record, for the history tab.</summary>
    public List<AuditEvent> Events { get; private set; } = [];

    /// <summary>A send-back about the legal form, answered once on this screen.</summary>
    [TempData]
    public string? LegalFormChanged { get; set; }

    /// <summary>
    /// The section a key is shown in: the one it was asked in, mail and
    /// invoice address together or the page could not say which list the
    /// address belongs in. The section a key belongs to: a proposal for it
    /// can only be accepted on that section's screen.
    /// </summary>
    public static string SectionOf(string key) =>
        CompanyFields.Find(key)?.Section ??
        (key == "SeparateInvoiceAddress" ? "address" : "general");

    /// <summary>True when the advisor is editing this section.</summary>
    public bool IsEditing(string section) =>
        string.Equals(Edit, section, StringComparison.Ordinal);

    /// <summary>The read-only facts about the company.</summary>
    public CompanyProfile? Profile { get; private set; }

    /// <summary>The logo's version, to open it from the browser cache when it has not changed.</summary>
    public string? LogoVersion { get; private set; }

    /// <summary>True when the company has people to pay: employees or employers.</summary>
    public bool HasPeople { get; private set; }

    /// <summary>
    /// The activities on screen. The first row is the main activity; removing
    /// the main one means making another main first, there is no empty one.
    /// </summary>
    [BindProperty]
    public List<SbiRow> Sbi { get; set; } = [];

    /// <summary>Which of them is the main activity.</summary>
    [BindProperty]
    public int? SbiMain { get; set; }

    /// <summary>What was wrong with the list as posted, one line each.</summary>
    public List<string> SbiErrors { get; private set; } = [];

    /// <summary>The company's activities as they are saved.</summary>
    public List<CompanySbiActivity> Activities { get; private set; } = [];

    /// <summary>The number locations, behind the locations list.</summary>
    public KvkSettings Kvk { get; private set; } = new();

    /// <summary>
    /// The compare of a number-update, or the overview when just fetching.
    /// </summary>
    public KvkPreview? KvkPreview { get; private set; }

    /// <summary>Companies the KvK name search matched.</summary>
    public List<KvkSearchResult>? KvkResults { get; private set; }

    /// <summary>
    /// A KvK error response, shown verbatim (it is already in the admin's
    /// language, for the one whose number is wrong).
    /// </summary>
    public string? KvkError { get; private set; }

    /// <summary>The number or name the advisor searched with, whether found or not.</summary>
    [BindProperty]
    public string? KvkQuery { get; set; }

    /// <summary>The KvK verdict, behind the legal-form field.</summary>
    public ClientKind Kind { get; private set; }

    /// <summary>The fields of a KvK name search.</summary>
    [BindProperty]
    public string? KvkSearchName { get; set; }

    /// <summary>City, optional.</summary>
    [BindProperty]
    public string? KvkSearchCity { get; set; }

    /// <summary>The company's locations, the main one first, as they are saved.</summary>
    public List<CompanyLocation> Locations { get; private set; } = [];

    /// <summary>
    /// Locations that look like the same one written twice.
    /// </summary>
    public List<DuplicateLocations.Pair> PossibleDuplicates { get; private set; } = [];

    /// <summary>What the location form is bound to, in the group's convention.</summary>
    public sealed record LocationForm(LocationInput Input, Guid? LocationId, string Prefix);

    /// <summary>The location being added or edited, bound like the rest of the form.</summary>
    [BindProperty]
    public LocationInput Location { get; set; } = new();

    /// <summary>Which location the form is for: none for a new one, or the one being edited.</summary>
    public Guid? LocationFormFor { get; private set; }

    /// <summary>What was wrong with the location as posted, one line each.</summary>
    public List<string> LocationErrors { get; private set; } = [];

    /// <summary>
    /// The new locations found at the number just fetched, not yet compared
    /// against the current list; shown before the checkboxes are ticked.
    /// </summary>
    public KvkLocationPreview? LocationPreview { get; private set; }

    /// <summary>Who asked for the change now awaiting a decision, for the line above it.</summary>
    public string? PendingRequestedBy { get; private set; }

    /// <summary>Shows the record for one section: read-only, or a form.</summary>
    public async Task<IActionResult> OnGetAsync()
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        // Filled from the record, so the form shows what is saved
        Input = CompanyProfileInput.From(Customer!, Profile!);
        return Page();
    }

    /// <summary>Saves a number location from the add-a-location form.</summary>
    public async Task<IActionResult> OnPostSaveLocationAsync(Guid? locationId)
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        // Binding errors for the location form are gathered first, then the service's own checks
        // are added, so both show together.
        LocationErrors = ModelState.Where(kv => kv.Key.StartsWith("Location.", StringComparison.Ordinal))
            .SelectMany(kv => kv.Value!.Errors.Select(e => e.ErrorMessage)).ToList();
        LocationErrors.AddRange(locations.Validate(Location).Values);
        // An empty string stands for nothing to report here: the save is skipped when there are
        // already errors.
        var result = LocationErrors.Count == 0
            ? await locations.SaveAsync(Id, locationId, Location, await ActorNameAsync(),
                HttpContext.RequestAborted)
            : "";
        // Null from the save means the location or company was not found, which is not a form
        // error.
        if (result == null)
        {
            return NotFound();
        }
        if (result.Length > 0)
        {
            LocationErrors.Add(result);
        }

        if (LocationErrors.Count > 0)
        {
            // Back to the form, keeping what was typed
            var input = Location;
            // ResetForm rebinds Location from nothing, so the typed input is put back right after.
            ResetForm(keepSbi: false);
            Location = input;
            // Guid.Empty marks a new location whose form stays open; null would mean no form is
            // shown at all.
            LocationFormFor = locationId ?? Guid.Empty;
            return Page();
        }
        TempData["Message"] = L["Location saved."].Value;
        return RedirectToPage(null, null, new { id = Id }, "locations");
    }

    /// <summary>Makes a location the main one; the company record takes its address.</summary>
    public async Task<IActionResult> OnPostMainLocationAsync(Guid locationId)
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        if (!await locations.MakeMainAsync(Id, locationId, await ActorNameAsync(), HttpContext.RequestAborted))
        {
            return NotFound();
        }
        TempData["Message"] = L["This is now the main location. Its address is the company's address."].Value;
        return RedirectToPage(null, null, new { id = Id }, "locations");
    }

    /// <summary>Merges two locations the advisor sees is the same one written twice.</summary>
    public async Task<IActionResult> OnPostMergeLocationsAsync(Guid keepId, Guid twinId)
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        var result = await locations.MergeDuplicateAsync(Id, keepId, twinId, await ActorNameAsync(),
            HttpContext.RequestAborted);
        TempData[result == null ? "Message" : "Error"] = result == null
            ? L["The two locations are now one."].Value
            : L[result].Value;
        return RedirectToPage(null, null, new { id = Id }, "locations");
    }

    /// <summary>Keeps both locations, when they are not the same one after all.</summary>
    public async Task<IActionResult> OnPostKeepLocationsAsync(Guid keepId, Guid twinId)
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        var merged = await locations.KeepBothAsync(Id, keepId, twinId, await ActorNameAsync(),
            HttpContext.RequestAborted);
        // False means the pair did not qualify to be kept, not that a record was missing.
        TempData[merged ? "Message" : "Error"] = merged
            ? L["Both locations are kept."].Value
            : L["These locations are not at the same address, or each has its own vestigingsnummer."].Value;
        return RedirectToPage(null, null, new { id = Id }, "locations");
    }

    /// <summary>Removes a location the advisor was told to remove.</summary>
    public async Task<IActionResult> OnPostRemoveLocationAsync(Guid locationId)
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        var result = await locations.RemoveAsync(Id, locationId, await ActorNameAsync(), HttpContext.RequestAborted);
        // A non-null result is already the message to show, and it is not passed through the
        // localizer the way the merge result is.
        TempData[result == null ? "Message" : "Error"] = result ?? L["Location removed."].Value;
        return RedirectToPage(null, null, new { id = Id }, "locations");
    }

    /// <summary>Opens the locations fetch as its own question: not tied to a name change.</summary>
    public async Task<IActionResult> OnPostFetchLocationsAsync()
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        ResetForm(keepSbi: false);
        if (Profile!.KvkNumber is not { } number)
        {
            KvkError = L["Save the company's KvK number first; KVK lists the locations by it."];
            return Page();
        }

        (LocationPreview, KvkError) = await locationImport.PreviewAsync(
            Id, number, HttpContext.RequestAborted);
        KvkError = KvkError == null ? null : L[KvkError].Value;
        return Page();
    }

    /// <summary>
    /// Takes over the vestigingen the advisor ticked: a new one as a location,
    /// a changed one updated. Never a removal; that is its own button.
    /// </summary>
    public async Task<IActionResult> OnPostImportLocationsAsync(
        string? answer, List<string>? take)
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        // A ticked number is only kept when it is already in normalized form, so altered or badly
        // formed values drop out; duplicates count once.
        var numbers = (take ?? [])
            .Where(n => DutchNumbers.NormalizeVestigingsnummer(n) == n)
            .Distinct().ToList();
        // With nothing ticked, the cached preview is shown again; null from ReopenAsync means the
        // cached answer has expired.
        if (numbers.Count == 0)
        {
            ResetForm(keepSbi: false);
            LocationPreview = await locationImport.ReopenAsync(Id, answer, HttpContext.RequestAborted);
            KvkError = LocationPreview == null
                ? L["The details from KVK are older than 30 minutes. Fetch them again."]
                : L["Tick the locations you want to take over."];
            return Page();
        }

        var mine = await locationImport.ImportAsync(Id, answer, numbers, await ActorNameAsync(),
            HttpContext.RequestAborted);
        // Null means the cached KvK answer behind this import had expired, so nothing was taken
        // over.
        if (mine == null)
        {
            TempData["Error"] = L["The details from KVK are older than 30 minutes. Fetch them again."].Value;
        }
        else
        {
            TempData["Message"] = (mine.Changes.Count == 0
                ? L["No changes."]
                : L["The locations from KVK were taken over."]).Value;
            // Problems go in Error beside the Message, so a partial import shows both.
            if (mine.Problems.Count > 0)
            {
                TempData["Error"] = L["Some locations could not be fetched: {0}",
                    string.Join(" ", mine.Problems.Select(p => L[p].Value))].Value;
            }
        }
        return RedirectToPage(null, null, new { id = Id }, "locations");
    }

    /// <summary>Saves the activities: the whole list, in one request.</summary>
    public async Task<IActionResult> OnPostSbiAsync()
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        // The index is taken before filtering, so SbiMain, which is a row position on screen,
        // still points at the right row after removed or empty rows drop out.
        var entries = Sbi
            .Select((row, index) => (row, index))
            .Where(r => !r.row.Remove && !string.IsNullOrWhiteSpace(r.row.Code))
            .Select(r => new SbiEntry(
                SbiCodes.Normalize(r.row.Code) ?? r.row.Code!.Trim(), r.row.Description,
                IsMain: r.index == SbiMain))
            .ToList();
        SbiErrors = sbi.Validate(entries)
            .Select(p => p.Item1 >= 0 ? $"{entries[p.Item1].Code}: {p.Item2}" : p.Item2)
            .Distinct().ToList();
        if (SbiErrors.Count > 0)
        {
            // keepSbi keeps the rows as posted, so the advisor can fix them rather than retype
            // them.
            ResetForm(keepSbi: true);
            return Page();
        }

        var changed = await sbi.SaveAsync(Id, entries, HttpContext.RequestAborted);
        TempData["Message"] = changed ? L["SBI activities saved."].Value : L["No changes."].Value;
        return RedirectToPage(null, null, new { id = Id }, "sbi");
    }

    /// <summary>
    /// Looks up what the advisor typed: a KvK number opens the comparison,
    /// anything else is searched by name. An empty field searches for the
    /// company's own name in its own city.
    /// </summary>
    public async Task<IActionResult> OnPostFindKvkAsync()
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        // The dedicated query field comes first; the KvK number field of the general form is the
        // fallback.
        var query = (KvkQuery ?? Input.KvkNumber)?.Trim();
        // Anything that normalizes to a KvK number is treated as a number lookup, not a name
        // search.
        if (DutchNumbers.NormalizeKvk(query) is { } number)
        {
            return await FetchAsync(number);
        }

        ResetForm(keepSbi: false);
        KvkQuery = query;
        var typed = !string.IsNullOrWhiteSpace(query);
        // An empty field searches the saved legal name, or the display name without one.
        var name = typed ? query! : Profile!.LegalName ?? Customer!.DisplayName;
        if (name.Length < 2)
        {
            KvkError = L["Enter at least two letters of the name."];
            return Page();
        }

        // The saved city only narrows the search when the name was not typed.
        var search = await kvk.SearchAsync(name, typed ? null : Profile!.City, HttpContext.RequestAborted);
        if (search.Ok)
        {
            KvkResults = search.Value;
        }
        else
        {
            KvkError = L[KvkApi.Message(search.Problem)];
        }

        return Page();
    }

    /// <summary>Fetches KvK and shows the comparison.</summary>
    /// <remarks>
    /// Without a number, the one in the field is used, and failing that the
    /// saved one.
    /// </remarks>
    public async Task<IActionResult> OnPostFetchKvkAsync(string? number)
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        // The saved number is used only when neither the argument nor the form field yields a
        // valid one.
        number = DutchNumbers.NormalizeKvk(number ?? Input.KvkNumber) ?? Profile!.KvkNumber;
        return await FetchAsync(number);
    }

    private async Task<IActionResult> FetchAsync(string? kvkNumber)
    {
        ResetForm(keepSbi: false);
        // Null means no valid number came in and none was saved.
        if (kvkNumber == null)
        {
            KvkError = L["Enter a KvK number of 8 digits first, or search by name."];
            return Page();
        }

        (KvkPreview, KvkError) = await kvkUpdate.PreviewAsync(
            Id, kvkNumber, HttpContext.RequestAborted);
        KvkError = KvkError == null ? null : L[KvkError].Value;
        return Page();
    }

    /// <summary>Writes the ticked fields of the fetched KvK answer that the preview carries.</summary>
    public async Task<IActionResult> OnPostApplyKvkAsync(string? sealedAnswer, List<string> selected)
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        try
        {
            var written = await kvkUpdate.ApplyAsync(Id, sealedAnswer ?? "", selected, await ActorAsync(), HttpContext.RequestAborted);
            TempData["Message"] = L["Taken over from the KvK: {0}.", string.Join(", ", written.Select(w => L[w].Value))].Value;
        }
        catch (KvkProfileUpdateExpired e)
        {
            TempData["Error"] = L[e.Message].Value;
        }

        return RedirectToPage(null, null, new { id = Id }, "kvk");
    }

    /// <summary>KvK name search, for when the number is not known.</summary>
    public async Task<IActionResult> OnPostSearchKvkAsync()
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        ResetForm(keepSbi: false);
        // The length check is on the trimmed name, so spaces alone do not count as letters.
        if (string.IsNullOrWhiteSpace(KvkSearchName) || KvkSearchName.Trim().Length < 2)
        {
            KvkError = L["Enter at least two letters of the name."];
            return Page();
        }

        var search = await kvk.SearchAsync(KvkSearchName, KvkSearchCity, HttpContext.RequestAborted);
        if (search.Ok)
        {
            KvkResults = search.Value;
        }
        else
        {
            KvkError = L[KvkApi.Message(search.Problem)];
        }

        return Page();
    }

    /// <summary>Saves the form of the section being edited.</summary>
    public async Task<IActionResult> OnPostAsync(string? section)
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        // Only the fields of that section are saved and validated: the form of
        // another section was never shown, and must not be changed by it.
        var posted = CompanyProfileInput.Posted(Request.Form, "Input.");
        if (section != null)
        {
            // Without a section every posted field is saved; with one, a field from another
            // section is dropped even if the browser sent it.
            posted = posted.Where(k => SectionOf(k) == section).ToList();
        }

        var values = Input.Values(posted);
        var errors = new Dictionary<string, string>();
        // Only model errors for fields of the saved section are reported; a validation error on a
        // field that was not posted would otherwise block the save of an unrelated section. The
        // key is cut after "Input." so it matches the names in the posted list.
        foreach (var (key, message) in ModelState
                     .Where(kv => kv.Value!.Errors.Count > 0
                        && kv.Key.StartsWith("Input.", StringComparison.Ordinal)
                        && posted.Contains(kv.Key[("Input".Length + 1)..]))
                     .ToDictionary(kv => kv.Key[("Input".Length + 1)..], kv => kv.Value!.Errors[0].ErrorMessage))
        {
            // TryAdd keeps the first message for a key, so a binding error wins over the service's
            // own check of the same field.
            errors.TryAdd(key, message);
        }

        foreach (var (key, message) in data.Validate(values, Profile!.Country, false))
        {
            errors.TryAdd(key, message);
        }

        var saved = errors.Count == 0
            ? await data.SaveAsync(Id, values, await ActorAsync(), "staff", null, HttpContext.RequestAborted)
            : null;
        // A save that fails in the service replaces the earlier errors, which were empty anyway
        // since the save only runs when there were none.
        if (saved is { Ok: false })
        {
            errors = saved.Errors;
        }

        if (errors.Count > 0)
        {
            // The form keeps what the advisor typed, even what is being thrown away
            var typed = Input;
            // The model state is cleared before the page is reloaded, so the inputs render from
            // the refilled Input rather than from the raw posted values.
            ModelState.Clear();
            // The record is loaded again so the summaries of the other sections show what is
            // saved, not what failed.
            await LoadAsync();
            Input = CompanyProfileInput.From(Customer!, Profile!);
            // Only posted keys that are also properties of CompanyProfileInput are copied back;
            // other keys have nothing on the form to refill.
            foreach (var key in posted.Where(k => typeof(CompanyProfileInput).GetProperty(k) != null))
            {
                var property = typeof(CompanyProfileInput).GetProperty(key)!;
                property.SetValue(Input, property.GetValue(typed));
            }
            foreach (var (key, message) in errors)
            {
                ModelState.AddModelError("Input." + key, message);
            }

            // Without a section, the form reopens on the section of the first error, so the
            // advisor sees at least one message next to its field.
            Edit = section ?? SectionOf(errors.Keys.First());
            return Page();
        }

        // The order matters: no changes comes first, then a pending bank account, and only then
        // the plain saved message.
        var message2 = saved!.Changes.Count == 0
            ? L["No changes."].Value
            : saved.BankChangePending
                ? L["Saved. The new bank account waits for confirmation."].Value
                : L["Company details saved. The advisor is told by email."].Value;
        if (saved.FolderMessage is { } folderMessage)
        {
            message2 = message2 + " " + folderMessage;
        }
        TempData["Message"] = message2;
        NoteLegalForm(saved.LegalFormChanged);
        return RedirectToPage(null, null, new { id = Id }, section);
    }

    /// <summary>Accepts or rejects a proposal about this company.</summary>
    public async Task<IActionResult> OnPostProposalAsync(Guid proposalId, bool accept, string? note)
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        var proposal = await db.PersonProposals.AsNoTracking()
            .SingleOrDefaultAsync(
                p => p.Id == proposalId && p.CustomerId == Id && p.Status == ProposalStatus.Pending,
                HttpContext.RequestAborted);
        // A proposal that is no longer pending, or belongs to another company or is not a company
        // proposal, is treated as already handled.
        if (proposal == null || !PersonProposals.IsCompanyProposal(proposal))
        {
            TempData["Error"] = L["This proposal was already handled."].Value;
            return RedirectToPage(null, null, new { id = Id }, "proposals");
        }

        var viewer = await requests.ViewerAsync(User, HttpContext.RequestAborted);
        var name = (await ActorAsync()).Name;
        // The legal form is read before the decision so a change made by accepting the proposal
        // can be noted below.
        var formBefore = Profile!.LegalForm;
        if (accept)
        {
            var (applied, problems) = await proposals.ApproveAsync(
                viewer, [proposalId], note, name, HttpContext.RequestAborted);
            TempData[applied > 0 ? "Message" : "Error"] = applied > 0
                ? L["Proposal accepted and saved."].Value
                : problems.Count > 0 ? string.Join(" ", problems) : L["You may not review this proposal."].Value;
        }
        else
        {
            var applied = await proposals.RejectAsync(
                viewer, [proposalId], note, name, HttpContext.RequestAborted);
            TempData[applied > 0 ? "Message" : "Error"] = applied > 0
                ? L["Proposal rejected. The details stay as they were."].Value
                : L["You may not review this proposal."].Value;
        }

        // A customer's proposal has the same power as the advisor's own edit:
        // if it changed the legal form, that change is noted here too.
        var formAfter = (await profiles.GetAsync(Id, HttpContext.RequestAborted))!.LegalForm;
        if (formAfter != formBefore)
        {
            NoteLegalForm(new LegalFormChange(Id, formBefore, formAfter, name, "proposal"));
        }

        return RedirectToPage(null, null, new { id = Id },
            CompanyFields.FromProposal(proposal.Field)?.Section);
    }

    /// <summary>Deletes the record. Administrators only; see <see cref="CustomerRemoval"/>.</summary>
    public async Task<IActionResult> OnPostDeleteAsync([FromServices] CustomerRemoval removal)
    {
        // Deleting is checked against the administrator role here, on top of the page's company
        // scope.
        if (!StaffScopes.IsAdministrator(User))
        {
            return Forbid();
        }

        // Null means the record was not found.
        var removed = await removal.DeleteAsync(Id, default);
        if (removed == null)
        {
            return NotFound();
        }

        TempData["Message"] = L["Company {0} deleted, with {1} account(s).", removed.DisplayName, removed.Users] + " " +
            (removed.SharePointFolderUrl == null
                ? L["Any files stay in SharePoint."].Value
                : L["The files stay in SharePoint: {0}", removed.SharePointFolderUrl].Value);
        return RedirectToPage("Index");
    }

    private void NoteLegalForm(LegalFormChange? change)
    {
        if (change != null)
        {
            // Both forms are joined by "|" into one TempData string, which the page reads back
            // once.
            LegalFormChanged = $"{change.Before}|{change.After}";
        }
    }

    /// <summary>Accepts a mail address whose deliveries failed.</summary>
    public async Task<IActionResult> OnPostConfirmMailAddressAsync(bool invoice)
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        if (await data.ConfirmMailAddressAsync(Id, invoice, await ActorAsync(), HttpContext.RequestAborted))
        {
            TempData["Message"] = L["Confirmed. Mail from this address is linked to the company again."].Value;
        }
        else
        {
            TempData["Error"] = L["There is no address to confirm, or it was confirmed already."].Value;
        }

        return RedirectToPage(null, null, new { id = Id }, "address");
    }

    /// <summary>Accepts the bank account the customer asked to change to.</summary>
    public async Task<IActionResult> OnPostConfirmBankAsync()
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        if (await data.ConfirmBankAccountAsync(Id, await ActorAsync(), HttpContext.RequestAborted))
        {
            TempData["Message"] = L["Bank account confirmed. The customer's advisor is told by email."].Value;
        }
        else
        {
            TempData["Error"] = L["There was no bank account waiting for confirmation."].Value;
        }

        return RedirectToPage(null, null, new { id = Id }, "bank");
    }

    /// <summary>Rejects the bank account the customer asked to change to.</summary>
    public async Task<IActionResult> OnPostRejectBankAsync()
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        if (await data.RejectBankAccountAsync(Id, await ActorAsync(), HttpContext.RequestAborted))
        {
            TempData["Message"] = L["The requested bank account was rejected. The account in use stays."].Value;
        }
        else
        {
            TempData["Error"] = L["There was no bank account waiting for confirmation."].Value;
        }

        return RedirectToPage(null, null, new { id = Id }, "bank");
    }

    /// <summary>Sets the company's logo.</summary>
    public async Task<IActionResult> OnPostLogoAsync(IFormFile? logo)
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        var failure = await data.SetLogoAsync(Id, logo, await ActorAsync(), HttpContext.RequestAborted);
        if (failure == null)
        {
            TempData["Message"] = L["Logo saved."].Value;
        }
        else
        {
            TempData["Error"] = failure;
        }

        return RedirectToPage(null, null, new { id = Id }, "logo");
    }

    /// <summary>Removes the company's logo.</summary>
    public async Task<IActionResult> OnPostRemoveLogoAsync()
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        await data.RemoveLogoAsync(Id, await ActorAsync(), HttpContext.RequestAborted);
        TempData["Message"] = L["Logo removed."].Value;
        return RedirectToPage(null, null, new { id = Id }, "logo");
    }

    /// <summary>Checks the company's VAT number.</summary>
    public async Task<IActionResult> OnPostCheckVatAsync()
    {
        if (!await LoadAsync())
        {
            return NotFound();
        }

        var (worked, detail) = await data.CheckVatAsync(Id, HttpContext.RequestAborted);
        TempData[worked ? "Message" : "Error"] = detail;
        return RedirectToPage(null, null, new { id = Id }, "general");
    }

    private void ResetForm(bool keepSbi)
    {
        ModelState.Clear();
        Input = CompanyProfileInput.From(Customer!, Profile!);
        if (!keepSbi)
        {
            Sbi = Activities.Select(a => new SbiRow { Code = a.Code, Description = a.Description }).ToList();
            // SbiMain stays null when no saved activity is the main one.
            SbiMain = Activities.FindIndex(a => a.IsMain) is >= 0 and var index ? index : null;
        }
    }

    private async Task<string> ActorNameAsync() => (await ActorAsync()).Name;

    private async Task<ProfileActor> ActorAsync()
    {
        // The name-identifier claim is expected to be a Guid; the parse throws when it is missing
        // or not one.
        var id = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
        // The stored display name is preferred, then the sign-in name, and an empty name last.
        var name = await db.Users.AsNoTracking().Where(u => u.Id == id).Select(u => u.DisplayName)
            .SingleOrDefaultAsync() ?? User.Identity?.Name ?? "";
        return new ProfileActor(id, name, false);
    }

    /// <summary>One activity row; Remove marks the stored activity for removal.</summary>
    public class SbiRow
    {
        /// <summary>The activity's code.</summary>
        public string? Code { get; set; }

        /// <summary>The activity's table description.</summary>
        public string? Description { get; set; }

        /// <summary>Mark the stored activity for removal.</summary>
        public bool Remove { get; set; }
    }
}
