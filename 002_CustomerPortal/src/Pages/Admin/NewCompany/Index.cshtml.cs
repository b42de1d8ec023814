using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Pages.Admin.Customers;
using CustomerPortal.Services;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Kvk;
using CustomerPortal.Services.Kvk.Dataservice;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Onboarding;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.DataProtection;
using CustomerPortal.Services.Lists;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.NewCompany;

using KvkDataservice = CustomerPortal.Services.Kvk.Dataservice.KvkDataservice;

/// <summary>
/// A company that is about to become a client, which is where it starts life.
///
/// The details are filled in from the KvK (by number or by name), from a KvK extract or from the
/// KVK Dataservice, or typed in by hand. Companies already being set up are listed here so the
/// wizard can be continued where it stopped.
/// </summary>
[CompanyScope(new[] { nameof(CustomerId) })]
public class IndexModel : PageModel
{
    private readonly AppDbContext db;
    private readonly CompanyCreation creation;
    private readonly CompanyProfiles profiles;
    private readonly CompanyDataService data;
    private readonly KvkApi kvk;
    private readonly KvkLocationImport locationImport;
    private readonly KvkExtractImport extracts;
    private readonly IDataProtectionProvider protection;
    private readonly TimeProvider clock;
    private readonly OnboardingService onboarding;
    private readonly NewCompanyWizard wizard;
    private readonly DocumentRequestService requests;
    private readonly KvkHoldings holdings;
    private readonly KvkDataservice dataservice;
    private readonly IStringLocalizer<SharedResource> L;

    public IndexModel(AppDbContext db, CompanyCreation creation, CompanyProfiles profiles,
                      CompanyDataService data, KvkApi kvk, KvkLocationImport locationImport,
                      KvkExtractImport extracts,
                      IDataProtectionProvider protection, TimeProvider clock,
                      OnboardingService onboarding, NewCompanyWizard wizard,
                      DocumentRequestService requests, KvkHoldings holdings,
                      KvkDataservice dataservice, IStringLocalizer<SharedResource> L)
    {
        this.db = db;
        this.creation = creation;
        this.profiles = profiles;
        this.data = data;
        this.kvk = kvk;
        this.locationImport = locationImport;
        this.extracts = extracts;
        this.protection = protection;
        this.clock = clock;
        this.onboarding = onboarding;
        this.wizard = wizard;
        this.requests = requests;
        this.holdings = holdings;
        this.dataservice = dataservice;
        this.L = L;
    }

    [BindProperty]
    public InputModel Input { get; set; } = new();

    /// <summary>
    /// The KvK number to look up, typed on its own, without the form around it.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Number { get; set; }

    /// <summary>
    /// A company to search for by name, typed on its own, without the form around it.
    /// </summary>
    [BindProperty]
    public string? SearchName { get; set; }

    /// <summary>An existing company this wizard is being continued for, when it is not a new one.</summary>
    [BindProperty(SupportsGet = true)]
    public Guid? CustomerId { get; set; }

    /// <summary>The existing company being onboarded, shown in the wizard's place.</summary>
    public Customer? Saved { get; private set; }

    /// <summary>
    /// The KvK extract the details were last filled in from, with the company's name: set when
    /// they were filled in that way, so the result line can say which file they came from.
    /// </summary>
    public string? ExtractForCompany { get; private set; }

    /// <summary>
    /// True when the details were last filled in from the KVK Dataservice rather than from a file:
    /// the result line and the warnings are different whichever way they came in.
    /// </summary>
    public bool FromDataservice { get; private set; }

    /// <summary>
    /// The entries in the extract: how many there were, which says whether the details filled
    /// in automatically came out complete.
    /// </summary>
    public int ExtractEntries { get; private set; }

    /// <summary>The extract the new company was filled in from, sealed for it, so that its people and holdings are added next.</summary>
    public string? NewExtract { get; private set; }

