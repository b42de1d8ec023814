/*
 * Maps the Dutch labels of the request templates (template names, section headings, item titles
 * and descriptions) to English display texts through one ordinal dictionary. English looks a label
 * up by its exact text and returns the input unchanged when there is no entry, so a label missing
 * from the table shows in Dutch instead of failing. All exposes the same dictionary as a read-only
 * view. The two note constants pair the Dutch optional-item note with its English text; neither
 * note is an entry in the table.
 */
namespace CustomerPortal.Services.DocumentRequests;

/// <summary>
/// English display texts for the request template's Dutch labels. Labels outside this table
/// stay as they are.
/// </summary>
public static class TemplateTranslations
{
    /// <summary>The trailing note added when an item is optional, in Dutch.</summary>
    public const string OptionalNoteDutch = "Alleen als dit voor u van toepassing is.";

    /// <summary>The English version of that note.</summary>
    public const string OptionalNoteEnglish = "Only if this applies to you.";

    /// <summary>
    /// Lookup is ordinal, so case, spacing, punctuation and accents must match exactly, including
    /// the en dash in the template names. Placeholders such as {year} and {period} are part of the
    /// key, so a label must be translated before they are filled in. A label that is already filled
    /// in, such as "Kasboek" followed by an actual year, has no entry and comes back in Dutch. A
    /// null label throws, since dictionary keys cannot be null.
    /// </summary>
    public static string English(string dutch) => Map.TryGetValue(dutch, out var value) ? value : dutch;

    /// <summary>All labels.</summary>
    public static IReadOnlyDictionary<string, string> All => Map;

