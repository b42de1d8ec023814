/*
 * Runs a customer's step-by-step onboarding form in the portal. Every handler first calls
 * LoadAsync, which finds the customer and their open onboarding, parses the saved answers and
 * completes them from the company profile and the customer record, then works out which steps
 * apply. GET then settles on a step, and PrepareAsync loads only what that step's page shows. The
 * save handler reads the posted step through Read (and ReadBoard on the board step), shows errors
 * on the same page or saves through the onboarding service and redirects to the neighbouring step.
 * Answers, Steps, the "known" flags and Errors are per-request state shared by these methods, so
 * LoadAsync has to run before Read, StepsFor and PrepareAsync.
 */
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Documents;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Onboarding;
using CustomerPortal.Services.SelfService;
using CustomerPortal.Services.Uploads;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Portal;

/// <summary>
/// De pagina die de klant helpt zijn onboarding in te vullen. Elke stap staat
/// op zijn eigen pagina en begint waar hij opgehouden is.
/// </summary>
public partial class OnboardingModel : PageModel
{
    private readonly CurrentCustomer _currentCustomer;
    private readonly OnboardingService _onboarding;
    private readonly CustomerPortal.Services.SelfService.PersonProposals _proposals;
    private readonly CustomerPortal.Services.Uploads.UploadService _uploads;
    private readonly MicrosoftSettingsStore _microsoft;
    private readonly AppDbContext _db;
    private readonly CustomerPortal.Services.PortalLinks _links;
    private readonly TimeProvider _clock;
    private readonly WwftService _wwft;
    private readonly WwftQuestionnaires _questionnaires;
    private readonly WwftSettingsStore _wwftSettings;
    private readonly DocumentProposals _documentProposals;
    private readonly KnownAcross _across;
    private readonly IStringLocalizer<SharedResource> _localizer;
    /// <summary>
    /// Filled on first use by WwftViewAsync, so the Wwft scope and the Wwft page data share one
    /// load per request; a null result is not kept and would be fetched again.
    /// </summary>
    private WwftFileView _wwftView;

    public OnboardingModel(
        CurrentCustomer currentCustomer, OnboardingService onboarding,
        CustomerPortal.Services.SelfService.PersonProposals proposals,
        CustomerPortal.Services.Uploads.UploadService uploads,
        MicrosoftSettingsStore microsoft, AppDbContext db, PortalLinks links, TimeProvider clock,
        WwftService wwft, WwftQuestionnaires questionnaires, WwftSettingsStore wwftSettings, DocumentProposals documentProposals, KnownAcross across, IStringLocalizer<SharedResource> L)
    {
        _currentCustomer = currentCustomer;
        _onboarding = onboarding;
        _proposals = proposals;
        _uploads = uploads;
        _microsoft = microsoft;
        _db = db;
        _links = links;
        _clock = clock;
        _wwft = wwft;
        _questionnaires = questionnaires;
        _wwftSettings = wwftSettings;
        _documentProposals = documentProposals;
        _across = across;
        _localizer = L;
    }

    /// <summary>
    /// Bound from the query on GET and from the form on POST. Step 0 means no step chosen: on GET
    /// it becomes the first open step, unless the onboarding is already submitted, in which case it
    /// shows the confirmation page.
    /// </summary>
    [BindProperty(SupportsGet = true)] public int Step { get; set; }

    /// <summary>
    /// Posted simple fields keyed by field name; Read only takes them through V, so a blank or
    /// whitespace value counts as no answer.
    /// </summary>
    [BindProperty] public Dictionary<string, string> Values { get; set; } = new();
    /// <summary>
    /// Posted child rows; Read keeps only the non-empty ones, and only when HasChildren is answered
    /// yes.
    /// </summary>
    [BindProperty] public List<ChildAnswer> Children { get; set; } = new();
    /// <summary>Voor iemand met wie de klant al verbonden is: zijn geboortedatum.</summary>
    [BindProperty] public Dictionary<Guid, string> BirthDates { get; set; } = new();
    /// <summary>De rollen van de klant in het bedrijf.</summary>
    [BindProperty] public List<string> SelfRoles { get; set; } = new();
    /// <summary>
    /// Posted extra board members; ReadBoard keeps at most 12 non-empty rows and rebuilds each one
    /// from normalised values.
    /// </summary>
    [BindProperty] public List<BoardAnswer> Board { get; set; } = new();
    /// <summary>Het e-mailadres dat de adviseur van een bestuurslid nog niet had.</summary>
    [BindProperty] public Dictionary<Guid, string> KnownEmails { get; set; } = new();

    /// <summary>
    /// Set by LoadAsync on every request and left null when it returns early with a redirect or
    /// Forbid.
    /// </summary>
    public ClientOnboarding Onboarding { get; private set; }
    public Customer Customer { get; private set; }
    /// <summary>
    /// Parsed from Onboarding.AnswersJson and then filled from the profile and the customer record;
    /// Read overwrites the fields of the posted step before SaveStepAsync stores the whole object.
    /// </summary>
    public OnboardingAnswers Answers { get; private set; } = new();
    /// <summary>
    /// The steps that apply for the current kind and the known flags; OnPostSaveAsync rebuilds it
    /// after reading, because a new answer can change which steps follow.
    /// </summary>
    public IReadOnlyList<OnboardingStep> Steps { get; private set; } = Array.Empty<OnboardingStep>();
    public ComplianceRegime Regime { get; private set; }
    public CompanyProfile Profile { get; private set; }
    public Person Self { get; private set; }
    public ConnectedPerson Partner { get; private set; }
    public List<ConnectedPerson> KnownChildren { get; private set; } = new();
    /// Ingevulde waarden die op de klantkaart nog op verwerking wachten.
    public Dictionary<(Guid PersonId, string Field), string> Pending { get; private set; } = new();
    public List<WaitingPerson> WaitingFamily { get; private set; } = new();
    /// <summary>
    /// Only the first waiting partner is shown; every other waiting family member is treated as a
    /// child.
    /// </summary>
    public WaitingPerson WaitingPartner => WaitingFamily.FirstOrDefault(w => w.IsPartner);
    public List<WaitingPerson> WaitingChildren => WaitingFamily.Where(w => !w.IsPartner).ToList();
    public bool SoftwareKnown { get; private set; }
    public List<string> Errors { get; private set; } = new();
    /// <summary>
    /// When true, the kind comes from the records and the kind step no longer needs an answer.
    /// </summary>
    public bool KindKnown { get; private set; } // particulier of bedrijf staat al vast
    public bool LegalFormKnown { get; private set; } // rechtsvorm staat al vast
    /// <summary>
    /// Stays null for private customers, because LoadAsync only asks for the structure when the
    /// kind is not private.
    /// </summary>
    public KnownStructure Structure { get; private set; }