    /// <summary>
    /// Companies that were set up before signing and have not been finished or abandoned.
    /// </summary>
    public List<Row> Open { get; private set; } = [];

    /// <summary>
    /// The number of days between the reminders sent for companies still being set up.
    /// </summary>
    public int ReminderDays { get; private set; }

    public bool IsOwner => User.IsInRole("Owner");

    /// <summary>The city to narrow the name search by.</summary>
    [BindProperty]
    public string? SearchCity { get; set; }

    /// <summary>True once the KvK details have been filled in; the rest of the form follows.</summary>
    public bool Details { get; private set; }

    /// <summary>This environment's settings, so the page says which API it will ask when it asks.</summary>
    public KvkSettings Kvk { get; private set; } = new();

    /// <summary>The same, for the dataservice.</summary>
    public KvkDataserviceSettings Dataservice { get; private set; } = new();

    /// <summary>The company KvK found for the number looked up.</summary>
    public KvkCompany? Found { get; private set; }

    /// <summary>Its locations, when that call succeeded: the details do without them.</summary>
    public KvkBranchList? FoundLocations { get; private set; }

    /// <summary>The environment the two came from.</summary>
    public KvkEnvironment FoundIn { get; private set; }

    /// <summary>What the name search returned.</summary>
    public List<KvkSearchResult>? Results { get; private set; }

    /// <summary>Something worth saying about the search's outcome.</summary>
    public string? Notice { get; private set; }

    /// <summary>True when the notice is one an administrator has to act on, so it gets the alert treatment.</summary>
    public bool NoticeIsSetup { get; private set; }

    /// <summary>A problem that means nothing was done.</summary>
    public string? Problem { get; private set; }

    /// <summary>Existing companies whose KvK number matches the one just looked up.</summary>
    public List<Existing> Duplicates { get; private set; } = [];

    public List<SelectListItem> AccountManagers { get; private set; } = [];

    /// <summary>The outcome of the licence check, shown on the page.</summary>
    public string LicenseLimit { get; private set; } = "";

    /// <summary>
    /// Goes on filling in where the wizard stopped. A first visit just fills in the form; a company
    /// already under way comes back where it stopped.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(bool manual = false)
    {
        if (CustomerId is { } id)
        {
            var customer = await db.Customers.AsNoTracking()
                .Include(c => c.Profile).Include(c => c.AccountManager)
                .SingleOrDefaultAsync(c => c.Id == id);
            // NotFound rather than Forbid is returned for a company the viewer may not manage, so
            // the answer is the same as for one that does not exist.
            if (customer == null || !(await requests.ViewerAsync(User, HttpContext.RequestAborted)).MayManage(customer.AccountManagerId)) return NotFound();

            // Turned around once signed, or set up the other way: this page is only for companies
            // still being wizarded, so it points somewhere else rather than continue.
            if (!await wizard.InProgressAsync(id, HttpContext.RequestAborted))
            {
                TempData["Message"] = L["This company is already a client: it is managed on its own page, not in New company."].Value;
                return Redirect(WizardLinks.ExistingCompany(Url, NewCompanyWizard.CompanyStep, id));
            }

            Saved = customer;
            return Page();
        }

        // Settings and the account manager list are loaded for every render of the new-company
        // form; the open set-ups are loaded separately because the fill handlers that succeed do
        // not show them.
        await LoadAsync();
        await LoadOpenAsync();
        // The manual flag opens the form at once, without a lookup, for companies filled in by
        // hand.
        Details = manual;
        Input.AccountManagerId = await MyManagerIdAsync();
        return Page();
    }