    /// <summary>
    /// Keys must be unique: the initializer uses the indexer, so a repeated key silently replaces
    /// the earlier entry instead of throwing. Every key with {year} or {period} carries the same
    /// placeholder in its value, so text filled in after translation gets the same substitution in
    /// either language. Number formats are converted as well, for example the hours criterion 1.225
    /// becomes 1,225. The grouping comments are only for reading, and lookup does not depend on
    /// them.
    /// </summary>
    private static readonly Dictionary<string, string> Map = new(StringComparer.Ordinal)
    {
        // template names
        ["Nieuwe klant"] = "New client",
        ["Jaarrekening opstellen – BV/NV"] = "Annual accounts – BV/NV",
        ["Jaarrekening opstellen – eenmanszaak/zzp"] = "Annual accounts – sole proprietorship/freelancer",
        ["Jaarrekening opstellen – vof/cv/maatschap"] = "Annual accounts – partnership",
        ["Aangifte inkomstenbelasting – particulier"] = "Income tax return – private individual",
        ["Btw per kwartaal"] = "VAT per quarter",
        ["Loonadministratie / werkgever"] = "Payroll / employer",
        ["Verhuur"] = "Rental",

        // information section headings
        ["Identiteit"] = "Identity",
        ["Gezin"] = "Family",
        ["Onderneming"] = "Business",
        ["Bank"] = "Bank",
        ["Belastingen"] = "Taxes",
        ["Jaarstukken"] = "Annual accounts",
        ["Opdracht"] = "Engagement",
        ["Administratie"] = "Bookkeeping",
        ["Btw"] = "VAT",
        ["Balansposten per 31 december"] = "Balance sheet items at 31 December",
        ["Bezittingen en financiering"] = "Assets and financing",
        ["Personeel"] = "Staff",
        ["Contracten"] = "Contracts",
        ["Vennootschap"] = "Company",
        ["Privé"] = "Private",
        ["Uren en kilometers"] = "Hours and mileage",
        ["Kosten"] = "Costs",
        ["Inkomen"] = "Income",
        ["Woning"] = "Home",
        ["Vermogen"] = "Assets",
        ["Aftrekposten"] = "Deductions",
        ["Overige gegevens"] = "Other information",

        // template item titles
        ["Btw {period}"] = "VAT {period}",
        ["Loonadministratie"] = "Payroll",
        ["Declaraties"] = "Expense claims",
        ["Financiering en waarde"] = "Financing and value",

        // template item descriptions
        ["Kopie geldig identiteitsbewijs van eigenaren en bestuurders"] = "Copy of a valid ID of the owners and directors",
        ["Paspoort of ID-kaart, voor- en achterkant. Scherm het burgerservicenummer af (bijvoorbeeld met de KopieID-app)."] =
            "Passport or ID card, front and back. Cover the citizen service number (BSN), for example with the KopieID app.",
        ["Paspoort of ID-kaart, voor- en achterkant. Het burgerservicenummer maken wij automatisch zwart; zelf afschermen hoeft niet."] =
            "Passport or ID card, front and back. We black out the citizen service number automatically; covering it yourself is not needed.",
        ["Kopie identiteitsbewijs van uiteindelijk belanghebbenden (UBO's)"] = "Copy of ID of the ultimate beneficial owners (UBOs)",
        ["Iedereen met meer dan 25% van de aandelen of zeggenschap. Burgerservicenummer afschermen."] =
            "Everyone with more than 25% of the shares or control. Cover the citizen service number.",
        ["Kopie identiteitsbewijs van de fiscale partner"] = "Copy of ID of the tax partner",
        ["Burgerservicenummer afschermen."] = "Cover the citizen service number.",
        ["Geboortedatums van partner en kinderen"] = "Dates of birth of partner and children",
        ["Naam en geboortedatum; een burgerservicenummer is niet nodig."] = "Name and date of birth; no citizen service number needed.",
        ["Recent uittreksel van de Kamer van Koophandel"] = "Recent Chamber of Commerce (KvK) extract",
        ["Niet ouder dan 6 maanden; alleen voor ondernemingen."] = "Not older than 6 months; businesses only.",
        ["Overzicht van aandeelhouders en eventuele holdings"] = "Overview of shareholders and any holding companies",
        ["Bewijs van de bankrekening"] = "Proof of the bank account",
        ["Een afschrift of screenshot met IBAN en tenaamstelling."] = "A statement or screenshot showing the IBAN and account holder.",
        ["Vorige belastingaangifte, indien nodig"] = "Previous tax return, if needed",
        ["Laatst ontvangen aanslagen en beschikkingen"] = "Most recent tax assessments and decisions",
        ["Inkomstenbelasting, vennootschapsbelasting, btw en toeslagen."] = "Income tax, corporate income tax, VAT and allowances.",
        ["Jaarrekening vorig jaar"] = "Last year's annual accounts",
        ["Alleen als wij die niet hebben opgesteld."] = "Only if we did not prepare them.",
        ["Getekende opdrachtbevestiging"] = "Signed engagement letter",
        ["Machtiging voor de Belastingdienst"] = "Authorisation for the Tax Administration",
        ["Bijvoorbeeld via het machtigingsregister of de intermediairmachtiging."] =
            "For example through the authorisation register or the intermediary authorisation.",
        ["Jaaroverzichten van alle zakelijke rekeningen per 31 december {year}"] = "Annual statements of all business accounts at 31 December {year}",
        ["Betaal-, spaar- en depositorekeningen, met saldo en rente."] = "Current, savings and deposit accounts, with balance and interest.",
        ["Bankafschriften {year}"] = "Bank statements {year}",
        ["Verkoopfacturen {year}"] = "Sales invoices {year}",
        ["Inkoopfacturen en bonnetjes {year}"] = "Purchase invoices and receipts {year}",
        ["Kasboek {year}"] = "Cash book {year}",
        ["Als er contant wordt ontvangen of betaald."] = "If cash is received or paid.",
        ["Btw-aangiften {year}"] = "VAT returns {year}",
        ["Inclusief eventuele suppletie."] = "Including any supplementary return.",
        ["Openstaande debiteuren per 31 december {year}"] = "Outstanding receivables at 31 December {year}",
        ["Openstaande crediteuren per 31 december {year}"] = "Outstanding payables at 31 December {year}",
        ["Voorraadopname per 31 december {year}"] = "Stock count at 31 December {year}",
        ["Overzicht investeringen {year}"] = "Overview of investments {year}",
        ["Aankoopfacturen van bedrijfsmiddelen."] = "Purchase invoices of business assets.",
        ["Lease- en autogegevens"] = "Lease and car details",
        ["Leasecontract, kenteken en kilometers privé/zakelijk."] = "Lease contract, registration number and private/business mileage.",
        ["Leningen: overeenkomsten en jaaroverzichten {year}"] = "Loans: agreements and annual statements {year}",
        ["WOZ-beschikking bedrijfspand {year}"] = "WOZ assessment of the business premises {year}",
        ["Loonjournaal en jaaropgaven personeel {year}"] = "Payroll journal and employees' annual statements {year}",
        ["Nieuwe of gewijzigde contracten"] = "New or changed contracts",
        ["Rekening-courant met de directeur-grootaandeelhouder {year}"] = "Current account with the director-major shareholder {year}",
        ["Notulen en aandeelhoudersbesluiten {year}"] = "Minutes and shareholder resolutions {year}",
        ["Jaaroverzicht zorgverzekering {year}"] = "Health insurance annual statement {year}",
        ["Polis en overzicht van zorgkosten en eigen risico."] = "Policy and overview of healthcare costs and deductible.",
        ["WOZ-beschikking woning"] = "WOZ assessment of the home",
        ["Urenregistratie {year}"] = "Hours worked {year}",
        ["Voor het urencriterium (1.225 uur)."] = "For the hours criterion (1,225 hours).",
        ["Overzicht zakelijke kilometers {year}"] = "Business mileage {year}",
        ["Overzicht zakelijke kosten"] = "Overview of business costs",
        ["Bijvoorbeeld auto, telefoon en werkruimte."] = "For example car, phone and workspace.",
        ["Gewijzigde vennootschapsakte of afspraken over de winstverdeling"] = "Changed partnership deed or profit-sharing agreements",
        ["Jaaropgaven werkgever, pensioen of uitkering"] = "Annual statements from employer, pension or benefits",
        ["Gegevens over overige inkomsten en alimentatie"] = "Details of other income and alimony",
        ["WOZ-beschikking"] = "WOZ assessment",
        ["Jaaropgave hypotheek"] = "Mortgage annual statement",
        ["Notarisafrekening bij aankoop of verkoop"] = "Notary's statement on purchase or sale",
        ["Jaaroverzichten betaal- en spaarrekeningen"] = "Annual statements of current and savings accounts",
        ["Beleggings- en crypto-overzichten"] = "Investment and crypto statements",
        ["Overzichten van leningen en schulden"] = "Statements of loans and debts",
        ["Bewijzen van aftrekbare giften"] = "Proof of deductible gifts",
        ["Bewijzen van relevante zorgkosten"] = "Proof of relevant healthcare costs",
        ["Gegevens over lijfrente en alimentatie"] = "Details of annuities and alimony",
        ["Voorlopige belastingaanslagen"] = "Provisional tax assessments",
        ["Relevante wijzigingen in de persoonlijke situatie"] = "Relevant changes in personal circumstances",
        ["Verkoopfacturen {period}"] = "Sales invoices {period}",
        ["Inkoopfacturen en bonnen {period}"] = "Purchase invoices and receipts {period}",
        ["Bankafschriften {period}"] = "Bank statements {period}",
        ["Overige btw-stukken {period}"] = "Other VAT documents {period}",
        ["Bijvoorbeeld invoer, leveringen binnen de EU of een kasboek."] = "For example imports, intra-EU supplies or a cash book.",
        ["Loonmutaties {period}"] = "Payroll changes {period}",
        ["Nieuwe medewerkers, uit dienst, wijzigingen in uren of loon."] = "New employees, leavers, changes in hours or pay.",
        ["Nieuwe arbeidsovereenkomsten"] = "New employment contracts",
        ["Loonheffingsverklaring en kopie identiteitsbewijs van nieuwe medewerkers"] = "Payroll tax form and copy of ID of new employees",
        ["Loonheffingsoverzichten {period}"] = "Payroll tax statements {period}",
        ["Declaraties {period}"] = "Expense claims {period}",
        ["Huurcontracten"] = "Rental contracts",
        ["Overzicht huurinkomsten {year}"] = "Rental income {year}",
        ["Onderhoudskosten {year}"] = "Maintenance costs {year}",
        ["Afrekening servicekosten {year}"] = "Service charge settlement {year}",
        ["Hypotheekgegevens {year}"] = "Mortgage details {year}",
        ["WOZ-beschikkingen {year}"] = "WOZ assessments {year}",
    };
}
