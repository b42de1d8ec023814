/*
 * Decides, with pure static functions and fixed tables, what the onboarding wizard asks a client:
 * which steps appear, which personal fields show and must be filled, and which documents to
 * upload. A client's kind and legal form drive most answers. KnownKind and FormOf derive them,
 * StepsFor trims AllSteps by kind and by what is already known, and Documents picks a document
 * list per legal form and drops what is already on hand. For a private client StepsFor keeps the
 * kind, personal, family, documents, confirm and Wwft steps. Answers from OnboardingAnswers pass
 * through small helpers (SoftwareOf, AsksVatAuthorisation, AsksPayrollAuthorisation) that turn raw
 * form values into decisions.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Wwft;

namespace CustomerPortal.Services.Onboarding;

/// <summary>
/// The onboarding rules, as pure functions: which steps, fields and documents
/// apply to a client.
/// </summary>
public static class OnboardingRules
{
    /// <summary>
    /// Step numbers are identities, not positions: StepsFor and Step match on them, and the order a
    /// client sees is the order of AllSteps.
    /// </summary>
    public const int KindStep = 1;

    public const int PersonalStep = 2;

    public const int FamilyStep = 3;

    /// <summary>
    /// CompanyCheckStep reuses this number, so StepsFor can swap it in place, but Step(4) still
    /// returns the legal-form entry, because Step looks only in AllSteps.
    /// </summary>
    public const int LegalFormStep = 4;

    public const int BoardStep = 5;

    public const int ServicesStep = 6;

    public const int SoftwareStep = 7;

    public const int AuthorisationStep = 8;

    public const int DocumentsStep = 9;

    /// <summary>
    /// Numbered 10 but listed after the Wwft step (11) in AllSteps; StepsFor keeps list order, so
    /// Confirm is always shown last.
    /// </summary>
    public const int ConfirmStep = 10;

    public const int WwftStep = 11;

    /// <summary>
    /// FormOf treats every kind other than Private, null included, as a business answer and parses
    /// the legal form from the answers.
    /// </summary>
    public const string Business = "business";

    /// <summary>
    /// A private kind makes FormOf return PrivateIndividual whatever legal form the answers hold.
    /// </summary>
    public const string Private = "private";

    /// <summary>
    /// Matches a value in LegalFormChoices, the form values a client can pick up front.
    /// </summary>
    public const string FoundationOrAssociation = "FoundationOrAssociation";

    /// <summary>
    /// Also a value in LegalFormChoices; whether it names a LegalForm member decides if FormOf
    /// accepts it.
    /// </summary>
    public const string OtherForm = "OtherForm";

    /// <summary>The steps, in order, for this kind of client. A private client gets
    /// only the personal, document, confirm and Wwft steps; a known kind drops the kind
    /// step, known software drops the software step, and a known legal form turns the
    /// legal-form step into the company check.</summary>
    public static IReadOnlyList<OnboardingStep> StepsFor(
        string? kind,
        bool kindKnown = false,
        bool legalFormKnown = false,
        bool softwareKnown = false) =>
        (kind == Private ? AllSteps.Where(s => s.Number is KindStep or 2 or 3 or 9
                                                            or ConfirmStep or WwftStep) : AllSteps)
        .Where(s => (!kindKnown || s.Number != KindStep) && (!softwareKnown || s.Number != SoftwareStep))
        .Select(s => legalFormKnown && s.Number == LegalFormStep ? CompanyCheckStep : s)
        .ToList();

    /// <summary>
    /// Neither this nor any value other than Monthly or Quarterly makes AsksVatAuthorisation true.
    /// </summary>
    public const string VatNone = "None";

    public const string VatMonthly = "Monthly";

    public const string VatQuarterly = "Quarterly";

    /// <summary>
    /// When Software holds this value, SoftwareOf returns the trimmed SoftwareOther text instead,
    /// or null if that text is blank.
    /// </summary>
    public const string OtherSoftware = "Other";

    /// <summary>Whether the legal-form question is answered: a proposable business form
    /// is recorded and, where the form asks about a holding, that is known too.</summary>
    public static bool LegalFormStepKnown(LegalForm? recorded, bool holdingKnown) =>
        recorded is { } form && form != LegalForm.Unknown && form != LegalForm.PrivateIndividual
            && ProposableForms.Contains(form) && (!AsksHolding(form) || holdingKnown);

    /// <summary>With a recorded form: private for a private individual, business
    /// otherwise. Without one: private for a private client file, business if there are
    /// business signs, undecided otherwise.</summary>
    public static string? KnownKind(LegalForm? form, bool hasBusinessSigns, bool isPrivateClientFile) =>
        form is null or LegalForm.Unknown
            ? isPrivateClientFile
                ? Private
                : hasBusinessSigns
                    ? Business
                    : null
            : form == LegalForm.PrivateIndividual
                ? Private
                : Business;

    /// <summary>The step with this number; falls back to the first one.</summary>
    public static OnboardingStep Step(int number) =>
        AllSteps.FirstOrDefault(s => s.Number == number) ?? AllSteps[0];

    /// <summary>
    /// Only the Amlr regime asks for place of birth and nationality; every other regime leaves both
    /// fields out of PersonalFields and so of RequiredPersonalFields.
    /// </summary>
    public static bool AsksBirthPlaceAndNationality(ComplianceRegime regime) =>
        regime == ComplianceRegime.Amlr;

    /// <summary>The fields the portal form shows, cleaned up per setup.</summary>
    public static IReadOnlyList<string> PersonalFields(ComplianceRegime regime)
    {
        // The list order is the order callers receive the fields in; the name and birth-date
        // fields always come first.
        var fields = new List<string>
        {
            nameof(Person.Initials),
            nameof(Person.FirstName),
            nameof(Person.NamePrefix),
            nameof(Person.LastName),
            nameof(Person.DateOfBirth)
        };
        // Inserting here keeps the two extra fields right after DateOfBirth and before the contact
        // and address fields: 11 fields in all without Amlr, 13 with it.
        if (AsksBirthPlaceAndNationality(regime))
        {
            fields.Add(nameof(Person.PlaceOfBirth));
            fields.Add(nameof(Person.Nationality));
        }
        fields.AddRange([nameof(Person.Phone), nameof(Person.Postcode), nameof(Person.HouseNumber),
            nameof(Person.Street), nameof(Person.City), nameof(Person.Country)]);
        // Each call builds a new list, so a caller cannot change what the next call returns;
        // RequiredPersonalFields filters this list and drops Initials, Phone and every field
        // PersonFormLayout marks optional.
        return fields;
    }

    /// <summary>The fields that must be filled to continue, with <see cref="PersonFormLayout.OptionalFields"/> left out.</summary>
    public static IReadOnlyList<string> RequiredPersonalFields(ComplianceRegime regime) =>
        PersonalFields(regime)
            .Where(f => !PersonFormLayout.IsOptional(f) && f is not nameof(Person.Initials) and not nameof(Person.Phone))
            .ToList();

    /// <summary>The legal form the answers describe; null while the question is open.</summary>
    public static LegalForm? FormOf(OnboardingAnswers a) =>
        a.Kind != Private
            ? Enum.TryParse(a.LegalForm, out LegalForm form) && ProposableForms.Contains(form)
                ? form
                : null
            : LegalForm.PrivateIndividual;

    /// <summary>
    /// True only for a private limited company; null and every other form give false, so
    /// LegalFormStepKnown then needs no holding answer.
    /// </summary>
    public static bool AsksHolding(LegalForm? form) => form == LegalForm.PrivateLimitedCompany;

    /// <summary>
    /// Uses the same single-form test as AsksHolding, so the corporate-tax and holding questions
    /// appear together.
    /// </summary>
    public static bool AsksCorporateTax(LegalForm? form) => form == LegalForm.PrivateLimitedCompany;

    /// <summary>
    /// A listed package is returned as given, and anything else yields null. For example, "Other"
    /// with SoftwareOther "  My Books  " gives "My Books", while "exact" gives null because the
    /// list match is exact and case-sensitive.
    /// </summary>
    public static string? SoftwareOf(OnboardingAnswers a) =>
        a.Software == OtherSoftware
            ? string.IsNullOrWhiteSpace(a.SoftwareOther) ? null : a.SoftwareOther.Trim()
            : Software.Contains(a.Software) ? a.Software : null;

    /// <summary>
    /// Constant patterns on the filing answer: null or "None" gives false, so the VAT authorisation
    /// is asked only for monthly or quarterly filers.
    /// </summary>
    public static bool AsksVatAuthorisation(OnboardingAnswers a) =>
        a.VatFiling is VatMonthly or VatQuarterly;

    /// <summary>Asked once the client has staff on the payroll.</summary>
    public static bool AsksPayrollAuthorisation(OnboardingAnswers a) =>
        a.Payroll == true;

    /// <summary>The wizard steps, in the order they are shown.</summary>
    public static readonly IReadOnlyList<OnboardingStep> AllSteps =
    [
        new(KindStep, "Business or private", "Tell us whether you come to us with a business or as a private person. We then only ask what applies to you."),
        new(PersonalStep, "Your details", "Check what we already know and fill in what is missing. We never ask for your citizen service number (BSN)."),
        new(FamilyStep, "Partner and children", "For your tax returns we need your fiscal partner and children: names and dates of birth. We never email them; only you hear from us."),
        new(LegalFormStep, "Legal form", "The legal form decides which returns and documents apply. Not sure? Look at your KvK extract under \"Rechtsvorm\"."),
        new(BoardStep, "Owners and board", "Dutch law asks who owns the company and who runs it, and we need to know for the Wwft. Tick what you are yourself and add the others. Your advisor checks everything before it is added."),
        new(ServicesStep, "What we do for you", "Tick what you would like us to take care of. Your advisor confirms it with you before anything starts."),
        new(SoftwareStep, "Bookkeeping software", "Which program do you keep your books in? Then we can connect to it or ask for the right exports."),
        new(AuthorisationStep, "Authorisations", "With an authorisation (machtiging) we can file returns for you at the Belastingdienst. You arrange it once; you can withdraw it at any time."),
        new(DocumentsStep, "Documents", "Upload what we need to start. Each document is ticked off as soon as we recognise it. Something you don't have yet? Skip it and add it later."),
        new(WwftStep, "Wwft questions", "By law (the Dutch Wwft) we ask every client a few questions about public functions, where the money comes from and ties with high-risk countries. Your answers go to your advisor as your own declaration. Not sure? Leave it open and send anyway."),
        new(ConfirmStep, "Confirm", "Check your answers and send them. Your advisor checks every detail before it is added to your file.")
    ];

    /// <summary>The legal-form step once KvK knows the company: one read-only card
    /// to confirm, nothing to fill in.</summary>
    public static readonly OnboardingStep CompanyCheckStep =
        new(LegalFormStep, "Your company", "This is what we know about your company. Please check it. Something not right? Let us know below; your advisor checks it.");

    /// <summary>The form a client can still choose up front; what KvK finds instead wins.</summary>
    public static readonly IReadOnlyList<(string Value, string Label)> LegalFormChoices =
    [
        ("SoleProprietorship", "Sole proprietorship (eenmanszaak)"),
        ("GeneralPartnership", "General partnership (VOF)"),
        ("ProfessionalPartnership", "Professional partnership (maatschap)"),
        ("PrivateLimitedCompany", "Private limited company (BV)"),
        ("FoundationOrAssociation", "Foundation or association (stichting, vereniging)"),
        ("OtherForm", "Another legal form")
    ];

    /// <summary>Every legal form except a private individual.</summary>
    public static IReadOnlyList<LegalForm> OtherForms { get; } =
        LegalForms.All.Where(f => f != LegalForm.PrivateIndividual).ToList();

    /// <summary>
    /// A hash set, so FormOf and LegalFormStepKnown can test membership directly;
    /// LegalFormStepKnown excludes Unknown and PrivateIndividual separately, since this set holds
    /// all of LegalForms.All.
    /// </summary>
    public static readonly IReadOnlySet<LegalForm> ProposableForms =
        LegalForms.All.ToHashSet();

    /// <summary>
    /// SoftwareOf accepts only these exact strings; anything else must come in through the "Other"
    /// choice.
    /// </summary>
    public static readonly IReadOnlyList<string> Software =
        ["SnelStart", "Exact", "e-Boekhouden", "Rompslomp"];

    /// <summary>
    /// Used for the identity item of a private individual or sole proprietor, where only one
    /// person's papers are asked for.
    /// </summary>
    private const string IdDescription =
        "Paspoort of ID-kaart, voor- en achterkant. Het burgerservicenummer maken wij automatisch zwart; zelf afschermen hoeft niet.";

    /// <summary>For people's identity papers the client is asked for only their own,
    /// regardless of role.</summary>
    private const string OwnIdDescription =
        "Uw eigen paspoort of ID-kaart, voor- en achterkant. Iedere andere bestuurder, eigenaar en UBO uploadt zijn eigen identiteitsbewijs met een eigen login; dat hoeft u niet voor hen te doen. Eén identiteitsbewijs telt voor ieder bedrijf waar iemand bij hoort. Het burgerservicenummer maken wij automatisch zwart; zelf afschermen hoeft niet.";

    /// <summary>
    /// Starts from the full list for the form and removes what is already on hand. If kvkFetched is
    /// true, "kvk.extract" is dropped, and any key in holdingKnown is dropped. A null holdingKnown
    /// makes the null-conditional test yield null, which is not true, so nothing is removed. For
    /// example, a sole proprietor with kvkFetched keeps 2 of 3 documents, while partnerships never
    /// list the extract, so the flag changes nothing for them. A null form gives an empty list.
    /// </summary>
    public static IReadOnlyList<OnboardingDocument> Documents(
        LegalForm? form, bool hasHolding, bool kvkFetched = false,
        IReadOnlySet<string>? holdingKnown = null) =>
        AllDocuments(form, hasHolding)
            .Where(d => (!kvkFetched || d.Key != "kvk.extract")
                && holdingKnown?.Contains(d.Key) != true)
            .ToList();

    /// <summary>
    /// The form is first mapped through LegalForms.RuleForm, and the switch picks a list for that
    /// result, so any form outside these arms gets no documents. Keys such as "identity.owners",
    /// "kvk.deed" and "annual.previous" recur across forms, so one upload matches the same key
    /// whichever form applies. The holding block is spread in only for private and public limited
    /// companies with hasHolding. For example, a private limited company with a holding gets 6 + 5
    /// = 11 documents, and without a holding it gets 6.
    /// </summary>
    private static IReadOnlyList<OnboardingDocument> AllDocuments(LegalForm? form, bool hasHolding) =>
        form is null ? [] : LegalForms.RuleForm(form.Value) switch
        {
            LegalForm.PrivateIndividual =>
            [
                new("identity.owners", "Identiteit", "Kopie geldig identiteitsbewijs", IdDescription, "id-document"),
                new("other.previous-return", "Belastingen", "Laatste aangifte inkomstenbelasting",
                    null, "income-tax-return")
            ],
            LegalForm.SoleProprietorship =>
            [
                new("identity.owners", "Identiteit", "Kopie geldig identiteitsbewijs", IdDescription, "id-document"),
                new("other.previous-return", "Belastingen", "Laatste aangifte inkomstenbelasting", null, "income-tax-return"),
                new("kvk.extract", "Onderneming", "Recent uittreksel van de Kamer van Koophandel", "Niet ouder dan 6 maanden.", "kvk-extract")
            ],
            LegalForm.GeneralPartnership or LegalForm.LimitedPartnership
                or LegalForm.ProfessionalPartnership =>
            [
                new("identity.partners", "Identiteit", "Kopie geldig identiteitsbewijs (ieder zijn eigen)", OwnIdDescription, "id-document"),
                new("kvk.partnership-agreement", "Onderneming", "Vennootschapsovereenkomst", "De afspraken tussen de vennoten of maten, met de winstverdeling.")
            ],
            LegalForm.PrivateLimitedCompany or LegalForm.PublicLimitedCompany =>
            [
                new("identity.owners", "Identiteit", "Kopie geldig identiteitsbewijs (ieder zijn eigen)", OwnIdDescription, "id-document"),
                new("kvk.deed", "Vennootschap", "Oprichtingsakte en statuten", "De akte van de notaris, met de laatste statutenwijziging.", "articles"),
                new("kvk.shareholder-register", "Vennootschap", "Aandeelhoudersregister", null, "shareholder-register"),
                new("kvk.ubo-extract", "Vennootschap", "Uittreksel uit het UBO-register", null, "ubo-extract"),
                new("annual.previous", "Vennootschap", "Laatste jaarrekening", null, "annual-accounts"),
                new("tax.vpb-return", "Vennootschap", "Laatste aangifte vennootschapsbelasting"),
                .. hasHolding
                    ? new OnboardingDocument[]
                    {
                        new("kvk.holding-deed", "Holding", "Oprichtingsakte en statuten van de holding"),
                        new("kvk.holding-shareholder-register", "Holding", "Aandeelhoudersregister van de holding"),
                        new("kvk.holding-ubo-extract", "Holding", "Uittreksel uit het UBO-register van de holding"),
                        new("annual.holding-previous", "Holding", "Laatste jaarrekening van de holding"),
                        new("tax.holding-vpb-return", "Holding", "Laatste aangifte vennootschapsbelasting van de holding")
                    }
                    : []
            ],
            LegalForm.Foundation or LegalForm.Association or LegalForm.Cooperative
                or LegalForm.HomeownersAssociation or LegalForm.MutualInsurance
                or LegalForm.Kerkgenootschap or LegalForm.PublicLawEntity =>
            [
                new("identity.owners", "Identiteit", "Kopie geldig identiteitsbewijs (ieder zijn eigen)", OwnIdDescription, "id-document"),
                new("kvk.deed", "Organisatie", "Oprichtingsakte en statuten", null, "articles"),
                new("kvk.extract", "Organisatie", "Recent uittreksel van de Kamer van Koophandel", "Niet ouder dan 6 maanden.", "kvk-extract"),
                new("annual.previous", "Organisatie", "Laatste jaarrekening", null, "annual-accounts")
            ],
            _ => []
        };

    /// <summary>Documents per holding company (the "meer dan één holding" option),
    /// keyed like their main-company counterparts.</summary>
    public static readonly IReadOnlyDictionary<string, string> HoldingItems =
        new Dictionary<string, string>
        {
            ["kvk.holding-deed"] = "kvk.deed",
            ["kvk.holding-shareholder-register"] = "kvk.shareholder-register",
            ["kvk.holding-ubo-extract"] = "kvk.ubo-extract",
            ["annual.holding-previous"] = "annual.previous",
            ["tax.holding-vpb-return"] = "tax.vpb-return"
        };

    /// <summary>
    /// Whether the item is an identity document, of the owners or of the partners.
    /// </summary>
    public static bool IsIdentityItem(string key) =>
        key is "identity.owners" or "identity.partners";

    /// <summary>
    /// The upload batch the new-client wizard files the one set of documents into.
    /// </summary>
    public const string DocumentBatchTitle = "Nieuwe klant: documenten";
}

/// <summary>
/// A checklist line: a document or item key, the group it is shown under, its text and its
/// ChecklistState.
/// </summary>
public sealed record OnboardingItem(
    string Key, string Group, string Text, ChecklistState State);

/// <summary>
/// A board requirement: a code and text, the company roles it concerns, and its ChecklistState.
/// </summary>
public sealed record BoardNeed(
    string Code, string Text, IReadOnlyList<CompanyRole> Roles, ChecklistState State);