    /// <summary>
    /// Creates the prospect from the form — by hand, or as the KVK lookup, the extract or the
    /// Dataservice filled it in: its card as a typed edit, its company details, the locations and
    /// activities ticked from the lookup, the Dataservice fetch, and the new-company onboarding; then on to step 2, or first to
    /// the people and holdings of a file's extract.
    /// </summary>
    public async Task<IActionResult> OnPostAsync([FromServices] SbiActivities sbi)
    {
        var ct = HttpContext.RequestAborted;
        if (Input.AccountManagerId == null) ModelState.AddModelError("Input.AccountManagerId", L["Choose an advisor."]);
        if (await creation.CheckLicenseAsync(ct) is { } limit) ModelState.AddModelError(string.Empty, limit);
        var number = DutchNumbers.NormalizeKvk(Input.KvkNumber);
        if (!string.IsNullOrWhiteSpace(Input.KvkNumber) && number is null)
            ModelState.AddModelError("Input.KvkNumber", L["A KvK number has eight digits."]);
        // A second card for a company the portal already has needs a deliberate tick.
        Duplicates = number == null ? [] : await DuplicatesAsync(number);
        if (Duplicates.Count > 0 && !Input.ConfirmDuplicate)
            ModelState.AddModelError("Input.ConfirmDuplicate", L["This KvK number is already in the portal. Tick the box to add the company anyway."]);
        if (!ModelState.IsValid)
        {
            await LoadAsync();
            Details = true;
            return Page();
        }

        var byName = await MyNameAsync();
        var actor = new ProfileActor(UserId(), byName, false);
        var (form, zzp) = LegalFormChoices.Resolve(Input.FormChoice, Input.OtherLegalForm);
        var edit = await data.NewAsync(actor, "staff", ct);
        var values = new Dictionary<string, string?>
        {
            ["DisplayName"] = Input.DisplayName,
            ["Reference"] = Input.Reference,
            ["AccountManagerId"] = Input.AccountManagerId?.ToString(),
            ["PreferredLanguage"] = Input.PreferredLanguage,
            ["IsZzp"] = CompanyFields.Bool(zzp),
            ["Notes"] = Input.Notes,
        };
        var errors = data.SetAll(edit, values, strict: true);
        FolderResult? folder = null;
        if (errors.Count > 0) data.Discard(edit);
        else (errors, folder) = await data.CreateAsync(edit, values, ct);
        if (folder == null)
        {
            foreach (var (field, error) in errors) ModelState.AddModelError("Input." + field, error);
            await LoadAsync();
            Details = true;
            return Page();
        }

        var customer = edit.Customer!;
        var profile = ProfileInput(number);
        profile.LegalForm = form;
        profile.LegalName = Input.LegalName;
        await profiles.SaveAsync(customer.Id, profile, actor, ct);
        // The branches ticked from the KVK lookup become the company's locations.
        var found = Unseal(Input.Answer);
        if (found is { Locations: { } list } && Input.Locations.Count > 0)
            await locationImport.ImportAsync(customer.Id, list, found.Environment, Input.Locations, byName, ct);
        if (Input.TakeSbi && found is { Company.Activities.Count: > 0 })
            await sbi.ReplaceAsync(customer.Id, found.Company.Activities, "kvk", ct);
        // The Dataservice fetch the details came from now belongs to the company; its people come from it on the next step.
        var fetch = Input.DataserviceFetch is { } fetchId && number is not null
            ? await dataservice.LinkAsync(fetchId, customer.Id, UserId(), number, ct)
            : null;
        await db.SaveChangesAsync(ct);

        await wizard.EnsureAsync(customer.Id, byName, ct);
        TempData["Message"] = L["Company {0} created.", customer.DisplayName].Value;
        // A file's extract is sealed again for the company, and its people and holdings are added from it before step 2.
        if (fetch is null && Input.Extract is { } sealedExtract && extracts.ResealForNew(sealedExtract, customer.Id) is { } payload)
        {
            Saved = customer;
            CustomerId = customer.Id;
            NewExtract = payload;
            return Page();
        }
        return Redirect(WizardLinks.Url(Url, NewCompanyWizard.PersonsStep, customer.Id));
    }