    /// Is alles al ingediend (stap 0 is dan de alleen-lezen bevestigingspagina)?
    public bool Sent => Onboarding.Status == OnboardingStatus.Submitted && Step == 0;

    /// <summary>
    /// The legal form from the answers, else from the profile, else Unknown; it decides the board
    /// roles, whether a share can be entered and whether the UBO question is asked.
    /// </summary>
    public LegalForm BoardForm { get; private set; }
    /// <summary>
    /// The roles offered on the board step, without Contact; ReadBoard drops any posted role that
    /// is not in this list.
    /// </summary>
    public IReadOnlyList<CompanyRole> BoardRoles { get; private set; } = Array.Empty<CompanyRole>();
    public List<BoardMember> BoardKnown { get; private set; } = new();
    public List<BoardNeed> BoardNeeds { get; private set; } = new();
    public List<Person> BoardWithoutEmail { get; private set; } = new();
    /// De rollen die hij al heeft in de administratie.
    public List<BoardMember> SelfKnown { get; private set; } = new();

    /// <summary>
    /// Set on the board step when the customer is known but has no roles recorded yet; see
    /// PrepareAsync for the exact conditions.
    /// </summary>
    public bool AsksSelfRoles { get; private set; }
    /// <summary>
    /// Other known board members grouped per person, or per name under a "company:" key when there
    /// is no person id, with the group's first name as its label.
    /// </summary>
    public List<(string Role, List<BoardMember> Members)> OthersKnown { get; private set; } = new();
    public bool OthersOpen { get; private set; }

    // De documenten
    public List<OnboardingDocumentState> Documents { get; private set; } = new();
    /// Wat we hebben binnengekregen maar nog geen naam naast zetten — om te kiezen.
    public List<Upload> Unnamed { get; private set; } = new();
    /// Wat eruit gelezen is: "IBAN op uw naam" is nuttiger dan "bankOverzicht.pdf".
    public List<RecognisedFile> Recognised { get; private set; } = new();
    /// Wat we ontvangen hebben en dat nog gelezen wordt.
    public List<string> BeingRead { get; private set; } = new();
    /// <summary>
    /// This field and the next two are only filled on the documents step.
    /// </summary>
    public bool UploadsAvailable { get; private set; }
    public IReadOnlyList<string> AllowedExtensions { get; private set; } = Array.Empty<string>();
    public long MaxFileBytes { get; private set; }
    /// De KvK-gegevens zijn eerder opgehaald uit de officiële inschrijving, dus niet
    /// opnieuw uploaden.
    public bool KvkFetched { get; private set; }
    /// <summary>
    /// Filled only when the legal form asks about a holding and holding items have been accepted;
    /// it then lists the holdings known from the structure.
    /// </summary>
    public List<string> HoldingDocumentsFrom { get; private set; } = new();
    public WwftQuestionsView WwftQuestions { get; private set; }
    public WwftUbosView WwftUbos { get; private set; }
    /// <summary>
    /// Only loaded for step 0 and step 10.
    /// </summary>
    public List<OnboardingItem> Checklist { get; private set; } = new();

    /// <summary>De stap die we nu bekijken.</summary>
    public OnboardingStep Current => Steps.FirstOrDefault(s => s.Number == Step) ?? OnboardingRules.Step(Step);

    /// <summary>Het stap-nummer zoals de klant het kent (gaten tussen stappen tellen niet).</summary>
    public int Position => Steps.Select((s, i) => (s, i)).FirstOrDefault(x => x.s.Number == Step).i + 1;

    /// <summary>
    /// Loads the onboarding, chooses the step to show, loads that step's page data and renders the
    /// page.
    /// </summary>
    public async Task<IActionResult> OnGetAsync()
    {
        // A non-null result is a Forbid or a redirect to the portal start page; null means the
        // state is loaded and the handler can go on.
        var early = await LoadAsync();
        if (early != null) return early;

        // Zonder stap: ga naar de eerste nog niet ingevulde stap
        if (Step == 0 && Onboarding.Status != OnboardingStatus.Submitted)
        {
            // Resumes at the first applicable step after the last saved one.
            Step = FirstToDo();
        }
        // A step number from the query that does not apply to this customer falls back to the
        // first applicable step.
        if (Step != 0 && Steps.All(s => s.Number != Step))
        {
            Step = Steps[0].Number;
        }

        // Runs only after Step is final, because PrepareAsync loads data for the current step
        // only.
        await PrepareAsync();
        return Page();
    }