    /// <summary>Fills the details in from a KvK extract (uittreksel).</summary>
    public async Task<IActionResult> OnPostExtractAsync(IFormFile file)
    {
        await LoadAsync();
        // Clearing the model state stops the posted Input's old values and errors from being shown
        // over the freshly filled ones.
        ModelState.Clear();

        // Someone's details, so the file never leaves the server: it is read here.
        var (problem, extract, original) = await extracts.ReadNewAsync(file, HttpContext.RequestAborted);
        if (problem != null || extract == null)
        {
            Problem = problem;
            await LoadOpenAsync();
            return Page();
        }

        await FillFromExtractAsync(extract, original);
        Notice = L["Filled in from the KvK extract {0}. Check everything before saving; its people and holdings come after saving.", file?.FileName ?? ""];
        return Page();
    }

    /// <summary>Fills the details in from the Dataservice: the number itself, no file at all.</summary>
    public async Task<IActionResult> OnPostDataserviceAsync()
    {
        await LoadAsync();
        ModelState.Clear();
        if (!Dataservice.IsConfigured)
        {
            Problem = L["No certificate is set for this environment. An owner chooses one under Integrations > KVK Dataservice."];
            await LoadOpenAsync();
            return Page();
        }
        var number = DutchNumbers.ParseTypedKvk(Number);
        if (number == null)
        {
            Problem = L["A KvK number has 8 digits, like 12345678. Check the number, or choose \"No KvK number\"."];
            await LoadOpenAsync();
            return Page();
        }

        var result = await dataservice.FetchInschrijvingAsync(number, null, "company", UserId(), await MyNameAsync(),
            HttpContext.RequestAborted);
        if (!result.Ok)
        {
            Problem = KvkDataModel.ProblemText(L, result.Error);
            await LoadOpenAsync();
            return Page();
        }

        // The same conversion the file goes through, so the two sources come out identical, and
        // the same sealing too.
        var extract = KvkInschrijvingExtract.ToExtract(result.Inschrijving,
            DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime));
        await FillFromExtractAsync(extract, extracts.SealNew(extract));
        // The fetch's audit row goes along with the form so the save can link back to this fetch.
        Input.DataserviceFetch = result.Fetch.Id;
        Notice = L["Filled in from the KVK Dataservice. Check everything before saving; its people, roles and holdings come after saving, as proposals."]
            + (result.Fetch.Environment == "test" ? " " + L["This came from KVK's test environment (fictional data)."] : "");
        return Page();
    }

    private async Task FillFromExtractAsync(KvkExtract extract, string payload)
    {
        Details = true;
        var company = extract.Company;
        var number = DutchNumbers.NormalizeKvk(extract.KvkNumber);
        // The company's own visiting address is preferred; the main branch's is used only when the
        // company's has no parts, and when neither has parts every address field stays null.
        var address = company.VisitingAddress is { HasParts: true } v ? v
            : extract.MainBranch?.VisitingAddress is { HasParts: true } mb ? mb : null;
        var form = KvkExtractDetails.FormOf(extract);

        Input = new InputModel
        {
            KvkNumber   = number,
            DisplayName = company.TradeNames.FirstOrDefault() ?? extract.CompanyName ?? "",
            LegalName   = StatutoryNames.FromExtract(extract),
            FoundedOn   = company.FoundedOn?.Date,
            Website     = company.Website,
            Street      = address?.Street,
            HouseNumber = address?.HouseNumber,
            City        = address?.City,
            Country     = address?.Country is { } c && Countries.IsKnown(c) ? c : "NL",
            AccountManagerId = await MyManagerIdAsync(),
            Extract     = payload,
        };
        // Best effort: a postcode that will not normalise is kept as the KvK wrote it, instead of
        // refusing a company the KvK had spelled slightly differently.
        Input.Postcode = DutchNumbers.NormalizePostcode(address?.Postcode, Input.Country) ?? address?.Postcode;
        if (form is { } f)
        {
            var (key, other) = LegalFormChoices.KeyFor(f, false);
            Input.FormChoice = key;
            Input.OtherLegalForm = other;
        }
        // No duplicate check is possible without a usable number, so an extract whose number does
        // not normalise shows no duplicates.
        Duplicates = number == null ? [] : await DuplicatesAsync(number);
        // The entry count is shown so the advisor can judge whether the extract gave complete
        // details.
        ExtractEntries = extract.Entries.Count;
    }

    /// <summary>
    /// An existing company the KvK details matched: the wizard continues for that one
    /// instead, without starting a second client out of it.
    /// </summary>
    public async Task<IActionResult> OnPostExistingAsync(Guid customerId)
    {
        var customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == customerId);
        var viewer = await requests.ViewerAsync(User, HttpContext.RequestAborted);
        if (customer == null || !viewer.MayManage(customer.AccountManagerId))
        {
            return NotFound();
        }

        var onboarding = await this.onboarding.StartForCustomerAsync(
            customer.Id,
            OnboardingRoute.Existing,
            User.Identity?.Name,
            HttpContext.RequestAborted);
        return RedirectToPage("/Admin/Onboarding/Details", new { id = onboarding.Id });
    }

    /// <summary>Moves on from the given step of a company already set up, noting where the clerk has been.</summary>
    public async Task<IActionResult> OnPostNextAsync(Guid customerId, int from)
    {
        var customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == customerId);
        if (customer == null || !(await requests.ViewerAsync(User, HttpContext.RequestAborted)).MayManage(customer.AccountManagerId))
        {
            return NotFound();
        }

        // The company is onboarded the other way (or already finished): it goes on in its own pages.
        if (!await wizard.InProgressAsync(customerId, HttpContext.RequestAborted))
        {
            // The redirect takes the step after the one left, matching what the wizard's own next
            // step would be.
            return Redirect(WizardLinks.ExistingCompany(Url, from + 1, customerId));
        }

        // Makes sure a wizard record exists before the step is noted on it.
        var existing = await wizard.EnsureAsync(customerId, User.Identity?.Name, HttpContext.RequestAborted);

        // Where the clerk has been is noted before moving on, so leaving from anywhere returns here.
        await wizard.ReachedAsync(existing, Math.Clamp(from, 1, 5), User.Identity?.Name, HttpContext.RequestAborted);

        var next = await wizard.NextAsync(customerId, from, HttpContext.RequestAborted);
        return Redirect(WizardLinks.Url(Url, next, customerId));
    }

    /// <summary>Sets how many days go by between the reminders this application sends.</summary>
    public async Task<IActionResult> OnPostSettingsAsync(int reminderDays)
    {
        // Only owners change the reminder pace; everyone else gets a 403.
        if (!IsOwner) return Forbid();
        await onboarding.SetReminderDaysAsync(reminderDays, UserId(), HttpContext.RequestAborted);
        TempData["Message"] = L["Saved."].Value;
        return RedirectToPage();
    }

    /// <summary>
    /// Fetches the company's name, form, date and locations from its KvK number; nothing is created.
    /// </summary>
    public async Task<IActionResult> OnPostLookupAsync()
    {
        await LoadAsync();
        // Without this, the values bound from the post would be rendered instead of the ones
        // looked up below.
        ModelState.Clear();

        var number = DutchNumbers.ParseTypedKvk(Number);
        if (number == null)
        {
            Problem = L["A KvK number has 8 digits, like 12345678. Check the number, or choose \"No KvK number\"."];
            await LoadOpenAsync();
            return Page();
        }

        Details = true;
        // Input is replaced outright so nothing from an earlier fill of the form survives a new
        // lookup.
        Input = new InputModel { KvkNumber = number, AccountManagerId = await MyManagerIdAsync() };
        Duplicates = await DuplicatesAsync(number);

        // Without a key every other field stays blank and the advisor fills them in by hand.
        if (!Kvk.IsConfigured)
        {
            Notice = L["The details were not filled in, because the KVK API is not set up in the portal. Fill them in yourself."];
            NoticeIsSetup = true;
            return Page();
        }

        var company = await kvk.GetBasisprofielAsync(number, HttpContext.RequestAborted);
        if (!company.Ok)
        {
            Notice = company.Problem == KvkProblem.NotFound
                ? L["KVK has no company with KvK number {0}. Check the number with the customer, or fill in the details yourself.", number]
                : L["The details were not filled in: {0}", L[KvkApi.Message(company.Problem)]];
            // Only the usage limits are treated as something an administrator must act on; other
            // failures are shown as an ordinary notice.
            NoticeIsSetup = company.Problem is KvkProblem.RateLimited;
            return Page();
        }

        // The branches come from a second call; the details do without them when it fails.
        var locations = await kvk.GetVestigingenAsync(number, HttpContext.RequestAborted);

        Found = company.Value;
        // A failed locations call still lets the details be filled in; the locations are just left
        // out.
        FoundLocations = locations.Ok ? locations.Value : null;
        FoundIn = Kvk.Environment;
        Fill(Found, FoundLocations);

        // Sealed so the save does not look the number up again.
        Input.Answer = protection.CreateProtector(Purpose).ToTimeLimitedDataProtector().Protect(
            JsonSerializer.Serialize(new Sealed(UserId(), FoundIn, Found, FoundLocations), Json),
            SealedFor);
        return Page();
    }

    /// <summary>Looks a company up by name instead, for when the advisor has no number to hand.</summary>
    public async Task<IActionResult> OnPostSearchAsync()
    {
        await LoadAsync();
        ModelState.Clear();
        if (!Kvk.IsConfigured)
        {
            Problem = L[KvkApi.Message(KvkProblem.NotConfigured)];
            await LoadOpenAsync();
            return Page();
        }

        // Fewer than two non-blank characters is refused before any call is made.
        if (string.IsNullOrWhiteSpace(SearchName) || SearchName.Trim().Length < 2)
        {
            Problem = L["Enter at least two letters of the name."];
            await LoadOpenAsync();
            return Page();
        }

        var search = await kvk.SearchAsync(SearchName, SearchCity, HttpContext.RequestAborted);
        if (search.Ok) Results = search.Value;
        else Problem = L[KvkApi.Message(search.Problem)];
        await LoadOpenAsync();
        return Page();
    }

    private static readonly TimeSpan SealedFor = TimeSpan.FromMinutes(30);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Puts what KVK has into the form. Nothing here is saved until the wizard is.</summary>
    private void Fill(KvkCompany company, KvkBranchList? locations)
    {
        // Falls through trade name, then name, then statutory name, and ends at an empty string,
        // which the Required rule on DisplayName will then reject on save.
        Input.DisplayName = company.TradeNames.FirstOrDefault() ?? company.Name ?? company.StatutoryName ?? "";
        Input.LegalName = company.StatutoryName ?? company.Name;
        if (company.LegalForm is { } form)
        {
            var (key, other) = LegalFormChoices.KeyFor(form, false);
            Input.FormChoice = key;
            Input.OtherLegalForm = other;
        }
        Input.FoundedOn = company.FoundedOn;
        Input.Website = company.Websites.FirstOrDefault();
        var address = company.Address;
        if (address != null)
        {
            Input.Street = address.Street;
            Input.HouseNumber = address.HouseNumber;
            // An unknown country code is replaced by "NL" before the postcode is normalised,
            // because normalisation depends on the country.
            Input.Country = Countries.IsKnown(address.Country) ? address.Country : "NL";
            // A postcode that will not normalise is kept as KVK wrote it rather than dropped.
            Input.Postcode = DutchNumbers.NormalizePostcode(address.Postcode, Input.Country) ?? address.Postcode;
            Input.City = address.City;
        }
        // Only the branches besides the main one are listed; when the locations call failed this
        // is an empty list, not null.
        Input.Locations = locations?.Branches.Where(b => !b.IsMain).Select(b => b.Vestigingsnummer).ToList() ?? [];
        // The industry list is only offered for taking when KVK returned at least one activity.
        Input.TakeSbi = company.Activities.Count > 0;
    }

    private CompanyProfileInput ProfileInput(string? kvkNumber) => new()
    {
        KvkNumber   = kvkNumber,
        FoundedOn   = Input.FoundedOn,
        Street      = Input.Street,
        HouseNumber = Input.HouseNumber,
        Postcode    = Input.Postcode,
        City        = Input.City,
        Country     = Input.Country,
        Website     = Input.Website,
    };

    private async Task LoadAsync()
    {
        Kvk = await kvk.SettingsAsync(HttpContext.RequestAborted);
        Dataservice = await dataservice.SettingsAsync(HttpContext.RequestAborted);
        LicenseLimit = await creation.CheckLicenseAsync();
        AccountManagers = DisplayOrder.Alphabetical(await db.AccountManagers.AsNoTracking()
            .Where(m => m.IsActive)
            .OrderBy(m => m.DisplayName)
            .Select(m => new SelectListItem($"{m.DisplayName} ({m.Email})", m.Id.ToString()))
            .ToListAsync());
    }

    /// <summary>
    /// The companies still being set up that the signed-in user may see, most recently touched first,
    /// and the reminder pace.
    /// </summary>
    private async Task LoadOpenAsync()
    {
        ReminderDays = await onboarding.ReminderDaysAsync(HttpContext.RequestAborted);
        var viewer = await requests.ViewerAsync(User, HttpContext.RequestAborted);
        // The customer ids stay a query here, so the filter below runs as one database query
        // rather than loading the ids first.
        var customers = requests.VisibleCustomers(viewer).Select(c => c.Id);
        // Only onboardings of customers this viewer may see, and only those neither completed nor
        // abandoned.
        var open = await db.Onboardings.AsNoTracking()
            .Where(o => customers.Contains(o.CustomerId)
                        && o.Status != OnboardingStatus.Completed
                        && o.Status != OnboardingStatus.Cancelled)
            .Select(o => new { o, o.Customer.DisplayName, Manager = o.Customer.AccountManager.DisplayName })
            .ToListAsync();
        // Sorting by last update happens after the query, in memory, on the rows already fetched.
        Open = open.OrderByDescending(x => x.o.UpdatedAt)
            .Select(x => new Row(x.o, x.DisplayName, x.Manager))
            .ToList();
    }

    // Matches on the exact stored number, so the number passed in must already be normalised the
    // way profiles store it.
    private Task<List<Existing>> DuplicatesAsync(string kvkNumber) => db.CompanyProfiles.AsNoTracking()
        .Where(p => p.KvkNumber == kvkNumber)
        .Select(p => new Existing(p.CustomerId, p.Customer.DisplayName))
        .ToListAsync();

    /// <summary>The signed-in user's advisor entry, to default the account manager to.</summary>
    private Task<Guid?> MyManagerIdAsync()
    {
        var me = UserId();
        return db.AccountManagers.AsNoTracking()
            .Where(m => m.UserId == me && m.IsActive)
            .Select(m => (Guid?)m.Id)
            .FirstOrDefaultAsync();
    }

    private async Task<string> MyNameAsync()
    {
        var me = UserId();
        return await db.Users.AsNoTracking()
            .Where(u => u.Id == me).Select(u => u.DisplayName).SingleOrDefaultAsync()
            ?? User.Identity?.Name ?? "";
    }

    // Throws when the name-identifier claim is missing or is not a Guid; every handler that calls
    // it assumes a signed-in user with that claim.
    private Guid UserId() =>
        Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);

    // Returns null for anything that cannot be trusted as this user's own lookup: empty, expired,
    // tampered, malformed JSON, or sealed for a different user. Callers then fall back as if no
    // lookup was made.
    private Sealed? Unseal(string? sealedAnswer)
    {
        if (string.IsNullOrEmpty(sealedAnswer)) return null;
        try
        {
            var sealedValue = JsonSerializer.Deserialize<Sealed>(
                protection.CreateProtector(Purpose).ToTimeLimitedDataProtector().Unprotect(sealedAnswer), Json);
            // A sealed answer copied from another user's form unprotects fine, so the user id
            // inside it is compared with the signed-in user before it is used.
            return sealedValue?.UserId == UserId() ? sealedValue : null;
        }
        catch (CryptographicException) { return null; }
        catch (JsonException) { return null; }
        catch (FormatException) { return null; }
    }

    /// <summary>What the lookup found, sealed into the form for the user who looked it up.</summary>
    private sealed record Sealed(Guid UserId, KvkEnvironment Environment, KvkCompany Company,
        KvkBranchList? Locations);

    public sealed record Row(ClientOnboarding Onboarding, string CustomerName, string ManagerName);

    public class InputModel
    {
        [StringLength(20)]
        [Display(Name = "KvK number")]
        public string? KvkNumber { get; set; }

        [StringLength(200)]
        [Display(Name = "Registered name (if different)")]
        public string? LegalName { get; set; }

        public string? FormChoice { get; set; }

        [Display(Name = "Other legal form")]
        public LegalForm? OtherLegalForm { get; set; }

        [DataType(DataType.Date)]
        [Display(Name = "Founded on")]
        public DateOnly? FoundedOn { get; set; }

        [StringLength(200)]
        [Display(Name = "Website")]
        public string? Website { get; set; }

        [StringLength(200)]
        [Display(Name = "Street")]
        public string? Street { get; set; }

        [StringLength(20)]
        [Display(Name = "House number")]
        public string? HouseNumber { get; set; }

        [StringLength(20)]
        [Display(Name = "Postcode")]
        public string? Postcode { get; set; }

        [StringLength(100)]
        [Display(Name = "City")]
        public string? City { get; set; }

        [Required]
        [StringLength(200)]
        [Display(Name = "Company name")]
        public string DisplayName { get; set; } = "";

        /// <summary>The advisor, assigned at creation rather than sometimes much later.</summary>
        [Required]
        [Display(Name = "Advisor")]
        public Guid? AccountManagerId { get; set; }

        [Display(Name = "Country")]
        public string Country { get; set; } = "NL";

        [StringLength(100)]
        [Display(Name = "Internal reference (optional)")]
        public string? Reference { get; set; }

        [StringLength(4000)]
        [Display(Name = "Internal note (optional)")]
        public string? Notes { get; set; }

        /// <summary>
        /// Set when the advisor confirms that a company sharing this KvK number is meant to be
        /// created anyway.
        /// </summary>
        public bool ConfirmDuplicate { get; set; }

        /// <summary>The sealed answer from the earlier lookup, so the save does not look the number up again.</summary>
        public string? Answer { get; set; }

        /// <summary>The sealed KvK extract the details were filled in from, carried through the form.</summary>
        public string? Extract { get; set; }

        /// <summary>The audit row of the fetch the details were filled in from, carried through.</summary>
        public Guid? DataserviceFetch { get; set; }

        [Display(Name = "Language for emails and invitations")]
        public string PreferredLanguage { get; set; } = "nl";

        /// <summary>Take the KVK's industry list.</summary>
        public bool TakeSbi { get; set; } = true;

        /// <summary>The numbers of the branches besides the main one, as the KvK lists them.</summary>
        public List<string> Locations { get; set; } = [];
    }

    /// <summary>An existing company whose KvK number matches the one looked up.</summary>
    public sealed record Existing(Guid Id, string Name);

    // The protector purpose ties sealed answers to this page: a value protected under another
    // purpose string will not unprotect here, and changing this string makes every answer already
    // in an open form unreadable.
    private const string Purpose = "CustomerPortal.NewCompany.v1";
}