    /// <summary>
    /// Bewaart de openstaande stap.
    /// "nav" is waar de klant daarna heen wilt: Next / Back / Later.
    /// </summary>
    public async Task<IActionResult> OnPostSaveAsync(string nav)
    {
        // Nothing is read or saved unless the customer and an open onboarding were found.
        var early = await LoadAsync();
        if (early != null) return early;

        // Posts for a step that does not apply, or made after submission, are not saved; they lead
        // to the confirmation page.
        if (Steps.All(s => s.Number != Step) || Onboarding.Status == OnboardingStatus.Submitted)
            return RedirectToPage(new { step = 0 });

        // Only Next checks that the step is complete; Back, Later and the add buttons save
        // whatever was filled in. Invalid e-mail addresses, names or shares from ReadBoard are
        // reported with any button, because those errors do not depend on strict.
        var fields = Read(strict: nav == Next);

        // Extra kinderen en bestuursleden: er komt een lege rij bij.
        if (nav == AddChild)
        {
            // Adding a child also sets HasChildren, so the new empty row is shown as part of a yes
            // answer.
            Answers.HasChildren = true;
            Answers.Children.Add(new ChildAnswer());
        }
        if (nav == AddBoard)
        {
            Answers.Board.Add(new BoardAnswer());
        }

        // On errors nothing is saved: the same step is shown again with the posted values and the
        // messages.
        if (Errors.Count > 0)
        {
            await PrepareAsync();
            return Page();
        }
        // The Wwft answers are not stored in Answers; they go to the questionnaire service, and
        // only their field names are passed on to SaveStepAsync.
        if (Step == OnboardingRules.WwftStep)
        {
            var (persons, highRiskCountries) = await WwftScopeAsync();
            var wwft = WwftClientAnswers.Read(Request.Form, persons, highRiskCountries, _localizer);
            // The UBO question is only read when AsksUbos applies: "yes" gives true, "no" gives
            // false and anything else null.
            bool? ubos = AsksUbos()
                ? Request.Form["ubos"].ToString() switch
                {
                    "yes" => true,
                    "no" => false,
                    _ => (bool?)null,
                }
                : null;
            // The changes text only counts when the customer said the listed UBOs are not correct.
            var uboChanges = ubos is false ? Request.Form["uboChanges"].ToString() : null;
            await _questionnaires.SubmitFromOnboardingAsync(Customer.Id, wwft, UserId(),
                       User.Identity?.Name, persons.Select(p => p.PersonId).ToList(), HttpContext.RequestAborted,
                       ubos, uboChanges);
            fields.AddRange(["Purpose", "Pep", "SourceOfFunds", "HighRiskCountries"]);
            // "Ubos" is only recorded as filled when the question was asked and answered.
            if (ubos != null)
            {
                fields.Add("Ubos");
            }
        }

        // Saved before any redirect, so an added empty child or board row is stored and shown
        // again on the same step.
        await _onboarding.SaveStepAsync(Onboarding, Step, Answers, User.Identity?.Name, fields, HttpContext.RequestAborted);
        if (nav is AddChild or AddBoard) return RedirectToPage(new { step = Step });
        // Later leaves the form with a message; the step is already saved.
        if (nav == Later)
        {
            TempData["Message"] = _localizer["Saved. You can continue where you left off at any time."].Value;
            return RedirectToPage("/Portal/Index");
        }

        // Steps are worked out again because the saved answers can change which steps apply.
        // Example: with steps 1, 3 and 4 and the current step 3 (index 1), Next goes to 4 and Back
        // goes to 1; Back on the first step and Next on the last step stay where they are.
        Steps = StepsFor();
        var i = Steps.Select((s, i) => (s, i)).First(x => x.s.Number == Step).i;
        var next = nav == Back ? Steps[Math.Max(0, i - 1)] : Steps[Math.Min(Steps.Count - 1, i + 1)];

        return RedirectToPage(new { step = next.Number });
    }

    /// <summary>Bedanken en controleren: ontbrekende stappen gaan eerst na.</summary>
    public async Task<IActionResult> OnPostSubmitAsync()
    {
        var early = await LoadAsync();
        if (early != null) return early;

        // Consent is saved as part of the confirm step first, whatever it is, so it is stored with
        // the answers before the submission.
        Step = OnboardingRules.ConfirmStep;
        Answers.Consent = Values.GetValueOrDefault("Consent") == "true";
        await _onboarding.SaveStepAsync(Onboarding, Step, Answers, User.Identity?.Name, ["Consent"], HttpContext.RequestAborted);

        // Submitting needs an actor for this user and customer; without one the request is
        // refused.
        var actor = await _proposals.ActorAsync(User, Customer.Id, HttpContext.RequestAborted);
        if (actor == null) return Forbid();

        // Submitting is never blocked by open items (the service records them); what it returns is
        // the e-mail addresses of the company's people and contact users, not errors.
        await _onboarding.SubmitAsync(Onboarding, Customer, actor, HttpContext.RequestAborted);

        // Redirecting to step 0 after submission shows the read-only confirmation page.
        TempData["Message"] = _localizer["Thank you! Your advisor checks your details and lets you know when everything is in order."].Value;
        return RedirectToPage(new { step = 0 });
    }

    /// <summary>Het formulier opnieuw openzetten om iets toe te voegen of te wijzigen.</summary>
    public async Task<IActionResult> OnPostReopenAsync()
    {
        var early = await LoadAsync();
        if (early != null) return early;

        // Reopening lets the customer edit again; the redirect uses the first of the steps worked
        // out by LoadAsync.
        await _onboarding.ReopenAsync(Onboarding, User.Identity?.Name, HttpContext.RequestAborted);
        return RedirectToPage(new { step = Steps[0].Number });
    }

    /// <summary>
    /// Turns the known bookkeeping software into an open question again and sends the customer to
    /// the software step.
    /// </summary>
    public async Task<IActionResult> OnPostChangeSoftwareAsync()
    {
        var early = await LoadAsync();
        if (early != null) return early;
        // A submitted form cannot be changed this way; the customer only sees the confirmation
        // page.
        if (Onboarding.Status == OnboardingStatus.Submitted) return RedirectToPage(new { step = 0 });

        // With SoftwareChange set, LoadAsync on the next request makes SoftwareKnown false, so the
        // software step asks for a choice again; the flag is saved under the confirm step.
        Answers.SoftwareChange = true;
        await _onboarding.SaveStepAsync(Onboarding, OnboardingRules.ConfirmStep, Answers, User.Identity?.Name, ["SoftwareChange"], HttpContext.RequestAborted);
        return RedirectToPage(new { step = OnboardingRules.SoftwareStep });
    }

    /// <summary>
    /// Koppelt een ontvangen bestand aan een gevraagd document, of stelt een categorie voor.
    /// </summary>
    public async Task<IActionResult> OnPostNameDocumentAsync(Guid uploadId, string requestId, string otherNote)
    {
        var early = await LoadAsync();
        if (early != null) return early;

        // A requestId starting with "category:" proposes the rest of the text as a category (for
        // "category:x" that is "x"); a Guid links the upload to that document request; anything
        // else gives an error message. Both services return null on success or a message.
        var problem = requestId?.StartsWith(CategoryPrefix, StringComparison.Ordinal) == true
            ? await _documentProposals.ProposeCategoryAsync(Customer.Id, uploadId, requestId[CategoryPrefix.Length..], otherNote, User.Identity?.Name, HttpContext.RequestAborted)
            : Guid.TryParse(requestId, out var id)
                ? await _onboarding.NameDocumentAsync(Onboarding, Customer.Id, uploadId, id, User.Identity?.Name, HttpContext.RequestAborted)
                : _localizer["This file or document is not part of your onboarding."].Value;
        if (problem != null)
        {
            TempData["Error"] = problem;
        }
        else
        {
            TempData["Message"] = _localizer["Thank you, ticked off."].Value;
        }

        // Both outcomes go back to the documents step with a message in TempData.
        return RedirectToPage(new { step = OnboardingRules.DocumentsStep });
    }

    /// <summary>
    /// Expects the name-identifier claim to hold a Guid; Guid.Parse throws on anything else.
    /// </summary>
    private Guid UserId() => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier));

    private async Task<WwftFileView> WwftViewAsync() =>
        _wwftView ??= await _wwft.LoadAsync(Customer.Id, HttpContext.RequestAborted);

    /// <summary>Te melden eigenaar of persoon die zeggenschap daadwerkelijk kan uitoefenen.</summary>
    private bool AsksUbos() =>
        Answers.Kind != "private"
        && BoardForm is not (LegalForm.Unknown or LegalForm.PrivateIndividual)
        && ClientFields.AsksUbos(BoardForm, Customer.IsZzp);

    /// <summary>
    /// De personen en de hoog-risicolanden waar de Wwft-vragen over gaan.
    /// </summary>
    private async Task<(List<(Guid PersonId, string Name)> Persons, List<string> HighRiskCountries)> WwftScopeAsync()
    {
        // The Wwft questions cover the people and the UBOs from the Wwft file, plus the customer.
        var view = await WwftViewAsync();
        var persons = (view?.People.Select(p => (p.PersonId, p.Name)) ?? Array.Empty<(Guid PersonId, string Name)>())
            .Concat(view?.Ubos.Select(u => (u.PersonId, u.Name)) ?? Array.Empty<(Guid PersonId, string Name)>())
            .ToList();
        if (Self != null)
        {
            // The customer is put first; because DistinctBy keeps the first occurrence of each
            // person id, the customer stays first and every person appears once, even when also
            // listed as a UBO.
            persons.Insert(0, (Self.Id, Self.DisplayName));
        }
        persons = persons.DistinctBy(p => p.PersonId).ToList();
        // The high-risk country list comes from the Wwft settings, not from the customer's file.
        var settings = await _wwftSettings.GetAsync(HttpContext.RequestAborted);
        return (persons, settings.HighRiskCountries);
    }

    /// <summary>
    /// Reads the posted step into the answers and returns the names of the fields it filled. With
    /// <paramref name="strict"/> (moving forward) an answer the step needs and did not get is an error
    /// on the page; otherwise whatever was filled in is kept.
    /// </summary>
    private List<string> Read(bool strict)
    {
        // Yes/no questions are radio buttons; the services and authorisations are tick boxes, which
        // post nothing when unticked, so there an answer left out means no.
        var fields = new List<string>();
        // Trims the posted value and turns missing, empty or whitespace into null.
        string? V(string key) => Values.GetValueOrDefault(key) is { } v && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
        // "yes"/"true" and "no"/"false" map to a bool; anything else, including an unticked box
        // that posted nothing, is null.
        bool? YesNo(string key) => V(key) switch { "yes" or "true" => true, "no" or "false" => false, _ => null };
        // Records the message only for a forward move, so saving with Back or Later never fails on
        // a missing answer.
        void Require(bool answered, string message)
        {
            if (strict && !answered) Errors.Add(_localizer[message]);
        }

        switch (Step)
        {
            case OnboardingRules.KindStep:
                // Only the business or private value is accepted; any other value keeps the
                // earlier answer.
                Answers.Kind = V("Kind") is OnboardingRules.Business or OnboardingRules.Private ? V("Kind") : Answers.Kind;
                Require(Answers.Kind != null || KindKnown, "Choose whether you come with a business or as a private person.");
                fields.Add("Kind");
                break;
            case OnboardingRules.PersonalStep:
                // Every personal field for the regime is overwritten, so clearing a field stores
                // null for it.
                foreach (var f in OnboardingRules.PersonalFields(Regime))
                    Answers.Self[f] = V(f);
                // A field the office already knows for this person needs no answer.
                foreach (var f in OnboardingRules.RequiredPersonalFields(Regime))
                    Require(Answers.Self.GetValueOrDefault(f) != null
                        || typeof(Person).GetProperty(f)?.GetValue(Self) is { } known && known.ToString() is { Length: > 0 },
                        "Fill in all your details.");
                // Only fields that now hold a value count as filled.
                fields.AddRange(Answers.Self.Where(a => a.Value != null).Select(a => a.Key));
                break;
            case OnboardingRules.FamilyStep:
                Answers.HasPartner = YesNo("HasPartner");
                // The partner always gets all five keys; their values stay null unless the partner
                // question is answered yes.
                Answers.Partner = new[] { "FirstName", "NamePrefix", "LastName", "DateOfBirth", "Email" }
                    .ToDictionary(f => f, f => Answers.HasPartner == true ? V("Partner." + f) : null);
                Answers.HasChildren = YesNo("HasChildren");
                // Answering anything but yes drops all child rows.
                Answers.Children = Answers.HasChildren == true ? Children.Where(c => !c.IsEmpty).ToList() : [];
                // Birth dates for already connected people are trimmed, and blank ones are left
                // out.
                Answers.KnownBirthDates = BirthDates.Where(b => !string.IsNullOrWhiteSpace(b.Value)).ToDictionary(b => b.Key, b => b.Value.Trim());
                Require(Answers.HasPartner != null && Answers.HasChildren != null, "Answer both questions about your partner and children.");
                fields.AddRange(["Partner", "Children"]);
                break;
            case OnboardingRules.LegalFormStep:
                // Legal form and holding keep their earlier value when left blank, while the
                // holding number and the notes are replaced, also by null.
                Answers.LegalForm = V("LegalForm") ?? Answers.LegalForm;
                Answers.HasHolding = YesNo("HasHolding") ?? Answers.HasHolding;
                Answers.HoldingKvk = V("HoldingKvk");
                Answers.StructureNote = V("StructureNote");
                Answers.CompanyNote = V("CompanyNote");
                // Passes when the legal form is known from the records, or when a form follows
                // from the answers and, if that form asks about a holding, the holding question is
                // answered.
                Require(LegalFormKnown || OnboardingRules.FormOf(Answers) is { } form
                    && (!OnboardingRules.AsksHolding(form) || Answers.HasHolding != null), "Choose the legal form.");
                fields.AddRange(["LegalForm", "HasHolding"]);
                break;
            case OnboardingRules.BoardStep:
                ReadBoard(fields);
                break;
            case OnboardingRules.ServicesStep:
                Answers.VatFiling = V("VatFiling");
                // Unticked services count as no; a start year that does not parse as a whole
                // number becomes null.
                Answers.AnnualAccounts = YesNo("AnnualAccounts") ?? false;
                Answers.AnnualAccountsFrom = int.TryParse(V("AnnualAccountsFrom"), out var from) ? from : null;
                Answers.CorporateTax = YesNo("CorporateTax") ?? false;
                Answers.Payroll = YesNo("Payroll") ?? false;
                fields.AddRange(["VatFiling", "AnnualAccounts", "CorporateTax", "Payroll"]);
                break;
            case OnboardingRules.SoftwareStep:
                Answers.Software = V("Software");
                Answers.SoftwareOther = V("SoftwareOther");
                // Only an explicit yes keeps the request to change software.
                Answers.SoftwareChange = YesNo("SoftwareChange") == true;
                Require(SoftwareKnown || OnboardingRules.SoftwareOf(Answers) != null, "Choose your bookkeeping software.");
                fields.Add("Software");
                break;
            case OnboardingRules.AuthorisationStep:
                Answers.VatAuthorisation = YesNo("VatAuthorisation") ?? false;
                Answers.PayrollAuthorisation = YesNo("PayrollAuthorisation") ?? false;
                fields.AddRange(["VatAuthorisation", "PayrollAuthorisation"]);
                break;
            case OnboardingRules.ConfirmStep:
                // Consent is only given by the exact value "true".
                Answers.Consent = V("Consent") == "true";
                fields.Add("Consent");
                break;
        }
        return fields;
    }

    /// <summary>De rollen van de klant, de e-mailadressen die de adviseur nog miste en de extra bestuursleden.</summary>
    private void ReadBoard(List<string> fields)
    {
        // Role names as the enum writes them; posted roles outside this set are dropped and
        // duplicates removed.
        var allowed = BoardRoles.Select(r => r.ToString()).ToHashSet();
        Answers.SelfRoles = SelfRoles.Where(allowed.Contains).Distinct().ToList();
        // The customer's own share is only kept when one of their roles carries a share for this
        // legal form.
        Answers.SelfShare = ReadShare(Values.GetValueOrDefault("SelfShare"), Answers.SelfRoles, _localizer["You"]);
        fields.AddRange(["SelfRoles", "SelfShare"]);

        Answers.KnownEmails = new Dictionary<Guid, string>();
        // At most 24 non-blank addresses are read. Each one is normalised; an invalid one only
        // adds an error and is left out of the answers.
        foreach (var (personId, email) in KnownEmails.Where(e => !string.IsNullOrWhiteSpace(e.Value)).Take(24))
        {
            var (normalized, error) = _proposals.Normalize("Email", email);
            if (error != null)
            {
                Errors.Add($"{_localizer["Email"]}: {error}");
            }
            else
            {
                Answers.KnownEmails[personId] = normalized;
                fields.Add("KnownEmail");
            }
        }

        Answers.Board = new List<BoardAnswer>();
        // At most 12 non-empty rows are read. Every non-blank field is normalised, and an invalid
        // value adds an error with the field's label and leaves that field null.
        foreach (var member in Board.Where(b => !b.IsEmpty).Take(12))
        {
            var clean = new BoardAnswer { Roles = member.Roles.Where(allowed.Contains).Distinct().ToList() };
            foreach (var (field, raw, set) in new (string Field, string Raw, Action<string> Set)[]
            {
                ("FirstName", member.FirstName, v => clean.FirstName = v),
                ("NamePrefix", member.NamePrefix, v => clean.NamePrefix = v),
                ("LastName", member.LastName, v => clean.LastName = v),
                ("Email", member.Email, v => clean.Email = v),
                ("DateOfBirth", member.DateOfBirth, v => clean.DateOfBirth = v),
            })
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var (normalized, error) = _proposals.Normalize(field, raw);
                if (error != null) Errors.Add($"{_localizer[CustomerPortal.Services.SelfService.PersonProposals.Label(field)]}: {error}");
                else set(normalized);
            }
            // First name, prefix and last name joined with spaces, skipping the missing parts; it
            // names the row in the error messages.
            var described = string.Join(" ", new[] { clean.FirstName, clean.NamePrefix, clean.LastName }.Where(v => v != null));
            // A row missing a first or last name, or without any allowed role, still goes into the
            // answers, so the page can show it again next to the error.
            if (clean.FirstName == null || clean.LastName == null)
                Errors.Add(_localizer["Fill in at least the first names and the last name."]);
            else if (clean.Roles.Count == 0)
                Errors.Add(_localizer["{0}: tick what this person is in the company.", described]);
            clean.Share = ReadShare(member.Share, clean.Roles, described);
            Answers.Board.Add(clean);
            fields.Add("Board");
        }
    }

    /// <summary>
    /// Returns the first applicable step after the last saved one, or the last step when all are
    /// saved. Example: with steps 1, 2, 4 and 5 and LastStep 2 this is 4; with LastStep 5 it is 5.
    /// </summary>
    private int FirstToDo()
    {
        var next = Steps.FirstOrDefault(s => s.Number > Onboarding.LastStep);
        return next?.Number ?? Steps[^1].Number;
    }

    private async Task<IActionResult> LoadAsync()
    {
        // A user without a current customer is refused.
        var customer = await _currentCustomer.GetAsync(HttpContext.RequestAborted);
        if (customer == null) return Forbid();

        // Without an open onboarding nothing is loaded and the customer goes back to the portal.
        var found = await _onboarding.ActiveForAsync(customer.Id, HttpContext.RequestAborted);
        if (found == null)
        {
            // Geen openstaande onboarding: terug naar het portaal.
            TempData["Message"] = _localizer["There is nothing to fill in at the moment."].Value;
            return RedirectToPage("/Portal/Index");
        }

        Customer = customer;
        Onboarding = found;
        Answers = OnboardingAnswers.Parse(found.AnswersJson);
        Profile = await _db.CompanyProfiles.AsNoTracking().SingleOrDefaultAsync(p => p.CustomerId == customer.Id);
        // An unanswered kind is taken from a concrete legal form in the profile; a business form
        // is also proposed as the legal form, but only when it is one of the proposable forms.
        if (Answers.Kind == null && Profile?.LegalForm is not null and not LegalForm.Unknown)
        {
            Answers.Kind = Profile.LegalForm == LegalForm.PrivateIndividual ? "private" : "business";
            if (Profile.LegalForm != LegalForm.PrivateIndividual && Answers.LegalForm == null
                && OnboardingRules.ProposableForms.Contains(Profile.LegalForm))
            {
                Answers.LegalForm = Profile.LegalForm.ToString();
            }
        }
        // The kind is worked out from the legal form, signs of a business and whether any persons
        // are linked to this customer; when that gives a kind, it replaces the answer and the kind
        // step no longer needs one.
        var knownKind = OnboardingRules.KnownKind(Profile?.LegalForm, await HasBusinessSignsAsync(customer), await _db.Persons
                .AnyAsync(p => p.ClientCustomerId == customer.Id));
        if (knownKind != null) { Answers.Kind = knownKind; KindKnown = true; }
        // Unanswered software comes from the customer record: a listed name is kept, and any other
        // name becomes "Other".
        if (Answers.Software == null)
        {
            var software = customer.BookkeepingSoftware;
            Answers.Software = software is null ? null : OnboardingRules.Software.Contains(software) ? software : "Other";
        }
        // The unlisted name is then copied into SoftwareOther, unless the customer already typed
        // one.
        if (Answers.Software == "Other" && Answers.SoftwareOther == null && customer.BookkeepingSoftware is { } other && !OnboardingRules.Software.Contains(other))
        {
            Answers.SoftwareOther = other;
        }

        // The legal form counts as known for a non-private customer whose profile holds a
        // concrete, proposable company form; that form then replaces the answer.
        LegalFormKnown = Answers.Kind != "private" && Profile?.LegalForm is not (null or LegalForm.Unknown or LegalForm.PrivateIndividual)
            && OnboardingRules.ProposableForms.Contains(Profile.LegalForm);
        if (LegalFormKnown) Answers.LegalForm = Profile.LegalForm.ToString();
        Structure = Answers.Kind == "private" ? null : await _onboarding.KnownStructureAsync(customer.Id, HttpContext.RequestAborted);
        // Known software stops counting as known once the customer has asked to change it.
        SoftwareKnown = !string.IsNullOrWhiteSpace(customer.BookkeepingSoftware) && !Answers.SoftwareChange;
        // StepsFor depends on KindKnown, LegalFormKnown and SoftwareKnown, so it has to come after
        // all three are set.
        Steps = StepsFor();
        Regime = await _onboarding.RegimeAsync(HttpContext.RequestAborted);
        var actor = await _proposals.ActorAsync(User, customer.Id, HttpContext.RequestAborted);
        var connected = await _proposals.ConnectedAsync(customer.Id, actor?.PersonId, HttpContext.RequestAborted);
        // The customer's own person: the connected Self, else the connected person who is the
        // onboarding's contact, else whatever FindExistingPersonAsync returns.
        Self = (connected.FirstOrDefault(c => c.Kind == ConnectedKind.Self)
                ?? connected.FirstOrDefault(c => c.Person.Id == found.ContactPersonId))?.Person
            ?? await _onboarding.FindExistingPersonAsync(found, actor?.PersonId, HttpContext.RequestAborted);
        Partner = connected.FirstOrDefault(c => c.Kind == ConnectedKind.Partner);
        KnownChildren = connected.Where(c => c.Kind == ConnectedKind.Child).ToList();
        // Set after the legal form answer is settled, because it takes that answer first.
        BoardForm = OnboardingRules.FormOf(Answers) ?? Profile?.LegalForm ?? LegalForm.Unknown;
        BoardRoles = LegalStructureRules.ChecklistRoles(BoardForm, customer.StructureKind).Where(r => r != CompanyRole.Contact).ToList();
        // Pending proposals without a person are skipped; for each person and field the newest
        // proposal gives the value.
        Pending = (await _db.PersonProposals.AsNoTracking()
                .Where(p => p.CustomerId == customer.Id && p.Status == ProposalStatus.Pending && p.PersonId != null)
                .ToListAsync())
            .GroupBy(p => (PersonId: p.PersonId.Value, p.Field))
            .ToDictionary(g => g.Key, g => g.OrderByDescending(p => p.ProposedAt).First().NewValue);
        // TryAdd keeps the proposals of this customer when KnownAcross has a value for the same
        // person and field.
        var knownIds = new[] { Self?.Id, Partner?.Person.Id }.OfType<Guid>()
            .Concat(KnownChildren.Select(c => c.Person.Id)).ToList();
        foreach (var e in await _across.WaitingAsync(knownIds, UserId(), HttpContext.RequestAborted))
            Pending.TryAdd(e.Key, e.Value.Value);
        // Without a known person for the customer there is no waiting family to show.
        WaitingFamily = Self == null ? new() : await _across.WaitingFamilyAsync(Self.Id, UserId(), HttpContext.RequestAborted);

        // Null tells the handler that the state is loaded and it can go on.
        return null;
    }

    private IReadOnlyList<OnboardingStep> StepsFor() =>
        OnboardingRules.StepsFor(Answers.Kind, KindKnown, LegalFormKnown, SoftwareKnown);

    /// <summary>
    /// Uses Profile, so it has to run after LoadAsync has loaded it. Because of the short-circuit
    /// ||, the two database queries only run when none of the customer and profile checks already
    /// found a sign.
    /// </summary>
    private async Task<bool> HasBusinessSignsAsync(Customer customer)
    {
        return customer.IsEmployer || customer.IsZzp || customer.ParentCustomerId != null || !string.IsNullOrWhiteSpace(Profile?.KvkNumber) || await _db.PersonCompanyRoles.AnyAsync(r => r.CustomerId == customer.Id && r.Role != CompanyRole.Self) || await _db.CompanyRelations.AnyAsync(r => r.CustomerId == customer.Id);
    }

    /// <summary>Vult wat de pagina voor de huidige stap nodig heeft.</summary>
    private async Task PrepareAsync()
    {
        // The documents step first makes sure the onboarding's document requests exist, then reads
        // their state and the customer's loose uploads.
        if (Step == OnboardingRules.DocumentsStep)
        {
            await _onboarding.EnsureDocumentsAsync(Onboarding, Customer, _links.Build(Request), User.Identity?.Name, HttpContext.RequestAborted);

            Documents = await _onboarding.DocumentStatesAsync(Onboarding, HttpContext.RequestAborted, Self?.Id);
            var form = await _onboarding.FormAsync(Onboarding, HttpContext.RequestAborted);
            // The KvK extract counts as fetched only when the legal form asks for that document
            // and the extract was actually fetched.
            KvkFetched = OnboardingRules.Documents(form, false, false, null)
                    .Any(d => d.Key == "kvk.extract")
                && await _onboarding.KvkFetchedAsync(Customer.Id, HttpContext.RequestAborted);
            if (OnboardingRules.AsksHolding(form))
            {
                var holdings = await _onboarding.AcceptedHoldingItemsAsync(Customer.Id, HttpContext.RequestAborted);
                if (holdings.Count > 0)
                {
                    HoldingDocumentsFrom = Structure?.Holdings.ToList() ?? new();
                }
            }

            // Allowed extensions and the size limit come from the customer's upload policy.
            var policy = await _uploads.GetPolicyAsync(Customer.Id);
            AllowedExtensions = CustomerPortal.Services.Uploads.UploadService.AllowedExtensions(policy);
            MaxFileBytes = policy.MaxFileBytes;
            var now = _clock.GetUtcNow();
            // Uploads are offered only when the Microsoft settings are complete, a drive id is set
            // and a Graph credential is active and not yet expired at this moment.
            UploadsAvailable = (await _microsoft.GetAsync()).IsComplete
                && !string.IsNullOrEmpty(await _microsoft.GetValueAsync("Microsoft:DriveId"))
                && await _db.GraphCredentials.AnyAsync(c => c.Status == GraphCredentialStatus.Active && c.NotAfter > now);

            // Wat de klant sinds het begin van de onboarding zelf heeft geüpload en nog nergens aan hangt.
            var since = Onboarding.CreatedAt;
            // The customer's own uploads since the onboarding began, not tied to a private person,
            // not uploaded by staff and not yet linked to a document request or bulk intake; only
            // the 50 newest.
            var recent = await _db.Uploads.AsNoTracking()
                .Where(u => u.CustomerId == Customer.Id && u.PrivatePersonId == null
                    && u.CompletedAt >= since && !u.UploadedByStaff
                    && !_db.DocumentRequestUploads.Any(l => l.UploadId == u.Id)
                    && !_db.BulkIntakeItems.Any(i => i.UploadId == u.Id))
                .OrderByDescending(u => u.CompletedAt).Take(50).ToListAsync();
            var ids = recent.Select(u => u.Id).ToList();
            var recognitions = await _db.DocumentRecognitions.AsNoTracking()
                .Where(r => ids.Contains(r.UploadId)).ToListAsync();
            // When an upload was queued more than once, the recognition queued last counts.
            var read = recognitions.GroupBy(r => r.UploadId)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(r => r.QueuedAt).First());
            Unnamed = new();
            Recognised = new();
            BeingRead = new();

            // Each upload goes to exactly one list. A finished recognition with a type other than
            // "other", or a category other than "other", makes it Recognised; a recognition still
            // waiting or reading puts it under BeingRead; anything else goes to Unnamed, up to 20
            // files.
            foreach (var u in recent)
            {
                read.TryGetValue(u.Id, out var r);
                var typed = r is { Status: RecognitionStatus.Done, DocumentType: { } t } && t != "other" ? t : null;
                var suggested = u.Category is not ("other" or null) ? u.Category : null;
                if (typed != null || suggested != null)
                {
                    Recognised.Add(new(u.FileName, typed, suggested, r?.DetectedYear));
                }
                else if (r is { Status: RecognitionStatus.Waiting or RecognitionStatus.Reading })
                {
                    BeingRead.Add(u.FileName);
                }
                else if (Unnamed.Count < 20)
                {
                    Unnamed.Add(u);
                }
            }
        }

        if (Step == OnboardingRules.BoardStep)
        {
            BoardKnown = await _onboarding.BoardKnownAsync(Customer.Id, HttpContext.RequestAborted);
            BoardNeeds = BoardForm == LegalForm.Unknown ? new() : await _onboarding.BoardNeedsAsync(Onboarding, BoardForm, HttpContext.RequestAborted);
            // People already known on the board, apart from the customer, each once.
            var knownIds = BoardKnown.Where(m => m.PersonId != null && m.PersonId != Self?.Id).Select(m => m.PersonId.Value).Distinct().ToList();
            // Living board members without an e-mail address, sorted by last name, so the customer
            // can supply it.
            BoardWithoutEmail = await _db.Persons.AsNoTracking()
                .Where(p => knownIds.Contains(p.Id) && p.DateOfDeath == null
                    && (p.Email == null || p.Email == ""))
                .OrderBy(p => p.LastName).ToListAsync();
            SelfKnown = Self == null ? new() : BoardKnown.Where(m => m.PersonId == Self.Id).ToList();
            // The own roles are asked only when the customer is known, has no roles yet, and the
            // board is not already complete, meaning known members where every need has the Known
            // state.
            AsksSelfRoles = Self != null && SelfKnown.Count == 0
                && !(BoardKnown.Count > 0 && BoardNeeds.All(n => n.State == ChecklistState.Known));
            OthersKnown = BoardKnown.Where(m => m.PersonId == null || m.PersonId != Self?.Id).GroupBy(m => m.PersonId?.ToString() ?? ("company:" + m.Name))
                .Select(g => (g.First().Name, g.ToList())).ToList();
            // The section on other members is opened when something is still missing or was just
            // entered, or when there are errors to show.
            OthersOpen = BoardWithoutEmail.Count > 0 || Answers.Board.Count > 0 || Errors.Count > 0
                || BoardNeeds.Any(n => n.State == ChecklistState.Missing);
            // Eenmanszaak zonder gekende eigenaar: de klant is vooraf ingevuld als eigenaar.
            if (BoardForm == LegalForm.SoleProprietorship && Answers.SelfRoles.Count == 0
                && Onboarding.LastStep < OnboardingRules.BoardStep
                && !BoardKnown.Any(m => m.Role == CompanyRole.Owner))
            {
                // Happens only before the board step was first saved and when no roles were chosen
                // yet, so a saved choice is never replaced.
                Answers.SelfRoles = new() { "Owner" };
            }
        }

        if (Step == OnboardingRules.WwftStep)
        {
            // The same people and countries are used as when the answers are read on saving.
            var (persons, highRiskCountries) = await WwftScopeAsync();
            var pending = await _questionnaires.PendingAsync(Customer.Id, HttpContext.RequestAborted);
            var view = await WwftViewAsync();
            var peps = await _across.PepsAsync(persons.Select(p => p.PersonId).ToList(), UserId(), Customer.Id, HttpContext.RequestAborted);
            WwftQuestions = new WwftQuestionsView(pending, persons, highRiskCountries, view?.File?.Purpose,
                null, true, false, peps, Profile?.SourceOfFunds);
            // The UBO part is shown only when the question applies and a Wwft file was loaded.
            WwftUbos = AsksUbos() && view != null
                ? new WwftUbosView(view.Ubos, pending?.UbosCorrect, pending?.UboChanges) : null;
        }

        // Proposals are only made before the services step has been saved once, so later answers
        // are never changed.
        if (Step == OnboardingRules.ServicesStep && Onboarding.LastStep < OnboardingRules.ServicesStep)
        {
            // BTW-nummer bekend, aangifte niet: kwartaal als voorstel.
            if (Answers.VatFiling == null && !string.IsNullOrWhiteSpace(Profile?.VatNumber))
            {
                Answers.VatFiling = "Quarterly";
            }
            if (Answers.Payroll == null && Customer.IsEmployer)
            {
                // An employer gets payroll proposed when the payroll question has no answer yet.
                Answers.Payroll = true;
            }
        }

        // The checklist is only needed on step 0 and step 10.
        if (Step is 0 or 10)
        {
            Checklist = await _onboarding.ChecklistAsync(Onboarding, HttpContext.RequestAborted, requestsDue: true);
        }
    }

    /// <summary>
    /// The value shown in a personal field: the customer's own answer in this form (a cleared
    /// answer is a null answer and shows empty), else a value still waiting for processing, else
    /// the value in the records.
    /// </summary>
    public string Shown(string field) =>
        Answers.Self.TryGetValue(field, out var own) ? own
        : Self != null && Pending.TryGetValue((Self.Id, field), out var waiting) ? waiting
        : Self == null ? null : CustomerPortal.Services.SelfService.PersonProposals.Current(Self, field);

    /// <summary>Wat de adviseur al van de aandeelhouders weet — opsomming om te lezen.</summary>
    public List<string> StructureLines()
    {
        // Nothing is shown while it is unknown whether there is a holding.
        if (Structure?.HasHolding is null) return new();
        // Named holdings each get their own line.
        if (Structure.Holdings.Count > 0)
        {
            return Structure.Holdings.Select(h => _localizer["Known to your advisor: {0} is a shareholder of {1}.", h, Structure.CompanyName].Value).ToList();
        }
        // Without named holdings: "no holding" names the direct shareholders when there are any,
        // otherwise it says there is no holding; a holding known only to exist gets one general
        // line.
        return Structure.HasHolding is false
            ? (Structure.PersonShareholders.Count > 0
                ? new() { _localizer["Known to your advisor: the shares of {0} are held directly by {1}, without a holding.", Structure.CompanyName, WwftAnswerOptions.AndList(Structure.PersonShareholders, _localizer)].Value }
                : new() { _localizer["Known to your advisor: {0} has no holding above it.", Structure.CompanyName].Value })
            : new() { _localizer["Known to your advisor: a holding owns the shares of {0}.", Structure.CompanyName].Value };
    }

    /// Wacht een waarde van de klant nog op verwerking?
    public bool IsWaiting(string field) =>
        Self != null && Pending.ContainsKey((Self.Id, field)) && !Answers.Self.ContainsKey(field);

    /// <summary>Wat er voor hem bekend is: wat nog wacht, anders wat in de administratie staat.</summary>
    public string KnownValue(string field) => Self == null ? null
        : Pending.TryGetValue((Self.Id, field), out var waiting) ? waiting
        : CustomerPortal.Services.SelfService.PersonProposals.Current(Self, field);
    /// <summary>
    /// True for non-private customers with a profile that has a known legal form or any of the KvK
    /// number, RSIN, VAT number, street or city.
    /// </summary>
    public bool HasCompanyData => Answers.Kind != "private" && Profile != null && (LegalFormKnown || !string.IsNullOrWhiteSpace(Profile.KvkNumber) || !string.IsNullOrWhiteSpace(Profile.Rsin) || !string.IsNullOrWhiteSpace(Profile.VatNumber) || !string.IsNullOrWhiteSpace(Profile.Street) || !string.IsNullOrWhiteSpace(Profile.City));

    /// <summary>
    /// Values of the posted nav button that OnPostSaveAsync compares against.
    /// </summary>
    public const string Next = "next";
    public const string Back = "back";
    public const string Later = "later";
    public const string AddChild = "addchild";
    public const string AddBoard = "addboard";
    public const string CompanyNoteShown = "CompanyNoteShown";
    /// <summary>
    /// Marks a requestId in OnPostNameDocumentAsync that proposes a category instead of naming a
    /// document request.
    /// </summary>
    public const string CategoryPrefix = "category:";
    public const string StructureNoteShown = "StructureNoteShown";

    /// <summary>Of een van de rollen bij deze rechtsvorm een aandeel heeft.</summary>
    private bool HasShare(IEnumerable<string> roles) => roles.Any(r => Enum.TryParse<CompanyRole>(r, out var x) && LegalStructureRules.HasPercent(x, BoardForm));

    /// <summary>Leest een aandeel; zonder rol met aandeel blijft het leeg.</summary>
    private string ReadShare(string raw, IEnumerable<string> roles, string who)
    {
        // A blank value, or one for roles without a share, is dropped without an error.
        if (string.IsNullOrWhiteSpace(raw) || !HasShare(roles)) return null;
        // A value that does not parse adds an error prefixed with the person it belongs to, and no
        // share is stored.
        if (!CompanyGroups.TryParseShare(raw, out var number))
        {
            Errors.Add($"{who}: {_localizer["The share must be a number from 0 to 100, with at most two decimals."]}");
            return null;
        }
        // Stored with the invariant culture, so the decimal separator is always a dot, whatever
        // culture the page runs in.
        return number?.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A received file with its recognised type, the category the customer gave it and the year
    /// that was detected, each possibly null.
    /// </summary>
    public sealed record RecognisedFile(string FileName, string DocumentType, string Category, int? Year);
}
