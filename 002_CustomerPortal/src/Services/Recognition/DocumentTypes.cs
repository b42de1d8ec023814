/*
 * Sorts a document's extracted text and file name into one of the type strings below, and pulls
 * labelled facts out of it. Detect scores every rule on phrases found in the normalized text and
 * on words in the file name, then ranks the results. It lets a text-backed rule overtake a
 * name-backed winner and applies at most one targeted relabelling: payslip versus annual
 * statement, bank overviews, or allowance letters. It then settles invoice direction, confidence
 * and period. Facts runs a per-type extractor built on the small regex helpers further down, and
 * CommonFacts adds KvK numbers, IBANs and VAT numbers. The rule tables and word lists are built
 * once, and nothing here writes to them afterwards.
 */
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Signing;
using CustomerPortal.Services.Wwft;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// The kinds of documents the portal can file itself. A rule set per type, not per file format:
/// what matters is what the text says, not the layout.
///
/// A rule scores on literal phrases found in the text itself. <see cref="DocumentClassifier"/> folds
/// diacritics and case before matching, so nothing is written twice for that.
/// </summary>
public static partial class DocumentTypes
{
    /// <summary>
    /// Each constant is the type key a result carries. ItemKeys, TitleWords, the rules and the fact
    /// switch all compare against these exact strings, so changing a value changes every one of
    /// those matches.
    /// </summary>
    public const string AnnualStatement = "annual-statement";
    public const string Payslip = "payslip";
    public const string BankStatement = "bank-statement";
    public const string PurchaseInvoice = "purchase-invoice";
    public const string SalesInvoice = "sales-invoice";
    public const string Invoice = "invoice";
    public const string KvkExtract = "kvk-extract";
    public const string IncomeTaxReturn = "income-tax-return";
    public const string IncomeTaxAssessment = "income-tax-assessment";
    public const string ProvisionalAssessment = "provisional-assessment";
    public const string CorporateTax = "corporate-tax";
    public const string Woz = "woz";
    public const string MortgageStatement = "mortgage-statement";
    public const string Healthcare = "healthcare";
    public const string PensionOverview = "pension-overview";
    public const string VatReturn = "vat-return";
    public const string AnnualAccounts = "annual-accounts";
    public const string RentalContract = "rental-contract";
    public const string InsurancePolicy = "insurance-policy";
    public const string IdDocument = "id-document";
    public const string InvestmentStatement = "investment-statement";
    public const string LoanStatement = "loan-statement";
    public const string AnnuityStatement = "annuity-statement";
    public const string Gift = "gift";
    public const string NotarySettlement = "notary-settlement";
    public const string Allowance = "allowance";
    public const string AllowanceDecision = "allowance-decision";
    public const string AllowanceFinal = "allowance-final";
    public const string AllowanceRecovery = "allowance-recovery";
    public const string EmploymentContract = "employment-contract";
    public const string FinancialAnnualOverview = "financial-annual-overview";
    public const string ShareRegister = "shareholder-register";
    public const string UboExtract = "ubo-extract";
    public const string Articles = "articles";
    public const string Other = "other";

    /// <summary>
    /// The score a top rule needs to stand on its text. Below it, Detect keeps the reading only
    /// through the near-miss bareName path or a file-name-only guess. One strong phrase (3) plus
    /// one weak word (1) reaches it exactly.
    /// </summary>
    public const int MinScore = 4;
    /// <summary>
    /// Reason strings that start with '@' are markers set by the code itself, as opposed to the
    /// matched phrases that fill the rest of a result's reasons.
    /// </summary>
    public const string ConfirmedOtherReason = "@other-confirmed";
    public const string FileNameOnlyReason = "@file-name-only";
    /// <summary>
    /// The fixed confidence for a type guessed from the file name alone. IsFileNameOnly recognizes
    /// such a reading by any confidence above 0 up to this value.
    /// </summary>
    public const int FileNameOnlyConfidence = 20;
    public const string PayslipPeriodReason = "@payslip-period";
    public const string AnnualWholeYearReason = "@annual-whole-year";
    public const string BankAnnualOverviewReason = "@bank-annual-overview";
    public const string FinancialOverviewReason = "@financial-annual-overview";
    public const string AllowanceLetterReason = "@allowance-letter";

    /// <summary>
    /// The three specific allowance letter types, which are also the only values AllowanceLetter
    /// can return.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowanceLetters =
    [
        AllowanceDecision,
        AllowanceFinal,
        AllowanceRecovery,
    ];

    /// <summary>
    /// Every type a caller may force. Detect treats a forced type as an upload only when it is
    /// listed here and is not Other. The list includes PurchaseInvoice and SalesInvoice, which have
    /// no rule of their own.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        AnnualStatement, Payslip, BankStatement, PurchaseInvoice, SalesInvoice, Invoice, KvkExtract,
        IncomeTaxReturn, IncomeTaxAssessment, ProvisionalAssessment, CorporateTax, Woz,
        MortgageStatement, Healthcare, PensionOverview, VatReturn, AnnualAccounts, RentalContract,
        InsurancePolicy, InvestmentStatement, LoanStatement, AnnuityStatement, Gift,
        NotarySettlement, Allowance, AllowanceDecision, AllowanceFinal, AllowanceRecovery,
        EmploymentContract, IdDocument, FinancialAnnualOverview, ShareRegister, UboExtract, Articles,
        Other,
    ];

    /// <summary>
    /// The scoring rules, in the order that breaks ties: Detect and ByFileNameOnly both fall back
    /// to a rule's position here when scores are equal. Each Strong phrase found is worth 3, Weak
    /// words add 1 each up to 4, and each Against phrase takes 4 off. FileWords and NotInFileName
    /// act only on the file name. For example, a text holding 'Jaaropgave' and 'Jaaropgave bank'
    /// nets AnnualStatement 3 - 4 = -1 from those two phrases.
    /// </summary>
    private static readonly Rule[] Rules =
    [
        new(AnnualStatement,
            Strong:
            [
                "Jaaropgaaf", "Jaaropgave", "Loon voor de loonheffing", "Fiscaal loon",
                "Ingehouden loonheffing", "Loonheffingennummer", "Loonheffingskorting",
                "Verrekende arbeidskorting", "Bijdrage Zvw", "Werkgeversheffing Zvw",
            ],
            Weak: ["Werkgever", "Werknemer", "Uitkeringsinstantie", "Uitkering", "Personeelsnummer", "Tijdvak",
                "Pensioen", "Loonheffing"],
            FileWords: ["jaaropgaaf", "jaaropgave", "jaaropgaven", "jaaropgaafs", "loonopgaaf", "loonopgave"],
            Against:
            [
                "Hypotheekrente", "Eigenwoningschuld", "Restschuld", "Loonstrook", "Salarisstrook",
                "Beginsaldo", "Eindsaldo", "Zorgkosten", "Jaaropgave bank", "Jaaropgaaf bank",
                "Fiscaal jaaroverzicht", "Saldo per 31 december", "Zorgverzekering", "Oude stand",
                "Nieuwe stand", "Saldo-opgave", "Spaarrekening", "Saldo per 1 januari",
                "Jaaropgave hypotheek", "Jaaropgaaf hypotheek",
            ],
            ItemKeys: ["income.annual-statement"],
            NotInFileName: ["bank", "hypotheek", "spaarrekening", "zorg", "zorgkosten", "lijfrente", "beleggingen"]),
        new(Payslip,
            Strong:
            [
                "Loonstrook", "Salarisstrook", "Salarisspecificatie", "Loonspecificatie",
                "Nettoloon", "Netto loon", "Brutoloon", "Bruto loon",
                "Netto uit te betalen", "Uit te betalen", "Loon over periode", "Netto te betalen",
            ],
            Weak: ["Periode", "Uurloon", "Vakantiegeld", "Pensioenpremie", "Loonheffing", "Werkgever",
                "Werknemer", "Inhoudingen", "Salaris", "Uitbetaling", "Loonperiode"],
            FileWords: ["loonstrook", "salarisstrook", "loonstroken", "salarisstroken", "loonstrookje",
                "salarisstrookje", "salarisspecificatie", "salarisspecificaties", "loonspecificatie", "payslip"],
            Against: ["Jaaropgaaf", "Jaaropgave"],
            ItemKeys: ["payroll.journal"]),
        new(BankStatement,
            Strong:
            [
                "Oude stand", "Nieuwe stand", "Saldo-opgave", "Saldo opgave", "Saldo-overzicht",
                "Saldo per 1-1", "Stand per 1 januari", "Saldo 01-01", "Saldo 1-1", "Saldo 31-12",
                "Stand per 01-01", "Rekeningafschrift", "Bankafschrift", "Beginsaldo", "Eindsaldo",
                "Vorig saldo", "Nieuw saldo", "Saldo per", "Saldo op 1 januari", "Saldo op 31 december",
                "Af Bij", "Bij Af", "Datum valuta", "Fiscaal jaaroverzicht", "Jaaroverzicht rekening",
                "Jaaroverzicht bankrekening", "Jaaropgave bank", "Jaaropgaaf bank",
                "Saldo per 31 december", "Saldo per 1 januari", "Ontvangen rente",
            ],
            Weak: ["Saldo", "IBAN", "BIC", "Boekdatum", "Rekeningnummer", "Betaalrekening", "Spaarrekening",
                "Transacties", "Jaaroverzicht", "Omschrijving", "Rente"],
            FileWords: ["bankafschrift", "bankafschriften", "rekeningafschrift", "rekeningafschriften",
                "afschrift", "afschriften", "spaarrekening", "betaalrekening", "rekeningoverzicht",
                "rekeningoverzichten", "saldooverzicht", "saldoopgave", "bank"],
            Against: ["Hypotheekrente", "Factuurnummer", "Eigenwoningschuld", "Aangifte omzetbelasting"],
            ItemKeys: ["assets.bank", "bank.statements", "bank.annual-statements", "bank.account-proof"],
            NotInFileName: ["hypotheek", "beleggingen", "effecten", "lening", "krediet", "bankgarantie"]),
        new(Invoice,
            Strong: ["Factuur", "Factuurnummer", "Factuurdatum", "Creditnota", "Kassabon", "Totaal incl. btw",
                "Totaal excl. btw", "Totaal te betalen", "Btw-nummer", "Btw-id", "Invoice", "Invoice number"],
            Weak: ["Btw", "Subtotaal", "Totaal", "Bedrag", "Aantal", "Prijs", "Vervaldatum",
                "Betalingstermijn", "KvK", "IBAN", "Te betalen"],
            FileWords: ["factuur", "facturen", "invoice", "invoices", "creditnota", "bon", "bonnetje",
                "bonnetjes", "kassabon", "inkoopfactuur", "verkoopfactuur"],
            Against: ["Rekeningafschrift", "Beginsaldo", "Aangifte omzetbelasting", "Voorlopige aanslag",
                "Aanslag inkomstenbelasting", "Uittreksel Handelsregister", "Polisblad"],
            ItemKeys: ["purchases.invoices", "sales.invoices"]),
        new(KvkExtract,
            Strong: ["Uittreksel Handelsregister", "Handelsregister", "Statutaire naam", "Statutaire zetel",
                "Vestigingsnummer", "Datum akte van oprichting", "Eerste inschrijving handelsregister",
                "Enig aandeelhouder", "Uittreksel is vervaardigd op", "Online inzage uittreksel",
                "Ingeschreven onder KvK-nummer", "Gegevens zijn vervaardigd op"],
            Weak: ["Kamer van Koophandel", "KvK-nummer", "Rechtsvorm", "Handelsnaam", "Bestuurder",
                "Bevoegdheid", "SBI-code", "RSIN", "Werkzame personen",
                "Rechtspersoon", "Aandeelhouder", "Geplaatst kapitaal", "Datum in functie"],
            FileWords: ["kvk", "uittreksel", "handelsregister", "kvkuittreksel", "uittrekselkvk",
                "kamervankoophandel"],
            Against: ["Uittreksel UBO-register", "Uiteindelijk belanghebbende", "Aandeelhoudersregister",
                      "Verschenen voor mij", "Draagt de naam"],
            ItemKeys: ["kvk.extract"],
            NotInFileName: ["brp", "gba", "kadaster", "bkr", "kadastrale", "ubo", "uboregister", "aandeelhoudersregister",
                         "statuten", "oprichtingsakte"]),
        new(ShareRegister,
            Strong: ["Aandeelhoudersregister", "Register van aandeelhouders", "Datum van verkrijging",
                "Datum verkrijging", "Wijze van verkrijging", "Nummers van de aandelen", "Nummering aandelen"],
            Weak: ["Aandeelhouder", "Aandelen", "Aantal aandelen", "Nominale waarde", "Volgestort",
                "Pandrecht", "Vruchtgebruik", "Stemrecht", "Datum inschrijving"],
            FileWords: ["aandeelhoudersregister", "aandeelhoudersregisters", "registeraandeelhouders",
                "aandelenregister"],
            Against: ["Verschenen voor mij", "Draagt de naam", "Heeft haar zetel",
                "Uittreksel Handelsregister", "Uittreksel UBO-register"],
            ItemKeys: ["kvk.shareholder-register"]),
        new(UboExtract,
            Strong: ["Uittreksel UBO-register", "UBO-register", "Uiteindelijk belanghebbende",
                "Uiteindelijk belanghebbenden", "Aard van het belang", "Aard belang", "Omvang van het belang",
                "Omvang belang", "Aard en omvang van het economisch belang", "Ultimate beneficial owner"],
            Weak: ["UBO", "Kamer van Koophandel", "Eigendomsbelang", "Zeggenschap", "Stemrecht",
                "Woonland", "Nationaliteit", "Geboortedatum"],
            FileWords: ["ubo", "ubos", "uboregister", "ubouittreksel", "uittrekselubo"],
            Against: [],
            ItemKeys: ["kvk.ubo-extract"]),
        new(Articles,
            Strong: ["Statuten", "Akte van oprichting", "Oprichtingsakte", "Akte van statutenwijziging",
                "Statutenwijziging", "Draagt de naam", "Heeft haar zetel", "Maatschappelijk kapitaal",
                "Verschenen voor mij"],
            Weak: ["Notaris", "Comparant", "Comparanten", "Artikel", "Bestuur", "Bestuurder",
                "Algemene vergadering", "Aandelen", "Zetel", "Boekjaar"],
            FileWords: ["statuten", "oprichtingsakte", "oprichtingsaktes", "aktevanoprichting",
                "statutenwijziging"],
            Against: ["Uittreksel Handelsregister", "Vestigingsnummer", "Ingeschreven onder KvK-nummer",
                "Uittreksel UBO-register", "Datum van verkrijging", "Datum verkrijging"],
            ItemKeys: ["kvk.deed"]),
        new(IncomeTaxReturn,
            Strong: ["Aangifte inkomstenbelasting", "Verzamelinkomen", "Inkomen uit werk en woning",
                "Voordeel uit sparen en beleggen", "Persoonsgebonden aftrek",
                "Inkomen uit aanmerkelijk belang", "Overzicht aangifte", "Box 1", "Box 3"],
            Weak: ["Belastingdienst", "Aangifte", "Fiscaal partner", "Box 2", "Heffingskortingen",
                "Eigen woning", "Rendementsgrondslag"],
            FileWords: ["aangifte", "ib", "aangifteib", "ibaangifte"],
            Against: ["Voorlopige aanslag", "Voorlopige teruggaaf", "Aanslagnummer", "Dagtekening",
                "Aangifte omzetbelasting", "Vennootschapsbelasting", "Aangifte vennootschapsbelasting"],
            ItemKeys: ["other.previous-return"],
            NotInFileName: ["vpb", "vennootschapsbelasting", "aanslag", "voorlopige", "btw", "omzetbelasting", "ob",
                "loonheffing", "loonheffingen", "erfbelasting", "schenkbelasting", "toeslag", "toeslagen"]),
        new(IncomeTaxAssessment,
            Strong: ["Aanslag inkomstenbelasting", "Definitieve aanslag", "Aanslagnummer",
                "Aanslag inkomstenbelasting premie volksverzekeringen", "Wij hebben uw aanslag"],
            Weak: ["Belastingdienst", "Dagtekening", "Verzamelinkomen", "Te betalen", "Terug te ontvangen",
                "Bezwaar", "Box 1"],
            FileWords: ["aanslag", "aanslagib", "aanslagen", "definitieveaanslag"],
            Against: ["Voorlopige aanslag", "Voorlopige teruggaaf", "WOZ", "Gemeentelijke belastingen",
                "Waarde onroerende zaken", "Vennootschapsbelasting", "Aanslag vennootschapsbelasting"],
            ItemKeys: ["tax.assessments"],
            NotInFileName: ["vpb", "vennootschapsbelasting", "voorlopige", "btw", "omzetbelasting", "ob", "woz", "ozb",
                "gemeente", "gemeentelijke", "waterschap", "naheffingsaanslag", "loonheffing", "loonheffingen",
                "erfbelasting", "schenkbelasting"]),
        new(ProvisionalAssessment,
            Strong: ["Voorlopige aanslag", "Voorlopige teruggaaf", "Voorlopige aanslag inkomstenbelasting",
                "Maandelijkse termijn", "Termijnbedrag"],
            Weak: ["Belastingdienst", "Aanslagnummer", "Dagtekening", "Termijn", "Termijnen", "Te betalen",
                "Terug te ontvangen"],
            FileWords: ["voorlopige", "voorlopigeaanslag", "voorlopigeteruggaaf"],
            Against: ["Vennootschapsbelasting", "Aanslag vennootschapsbelasting"],
            ItemKeys: ["other.provisional-assessments"],
            NotInFileName: ["vpb", "vennootschapsbelasting", "btw", "omzetbelasting"]),
        new(CorporateTax,
            Strong: ["Aangifte vennootschapsbelasting", "Aanslag vennootschapsbelasting",
                "Voorlopige aanslag vennootschapsbelasting", "Aangifte Vpb", "Vpb-aangifte", "Aanslag Vpb",
                "Belastbaar bedrag", "Wet op de vennootschapsbelasting"],
            Weak: ["Vennootschapsbelasting", "Belastingdienst", "RSIN", "Boekjaar", "Belastbare winst",
                "Fiscale winst", "Te verrekenen verliezen", "Fiscale eenheid", "Aanslagnummer", "Dagtekening"],
            FileWords: ["vpb", "vennootschapsbelasting", "aangiftevpb", "vpbaangifte", "aanslagvpb", "vpbaanslag"],
            Against: ["Aangifte inkomstenbelasting", "Aanslag inkomstenbelasting", "Verzamelinkomen",
                "Aangifte omzetbelasting"],
            ItemKeys: ["other.previous-return", "tax.assessments"]),
        new(Woz,
            Strong: ["WOZ-beschikking", "Beschikking WOZ", "WOZ-waarde", "Waarde onroerende zaken",
                "Waardepeildatum", "Vastgestelde waarde", "Wet WOZ", "WOZ-object"],
            Weak: ["Gemeente", "Gemeentelijke belastingen", "Onroerendezaakbelasting", "Aanslagbiljet",
                "Belastingjaar", "Bezwaar", "Objectnummer"],
            FileWords: ["woz", "wozbeschikking", "wozwaarde", "ozb"],
            Against: [],
            ItemKeys: ["home.woz", "rental.woz", "business.woz"]),
        new(MortgageStatement,
            Strong: ["Jaaropgave hypotheek", "Jaaroverzicht hypotheek", "Hypotheekrente",
                "Hypothecaire lening", "Eigenwoningschuld", "Restschuld", "Betaalde rente",
                "Hypotheeknummer", "Leningdeel"],
            Weak: ["Hypotheek", "Aflossing", "Rente", "Geldverstrekker", "Rentevast", "Annuiteit",
                "Lineair", "Hoofdsom"],
            FileWords: ["hypotheek", "hypotheken", "hypotheekoverzicht", "hypotheekrente", "hypotheekakte"],
            Against: [],
            ItemKeys: ["home.mortgage-statement", "rental.mortgage"]),
        new(Healthcare,
            Strong: ["Zorgkosten", "Zorgverzekeraar", "Declaratieoverzicht", "Jaaroverzicht zorgkosten",
                "Eigen risico", "Verplicht eigen risico", "Aanvullende verzekering", "Basisverzekering",
                "Zorgverzekering", "Zorgpolis", "Polis zorgverzekering", "Jaaroverzicht zorgverzekering",
                "Zorgverzekeringswet"],
            Weak: ["Apotheek", "Tandarts", "Fysiotherapie", "Huisarts", "Declaratie", "Vergoed",
                "Ziekenhuis", "Zorgverzekering", "Zorgverlener"],
            FileWords: ["zorg", "zorgkosten", "zorgverzekering", "declaraties"],
            Against: [],
            ItemKeys: ["deductions.healthcare", "health.insurance"]),
        new(PensionOverview,
            Strong: ["Uniform pensioenoverzicht", "UPO", "Pensioenoverzicht", "Ouderdomspensioen",
                "Partnerpensioen", "Opgebouwd pensioen", "Pensioenuitvoerder", "Mijnpensioenoverzicht"],
            Weak: ["Pensioen", "AOW", "Pensioenleeftijd", "Pensioenfonds", "Deelnemer", "Pensioenregeling",
                "Wezenpensioen"],
            FileWords: ["upo", "pensioen", "pensioenoverzicht", "pensioenoverzichten", "mijnpensioenoverzicht"],
            Against: ["Fiscaal loon", "Loon voor de loonheffing", "Ingehouden loonheffing"],
            ItemKeys: []),
        new(VatReturn,
            Strong: ["Aangifte omzetbelasting", "Btw-aangifte", "Voorbelasting", "Verschuldigde omzetbelasting",
                "Leveringen/diensten belast met hoog tarief", "Rubriek 1a", "Rubriek 5b", "Totaal te betalen omzetbelasting"],
            Weak: ["Omzetbelasting", "Tijdvak", "Belastingdienst", "Kwartaal", "Leveringen", "Hoog tarief",
                "Laag tarief", "Btw"],
            FileWords: ["btw", "btwaangifte", "aangiftebtw", "omzetbelasting", "ob", "aangifteob", "obaangifte"],
            Against: ["Factuurnummer"],
            ItemKeys: ["vat.returns"],
            NotInFileName: ["btwnummer", "btwidnummer", "btwidentificatienummer", "id", "nummer", "factuur", "facturen"]),
        new(AnnualAccounts,
            Strong: ["Jaarrekening", "Balans per", "Winst-en-verliesrekening", "Toelichting op de balans",
                "Grondslagen voor waardering", "Samenstellingsverklaring", "Jaarverslag",
                "Vaste activa", "Vlottende activa"],
            Weak: ["Balans", "Activa", "Passiva", "Eigen vermogen", "Resultaat", "Boekjaar",
                "Afschrijvingen", "Kortlopende schulden"],
            FileWords: ["jaarrekening", "jaarrekeningen", "jaarstukken", "jaarverslag", "jaarcijfers",
                "balans", "winstenverlies", "winstenverliesrekening", "samenstellingsverklaring"],
            Against: ["Aangifte vennootschapsbelasting"],
            ItemKeys: ["annual.previous"]),
        new(RentalContract,
            Strong: ["Huurovereenkomst", "Huurcontract", "Het gehuurde", "Huurovereenkomst woonruimte",
                "Huurovereenkomst bedrijfsruimte"],
            Weak: ["Verhuurder", "Huurder", "Huurprijs", "Kale huur", "Servicekosten", "Waarborgsom",
                "Opzegtermijn", "Ondergetekenden", "Ingangsdatum"],
            FileWords: ["huurcontract", "huurovereenkomst"],
            Against: [],
            ItemKeys: ["rental.contracts", "contracts"]),
        new(InsurancePolicy,
            Strong: ["Polisblad", "Verzekeringnemer", "Polisvoorwaarden", "Verzekerd bedrag",
                "Dekkingsoverzicht", "Polisnummer"],
            Weak: ["Verzekering", "Premie", "Verzekeraar", "Verzekerde", "Dekking", "Looptijd", "Polis",
                "Eigen risico"],
            FileWords: ["polis", "polisblad", "polissen", "verzekering", "verzekeringspolis"],
            Against: ["Declaratieoverzicht", "Zorgkosten", "Hypotheekrente", "Zorgverzekering", "Basisverzekering", "Zorgpolis"],
            ItemKeys: []),
        new(InvestmentStatement,
            Strong: ["Beleggingsoverzicht", "Fiscaal jaaroverzicht beleggingen", "Jaaroverzicht beleggingen",
                "Waarde portefeuille", "Portefeuillewaarde", "Beleggingsrekening", "Effectenrekening",
                "Ingehouden dividendbelasting", "Waarde beleggingen"],
            Weak: ["Beleggen", "Fondsen", "Aandelen", "Obligaties", "ETF", "Dividend", "Koers",
                "Participaties", "Portefeuille"],
            FileWords: ["beleggingen", "beleggingsoverzicht", "effecten", "portefeuille", "degiro", "meesman"],
            Against: ["Hypotheekrente", "Factuurnummer", "Pensioenoverzicht"],
            ItemKeys: ["assets.investments"]),
        new(LoanStatement,
            Strong: ["Studieschuld", "Dienst Uitvoering Onderwijs", "Studiefinanciering", "Persoonlijke lening",
                "Doorlopend krediet", "Leningoverzicht", "Jaaroverzicht lening",
                "Openstaande schuld per 1 januari", "Schuld per 1 januari", "Aflosfase"],
            Weak: ["DUO", "Lening", "Kredietlimiet", "Aflossing", "Rente", "Openstaand", "Schuld",
                "Termijnbedrag"],
            FileWords: ["studieschuld", "duo", "lening", "leningen", "krediet"],
            Against: ["Hypotheekrente", "Hypothecaire lening", "Eigenwoningschuld", "Hypotheeknummer",
                "Factuurnummer"],
            ItemKeys: ["assets.debts"]),
        new(AnnuityStatement,
            Strong: ["Lijfrente", "Lijfrenteverzekering", "Lijfrenterekening", "Lijfrentebeleggingsrecht",
                "Bancaire lijfrente", "Jaarruimte", "Reserveringsruimte", "Ingelegde premie lijfrente",
                "Pensioenaanvulling"],
            Weak: ["Premie", "Inleg", "Uitkering", "Pensioen", "Aftrekbaar", "Polisnummer"],
            FileWords: ["lijfrente", "jaarruimte"],
            Against: ["Uniform pensioenoverzicht", "Fiscaal loon", "Loon voor de loonheffing"],
            ItemKeys: ["deductions.annuity-alimony"]),
        new(Gift,
            Strong: ["ANBI", "Periodieke gift", "Schenkingsovereenkomst", "Overeenkomst periodieke gift",
                "Uw gift", "Uw donatie", "Bevestiging gift", "Fiscaal attest", "Giftenoverzicht",
                "Jaaroverzicht giften"],
            Weak: ["Gift", "Giften", "Donatie", "Donateur", "Goed doel", "Stichting", "Bijdrage",
                "Fiscaal aftrekbaar", "RSIN"],
            FileWords: ["gift", "giften", "donatie", "anbi"],
            Against: ["Factuurnummer", "Hypotheekrente"],
            ItemKeys: ["deductions.gifts"]),
        new(NotarySettlement,
            Strong: ["Nota van afrekening", "Notariele afrekening", "Afrekening notaris", "Koopsom",
                "Kosten koper", "Akte van levering", "Hypotheekakte", "Overdrachtsbelasting",
                "Inschrijving kadaster"],
            Weak: ["Notaris", "Levering", "Overdracht", "Kadaster", "Akte", "Koper", "Verkoper", "Kadastrale"],
            FileWords: ["notaris", "notarisafrekening", "notarieleafrekening", "afrekeningnotaris",
                "notavanafrekening", "afrekening"],
            Against: [],
            ItemKeys: ["home.notary-settlement"]),
        new(Allowance,
            Strong: ["Zorgtoeslag", "Huurtoeslag", "Kinderopvangtoeslag", "Kindgebonden budget",
                "Toeslagen", "Dienst Toeslagen", "Definitieve berekening", "Voorschot toeslag",
                "Beschikking toeslag", "Kinderbijslag"],
            Weak: ["Belastingdienst", "Toeslag", "Voorschot", "Toetsingsinkomen", "Berekening",
                "Terugbetalen", "SVB"],
            FileWords: ["toeslag", "toeslagen", "zorgtoeslag", "huurtoeslag", "kinderopvangtoeslag",
                "kinderbijslag"],
            Against: ["Aanslagnummer", "Factuurnummer"],
            ItemKeys: ["other.allowances"]),
        new(AllowanceDecision,
            Strong: ["Voorschotbeschikking", "Beschikking voorschot", "Voorlopige berekening zorgtoeslag",
                "Voorlopige berekening kindgebonden budget", "Voorlopige berekening toeslag",
                "Voorschot zorgtoeslag", "Voorschot kindgebonden budget", "Uw voorschot"],
            Weak: ["Dienst Toeslagen", "Toeslagen", "Voorschot", "Toetsingsinkomen", "Per maand",
                "Zorgtoeslag", "Kindgebonden budget", "Beschikking"],
            FileWords: ["voorschot", "voorschotbeschikking", "toeslagbeschikking", "beschikkingtoeslag",
                "voorlopigeberekening"],
            Against: ["Definitieve berekening", "Terugvordering", "Aanslagnummer", "Factuurnummer"],
            ItemKeys: ["allowances.decision"]),
        new(AllowanceFinal,
            Strong: ["Definitieve berekening zorgtoeslag", "Definitieve berekening kindgebonden budget",
                "Definitieve berekening toeslag", "Definitieve berekening huurtoeslag",
                "Definitieve berekening kinderopvangtoeslag", "Definitieve toekenning"],
            Weak: ["Dienst Toeslagen", "Toeslagen", "Definitieve berekening", "Toetsingsinkomen",
                "Zorgtoeslag", "Kindgebonden budget", "Beschikking"],
            FileWords: ["definitieveberekening", "definitieve"],
            Against: ["Terugvordering", "Aanslagnummer", "Factuurnummer"],
            ItemKeys: ["allowances.final"]),
        new(AllowanceRecovery,
            Strong: ["Terugvorderingsbeschikking", "Terugvordering zorgtoeslag",
                "Terugvordering kindgebonden budget", "Terugvordering toeslag",
                "Bedrag dat u moet terugbetalen", "U moet terugbetalen"],
            Weak: ["Dienst Toeslagen", "Toeslagen", "Terugvordering", "Terugbetalen", "Betalingsregeling",
                "Zorgtoeslag", "Kindgebonden budget"],
            FileWords: ["terugvordering", "terugbetalen", "terugbetaling"],
            Against: ["Factuurnummer", "Aanslagnummer"],
            ItemKeys: ["allowances.recovery"]),
        new(EmploymentContract,
            Strong: ["Arbeidsovereenkomst", "Arbeidscontract", "Arbeidsovereenkomst voor bepaalde tijd",
                "Arbeidsovereenkomst voor onbepaalde tijd", "Proeftijd", "Concurrentiebeding",
                "Collectieve arbeidsovereenkomst"],
            Weak: ["Werkgever", "Werknemer", "Functie", "Salaris", "Ingangsdatum", "Arbeidsduur",
                "Ondergetekenden", "Vakantiedagen", "Opzegtermijn"],
            FileWords: ["arbeidsovereenkomst", "arbeidscontract", "contract"],
            Against: ["Jaaropgaaf", "Jaaropgave", "Loonstrook", "Salarisstrook", "Huurovereenkomst"],
            ItemKeys: ["payroll.contracts", "contracts"]),
        new(FinancialAnnualOverview,
            Strong: ["Financieel jaaroverzicht", "Jaaroverzicht rekeningen", "Overzicht van uw rekeningen",
                "Jaaroverzicht betalen en sparen", "Betalen en sparen", "Betalen, sparen en beleggen"],
            Weak: [],
            FileWords: ["financieeljaaroverzicht", "fiscaaljaaroverzicht", "financieeloverzicht",
                "fiscaaloverzicht", "financieeljaaroverzichten", "fiscaaljaaroverzichten"],
            Against: ["Fiscaal jaaroverzicht beleggingen", "Jaaroverzicht beleggingen", "Jaaroverzicht hypotheek",
                "Jaaropgave hypotheek", "Loon voor de loonheffing", "Fiscaal loon", "Loonheffingennummer",
                "Factuurnummer", "Zorgkosten", "Jaaroverzicht zorgkosten", "Uniform pensioenoverzicht",
                "Jaaroverzicht lening", "Jaaroverzicht giften"],
            ItemKeys: ["bank.annual-statements", "assets.bank", "assets.investments"],
            NotInFileName: ["hypotheek", "hypotheken", "hypotheekrente", "lening", "leningen", "krediet",
                "studieschuld", "duo", "beleggingen", "effecten", "pensioen", "zorg", "zorgkosten",
                "zorgverzekering", "lijfrente", "gift", "giften", "loon", "salaris", "jaaropgaaf", "loonstrook"]),
        new(IdDocument,
            Strong: ["Paspoort", "Passport", "Identiteitskaart", "Identity card", "Rijbewijs",
                "Driving licence", "Koninkrijk der Nederlanden", "Kingdom of the Netherlands", "Documentnummer", "Document no"],
            Weak: ["Nationaliteit", "Nationality", "Geboortedatum", "Date of birth", "Geldig tot",
                "Date of expiry", "Geslacht", "Lengte", "Geboorteplaats", "Nederlandse"],
            FileWords: ["paspoort", "passport", "id", "idkaart", "idbewijs", "identiteitskaart", "identiteitsbewijs",
                "rijbewijs", "legitimatie", "legitimatiebewijs"],
            Against: ["Handelsregister", "Factuur", "Uittreksel", "Kamer van Koophandel"],
            ItemKeys: ["identity.owners", "identity.ubo", "identity.partner"],
            NotInFileName: ["btw", "btwid", "klant", "klantid", "order", "orderid", "factuur",
                "transactie", "referentie", "kvk", "uittreksel"]),
    ];

    // Precomputed once: every rule's phrases normalized and compacted.
    private static readonly Compiled[] CompiledRules = Rules.Select(r => new Compiled(
        r,
        Prepare(r.Strong),
        Prepare(r.Weak),
        Prepare(r.Against))).ToArray();

    /// <summary>File words too general to count towards a file name's strength.</summary>
    private static readonly HashSet<string> GenericFileWords = new(
        ["contract", "afschrift", "afschriften", "afrekening", "aangifte", "aanslag", "aanslagen"],
        StringComparer.Ordinal);

    /// <summary>
    /// Month names in calendar order, so an index plus one is the month number, which MonthOf
    /// relies on. DateAfter and PeriodValue join them into regex alternatives, which works because
    /// the names hold no regex metacharacters.
    /// </summary>
    private static readonly string[] Months =
    [
        "januari", "februari", "maart", "april", "mei", "juni", "juli", "augustus", "september", "oktober", "november", "december",
    ];

    /// <summary>
    /// Issuer candidates for bank statements and financial overviews. Known returns the first entry
    /// in list order that appears in the text, so an earlier entry wins when several are named.
    /// </summary>
    private static readonly string[] Banks =
    [
        "ABN AMRO", "ING", "Rabobank", "SNS", "ASN Bank", "RegioBank", "Triodos", "bunq", "Knab", "Van Lanschot",
        "Revolut", "Volksbank", "Argenta", "NIBC", "Lloyds", "Santander", "Deutsche Bank",
    ];

    /// <summary>
    /// Issuer candidates for mortgage and loan statements, searched by Known in list order. The
    /// first entry found as whole words in the normalized text is taken.
    /// </summary>
    private static readonly string[] Lenders =
    [
        "ABN AMRO", "ING", "Rabobank", "SNS", "ASN Bank", "RegioBank", "Obvion", "Florius", "Aegon",
        "Nationale-Nederlanden", "Munt Hypotheken", "Allianz", "a.s.r.", "Achmea", "BLG Wonen", "Argenta", "Lloyds",
        "Tulp Hypotheken", "Venn Hypotheken", "Hypotrust", "Centraal Beheer", "MUNT", "Bijcentrale", "Woonfonds",
        "Merius", "Attens", "Dynamic Credit", "Syntrus Achmea",
    ];

    /// <summary>
    /// Issuer candidates for healthcare and insurance documents. Known takes the first entry in
    /// list order that the text names.
    /// </summary>
    private static readonly string[] Insurers =
    [
        "Zilveren Kruis", "CZ", "VGZ", "Menzis", "DSW", "ONVZ", "Zorg en Zekerheid", "Salland", "a.s.r.", "Achmea",
        "Ditzo", "FBTO", "Interpolis", "Univé", "Unive", "Centraal Beheer", "Nationale-Nederlanden", "Aegon",
        "Allianz", "OHRA", "Anderzorg", "Stad Holland", "De Friesland", "IZA", "IZZ", "Klaverblad", "Inshared",
        "Promovendum", "Ditzo",
    ];

    /// <summary>
    /// The last fallback issuer for annual statements, and a fallback for pension overviews and
    /// annuity statements, again matched first in list order.
    /// </summary>
    private static readonly string[] PensionFunds =
    [
        "ABP", "PFZW", "Zorg en Welzijn", "PMT", "PME", "bpfBOUW", "BpfBOUW", "Pensioenfonds Detailhandel", "PGB",
        "Rabo Pensioenfonds", "Nationale-Nederlanden", "Aegon", "a.s.r.", "Achmea", "Centraal Beheer", "Brightlands",
        "PFAH", "Philips Pensioenfonds", "Shell Pensioenfonds", "Pensioenfonds Horeca & Catering", "StiPP",
        "BeFrank", "Brand New Day",
    ];

    /// <summary>
    /// Issuer candidates for investment statements, and for financial overviews when no entry from
    /// Banks is found.
    /// </summary>
    private static readonly string[] Brokers =
    [
        "DEGIRO", "Meesman", "Brand New Day", "BinckBank", "Saxo", "Peaks", "BUX", "Lynx", "Trade Republic",
        "Flatex", "Centraal Beheer", "ABN AMRO", "ING", "Rabobank", "Triodos", "Van Lanschot", "Knab", "Bux",
        "Northern Trust", "Robeco", "Semmie", "Evi",
    ];

    /// <summary>
    /// Purchase and sales invoices get one key each, while the shared invoice rule lists both. A
    /// type with no rule, such as Other, or an unknown string yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> ItemKeys(string type) => type switch
    {
        PurchaseInvoice => ["purchases.invoices"],
        SalesInvoice => ["sales.invoices"],
        null => [],
        _ => Rules.FirstOrDefault(r => r.Type == type)?.ItemKeys ?? [],
    };

    // The file-name words of a type: the two invoice directions have no rule of their own.
    public static IReadOnlyList<string> TitleWords(string type) => type switch
    {
        PurchaseInvoice => ["inkoopfactuur", "inkoopfacturen", "bonnetjes"],
        SalesInvoice => ["verkoopfactuur", "verkoopfacturen"],
        null => [],
        _ => Rules.FirstOrDefault(r => r.Type == type)?.FileWords?.Where(w => w.Length >= 4).ToArray() ?? [],
    };

    /// <summary>
    /// Whether a type holds identity data.
    /// </summary>
    public static bool IsSensitive(string? type) => type == IdDocument;

    /// <summary>
    /// Whether a reading is a confirmed "other".
    /// </summary>
    public static bool IsConfirmedOther(string type, int? confidence) =>
        type == Other && confidence is >= 95;

    /// <summary>
    /// Whether a reading is a confirmed identity document.
    /// </summary>
    public static bool IsConfirmedId(string type, int? confidence) =>
        type == IdDocument && confidence is >= 95;

    /// <summary>
    /// The same reading, confirmed as "other".
    /// </summary>
    public static DocumentTypeResult ConfirmOther(DocumentTypeResult read) => read with
    {
        Type = Other,
        Confidence = 95,
        Reasons = [ConfirmedOtherReason],
        Sensitive = false,
    };

    /// <summary>
    /// Each phrase is kept three ways: as written for the reasons list, normalized for whole-word
    /// matching, and normalized without spaces for the glued matching in Found and HasPhrase.
    /// </summary>
    private static (string Phrase, string Norm, string Comp)[] Prepare(string[] phrases) =>
    [
        .. phrases.Select(p => (p, DocumentClassifier.Normalize(p), DocumentClassifier.Normalize(p).Replace(" ", ""))),
    ];

    /// <summary>
    /// Whether a confidence is the one a reading based on its file name alone gets.
    /// </summary>
    public static bool IsFileNameOnly(int? confidence) =>
        confidence is > 0 and <= FileNameOnlyConfidence;

    /// <summary>
    /// Classifies a document by its text and file name; a type the operator chose takes precedence.
    /// </summary>
    public static DocumentTypeResult Detect(string text, string fileName, int currentYear,
        DocumentContext? context = null, IReadOnlyList<LayoutLine>? layout = null, string? forcedType = null)
    {
        // A missing context becomes the empty one, so InvoiceDirection always receives an object
        // to read.
        context ??= DocumentContext.None;
        var normText = DocumentClassifier.Normalize(text);
        // Padding with spaces lets every phrase be searched as ' phrase ', so a match at the very
        // start or end of the text still counts as whole words.
        var body = " " + normText + " ";
        // The glued form catches phrases printed without their spaces. Found only uses it for
        // phrases whose compact form has nine or more characters.
        var compact = normText.Replace(" ", "");
        // The file name is split and normalized once here and shared by every rule's FileMatch.
        var name = new FileNameWords(fileName);
        var normName = name.Normalized;
        // HasMrz reads the raw lines and their '<' fillers, so it gets the text as printed, not
        // the normalized form.
        var hasMrz = HasMrz(text);
        var scored = new List<Scored>();

        // One pass per rule. Each pass builds its own reasons list, which stays attached to that
        // rule's Scored entry and becomes the result's reasons if the rule wins.
        foreach (var rule in CompiledRules)
        {
            var ruleReasons = new List<string>();
            var strong = 0;
            // Each strong phrase counts once however often it occurs, and every one found is named
            // in the reasons.
            foreach (var (phrase, norm, comp) in rule.Strong)
            {
                var f = Found(body, compact, norm, comp);
                if (f) { strong++; ruleReasons.Add(phrase); }
            }
            var weak = 0;
            // All weak words are counted, but only the first four found go into the reasons,
            // matching the cap of four on their score below.
            foreach (var (phrase, norm, comp) in rule.Weak)
            {
                var f = Found(body, compact, norm, comp);
                if (f) { weak++; if (weak <= 4) ruleReasons.Add(phrase); }
            }
            // Against phrases only cost points. They never appear in the reasons.
            var red = rule.Against.Count(a => Found(body, compact, a.Norm, a.Comp));
            // The file name adds a fixed 3 whenever a title word matches, whatever its strength.
            // The strength only matters later, when the name alone has to decide.
            var match = FileMatch(rule, name);
            var file = match.Word;
            var fileStrength = match.Strength;
            if (file != null) ruleReasons.Add("@file:" + file);

            // Worked example: 2 strong phrases, 5 weak words and 1 against phrase give 6 + 4 - 4 =
            // 6, and a matching file word lifts the score to 9.
            var textScore = 3 * strong + Math.Min(4, weak) - 4 * red;
            // A machine-readable zone weighs as much as two strong phrases and also counts as a
            // strong hit, so the no-strong cap and the later strong-phrase checks treat the
            // document as text-backed.
            if (rule.Rule.Type == IdDocument && hasMrz)
            {
                textScore += 6;
                strong++;
                ruleReasons.Insert(0, "@mrz");
            }
            // The older KvK extract layout, recognized by its own parser, gets the same two-phrase
            // bonus and strong hit as an MRZ does for identity documents.
            if (rule.Rule.Type == KvkExtract && KvkExtractParser.OldFormat.Is(text))
            {
                textScore += 6;
                strong++;
                ruleReasons.Insert(0, "@kvk-old-layout");
            }

            // Example of the cap below: no strong phrase, four weak words and no file word give a
            // text score of 4 but a score of 3, one short of MinScore.
            var score = textScore + (file == null ? 0 : 3);
            // Without a strong phrase or a file word, weak words alone stay below the threshold.
            if (strong == 0 && file == null) score = Math.Min(score, 3);
            // Negative scores are stored as 0, while TextScore keeps its sign for the text-based
            // comparisons that follow.
            scored.Add(new(rule,
                Math.Max(0, score),
                textScore,
                strong,
                file,
                fileStrength,
                ruleReasons));
        }

        // Ties on score go to the rule that comes first in Rules. ranked is a separate list, so
        // reordering it leaves scored in rule order.
        var ranked = scored.OrderByDescending(s => s.Score)
            .ThenBy(s => Array.IndexOf(CompiledRules, s.Rule)).ToList();
        var top = ranked[0];
        // A winner carried by its file name gives way to the rule with the most text behind it.
        if (top.Strong == 0 || top.File != null)
        {
            // Only rules with a strong phrase and an accepted score compete here. Example: a file
            // word puts BankStatement on top with score 6 and text score 3, while Invoice has one
            // strong phrase and two weak words for 5. Because 5 beats 3, Invoice moves to the
            // front.
            var byText = scored.Where(s => s.Strong > 0 && s.Score >= MinScore)
                .OrderByDescending(s => s.TextScore).ThenBy(s => Array.IndexOf(CompiledRules, s.Rule)).FirstOrDefault();
            // The strict comparison keeps the original winner when the text scores are equal.
            if (byText is not null && byText != top && byText.TextScore > top.TextScore)
            {
                // Moving the entry rather than re-sorting keeps the rest of the ranking, so the
                // displaced winner becomes the runner-up used for confidence.
                ranked.Remove(byText);
                ranked.Insert(0, byText);
                top = byText;
            }
        }

        // At most one of the following relabellings applies, since they form an else-if chain. The
        // reason it records ends up first in the result's reasons.
        string? relabelled = null;
        // Only a payslip or annual statement winner is re-read by period. A reading that agrees
        // with the winner, or a null reading, changes nothing.
        if (top.Type is AnnualStatement or Payslip &&
            PayslipOrAnnual(normText) is { } reading &&
            reading.Type != top.Type)
        {
            // Promote lifts the other type at least three points above the old winner, which then
            // sits second.
            top = Promote(ranked, scored, reading.Type);
            relabelled = reading.Reason;
        }
        else if (top.Type is MortgageStatement or LoanStatement &&
                 scored.Any(s => s.Type is BankStatement or FinancialAnnualOverview && s.Strong > 0) &&
                 IsBankAnnualOverview(text))
        {
            // A mortgage or loan winner becomes a financial overview only when a bank-type rule
            // also found a strong phrase and IsBankAnnualOverview accepts the text's top lines and
            // balances.
            top = Promote(ranked, scored, FinancialAnnualOverview);
            relabelled = BankAnnualOverviewReason;
        }
        else if (top.Type is BankStatement or InvestmentStatement &&
                 IsFinancialAnnualOverview(text, top.Type == InvestmentStatement))
        {
            // When the winner is an investment statement, the overview test also demands a named
            // payment or savings account. Without one, the document keeps its type.
            top = Promote(ranked, scored, FinancialAnnualOverview);
            relabelled = FinancialOverviewReason;
        }
        else if (top.Type is Allowance or AllowanceDecision or AllowanceFinal or AllowanceRecovery &&
                 AllowanceLetter(normText) is { } letter &&
                 letter != top.Type)
        {
            // An allowance winner is moved to the decision, final or recovery letter the text
            // reads as, and this includes a move between those three.
            top = Promote(ranked, scored, letter);
            relabelled = AllowanceLetterReason;
        }

        // The runner-up is the second entry after any reordering or promotion. After a promotion
        // it is the old winner.
        var runnerUp = ranked.Count > 1 ? ranked[1].Score : 0;
        // Up to four positive-scoring types in ranked order are returned as ties with every
        // result, including uploads and the Other fallback.
        var ties = ranked.Where(r => r.Score > 0).Take(4)
            .Select(r => (Type: r.Type, Score: r.Score)).ToList();
        // Just below the threshold, but clearly ahead and with text behind it.
        var bareName = top.Score < MinScore
            && top.Score >= 3
            && top.Score - runnerUp >= 2
            && top.Type is not (IdDocument or KvkExtract)
            && top.TextScore >= 3;

        // A forced type counts only when it is a listed type other than Other. A forced Other or
        // an unknown string falls through to normal detection.
        var uploading = forcedType is not null && forcedType != Other && All.Contains(forcedType);
        if (uploading)
        {
            // Purchase and sales invoices share the one invoice rule.
            var ruleType = forcedType is PurchaseInvoice or SalesInvoice ? Invoice : forcedType!;
            // The learned entry is the scored rule behind the forced type, possibly with no text
            // support at all. Its phrases are kept as evidence after the '@learned' marker.
            var learned = scored.FirstOrDefault(s => s.Type == ruleType);
            var reasons2 = new List<string>(1 + (learned?.Reasons ?? []).Count);
            reasons2.Add("@learned");
            reasons2.AddRange(learned?.Reasons ?? []);
            int? period = null;
            string? basis = null;
            // No period is read for identity documents, matching the empty fact list they get.
            if (forcedType != IdDocument)
            {
                (period, basis) = DocumentClassifier.DetectPeriod(body, " " + normName + " ", currentYear);
            }
            // ruleType maps both invoice directions to Invoice, which Facts handles in the same
            // case as the directions.
            var facts = forcedType == IdDocument ? new List<DocumentFact>() : Facts(text, ruleType, layout, period, basis);
            // A forced type always reports confidence 95, so a forced identity document passes
            // IsConfirmedId. Its score is at least MinScore even when its rule found nothing.
            return new(forcedType!,
                95,
                Math.Max(learned?.Score ?? 0, MinScore),
                [.. reasons2.Distinct().Take(10)],
                period,
                basis,
                facts,
                IsSensitive(forcedType),
                ties);
        }

        var fileNameOnly = false;
        // bareName keeps a near miss. The top score must be exactly 3, its text score at least 3,
        // and the runner-up at most 1. Such a reading is accepted with confidence held to 40.
        // Identity documents and KvK extracts never take this path.
        if (top.Score < MinScore && !bareName)
        {
            // The file-name guess is tried only after the text failed to reach an accepted score.
            var guess = ByFileNameOnly(scored);
            if (guess is null)
            {
                var (fallbackPeriod, fallbackBasis) = DocumentClassifier.DetectPeriod(body, " " + normName + " ", currentYear);
                // Confidence 0 falls outside IsFileNameOnly's range, so this fallback is not
                // mistaken for a name-based guess. It keeps no reasons but still reports the raw
                // top score, a period and the common numbers.
                return new(Other, 0, top.Score, [], fallbackPeriod, fallbackBasis,
                    CommonFacts(text, Other), false, ties);
            }
            // From here the file-name guess stands in for the winner, and its confidence is fixed
            // at FileNameOnlyConfidence below.
            fileNameOnly = true;
            top = guess;
        }
        else if (top.Strong == 0 && top.File != null && (top.Type is IdDocument or KvkExtract))
        {
            // A title word alone ("uittreksel", "kvk") is not a register.
            fileNameOnly = true;
        }
        // type changes again below only when it is Invoice and a direction is found.
        string type = top.Type;
        IReadOnlyList<string> reasons;
        if (fileNameOnly)
        {
            // The file-name marker leads, followed by the rule's own reasons, such as
            // '@file:word'.
            var r = new List<string>(1 + top.Reasons.Count) { FileNameOnlyReason };
            r.AddRange(top.Reasons);
            reasons = r;
        }
        else
        {
            reasons = top.Reasons;
        }

        // A relabelling reason is prepended last, so it comes before the file-name marker.
        if (relabelled != null)
        {
            var r = new List<string>(1 + reasons.Count) { relabelled };
            r.AddRange(reasons);
            reasons = r;
        }
        // Only an undecided invoice is sent to InvoiceDirection, which may leave it as Invoice.
        // The direction's reason goes to the end of the list, before the cap of ten below is
        // applied.
        if (type == Invoice)
        {
            var (direction, reason) = InvoiceDirection(text, normText, normName, context);
            type = direction;
            if (reason != null)
            {
                var r = new List<string>(1 + reasons.Count);
                foreach (var key in reasons)
                {
                    r.Add(key);
                }
                r.Add(reason);
                reasons = r;
            }
        }

        // DocumentClassifier.Confidence derives confidence from the top score and runner-up. A
        // name-only guess is fixed at 20, and a bareName reading is held to at most 40.
        var confidence2 = fileNameOnly
            ? FileNameOnlyConfidence
            : bareName
                ? Math.Min(40, DocumentClassifier.Confidence(top.Score, runnerUp))
                : DocumentClassifier.Confidence(top.Score, runnerUp);

        int? inferred = null;
        string? inferredBasis = null;
        // Identity documents get no period and, below, no facts.
        if (type != IdDocument)
        {
            (inferred, inferredBasis) = DocumentClassifier.DetectPeriod(body, " " + normName + " ", currentYear);
            // A plain-year basis on a payslip or bank statement is narrowed to year and month when
            // the text names exactly one month of that year. For example, year 2024 with 'maart
            // 2024' in the text gives '2024-03'. A basis that is not just the year is left alone.
            if (inferred is { } year && type is Payslip or BankStatement)
            {
                var m = MonthOf(normText, year);
                if (m is not null && inferredBasis == year.ToString(CultureInfo.InvariantCulture))
                {
                    inferredBasis = $"{year}-{m.Value:00}";
                }
            }
        }
        // Facts use the final type, so an invoice with a found direction still goes through the
        // invoice extractor.
        var facts2 = type == IdDocument ? new List<DocumentFact>() : Facts(text, type, layout, inferred, inferredBasis);
        // Duplicate reasons are dropped before the first ten are kept, so the markers placed at
        // the front survive the cut.
        return new(type,
            confidence2,
            top.Score,
            [.. reasons.Distinct().Take(10)],
            inferred,
            inferredBasis,
            facts2,
            IsSensitive(type),
            ties);
    }

    /// <summary>
    /// Puts a type at the top of the ranking, scoring it above the current top.
    /// </summary>
    private static Scored Promote(List<Scored> ranked, List<Scored> scored, string type)
    {
        // The current front entry sets the bar that the promoted type must clear.
        var top = ranked[0];
        // First throws when no rule has the type. Every caller here passes a type that has a rule.
        var match = scored.First(s => s.Type == type);
        // Example: a top score of 7 and a target at 4 give a promoted score of 10. Strong is
        // raised to at least 1, so the promoted entry counts as having a strong hit.
        var promoted = match with
        {
            Score = Math.Max(match.Score, top.Score + 3),
            Strong = Math.Max(1, match.Strong),
        };
        // The old entry is removed and the changed copy inserted at the front. scored keeps the
        // unpromoted copy.
        ranked.Remove(match);
        ranked.Insert(0, promoted);
        return promoted;
    }

    /// <summary>
    /// Reads which allowance letter a normalized text is, trying recovery, then final, then
    /// decision. A text naming both a recovery phrase and 'definitieve berekening' is therefore a
    /// recovery. With no allowance word, or none of the three phrase sets, the result is null.
    /// </summary>
    internal static string? AllowanceLetter(string normalized)
    {
        var body = " " + normalized + " ";
        // Every phrase must stand as whole words in the padded text.
        bool Any(params string[] phrases) => phrases.Any(p => body.Contains(" " + p + " ", StringComparison.Ordinal));
        if (!Any("zorgtoeslag", "kindgebonden budget", "huurtoeslag", "kinderopvangtoeslag", "toeslag", "toeslagen", "dienst toeslagen"))
        {
            return null;
        }

        if (Any("terugvordering", "terugvorderingsbeschikking", "u moet terugbetalen", "terug te betalen",
                "moet u terugbetalen", "bedrag dat u moet terugbetalen"))
        {
            return AllowanceRecovery;
        }
        if (Any("definitieve berekening", "definitieve toekenning", "definitieve beschikking"))
        {
            return AllowanceFinal;
        }
        // Decision words are reached only when no recovery or final phrase matched.
        return Any("voorschot", "voorschotbeschikking", "voorlopige berekening", "uw voorschot") ? AllowanceDecision : null;
    }

    /// <summary>
    /// Which allowance a letter is about: the program named first in it, as a token.
    /// </summary>
    public static string? AllowanceOf(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Each program is located at its first whole-word position in the normalized text. An
        // absent program gives -1 and is dropped below.
        var body = " " + DocumentClassifier.Normalize(text) + " ";
        var hits = new (string Token, int At)[]
        {
            ("zorgtoeslag", body.IndexOf(" zorgtoeslag ", StringComparison.Ordinal)),
            ("kindgebonden-budget", body.IndexOf(" kindgebonden budget ", StringComparison.Ordinal)),
            ("huurtoeslag", body.IndexOf(" huurtoeslag ", StringComparison.Ordinal)),
            ("kinderopvangtoeslag", body.IndexOf(" kinderopvangtoeslag ", StringComparison.Ordinal)),
        };
        // The earliest position wins: huurtoeslag at position 40 and zorgtoeslag at 200 give
        // 'huurtoeslag'. The budget's token is hyphenated, unlike the phrase it was found by.
        return hits.Where(h => h.At >= 0).OrderBy(h => h.At).Select(h => h.Token).FirstOrDefault();
    }

    /// <summary>
    /// Tells a payslip from an annual statement by the period the text covers.
    /// </summary>
    internal static (string Type, string Reason)? PayslipOrAnnual(string normalized)
    {
        var body = " " + normalized + " ";
        bool Any(params string[] phrases) => phrases.Any(p => body.Contains(" " + p + " ", StringComparison.Ordinal));

        // Title words for a single pay slip.
        var salaris = Any("loonstrook", "salarisstrook", "loonstrookje", "salarisstrookje",
            "salarisspecificatie", "loonspecificatie");
        // Title words for an annual statement.
        var jaar = Any("jaaropgaaf", "jaaropgave");
        // A whole-year span such as '01 01 2023 tot en met 31 12 2023' rules out a single pay
        // period, whatever else the text says.
        var wholeYear = WholeYearPattern().IsMatch(normalized);
        // Distinct month names followed by a year. The same month in two different years counts
        // once.
        var months = MonthYearPattern().Matches(normalized).Select(m => m.Groups["m"].Value).Distinct(StringComparer.Ordinal).Count();
        // A period is a single named month or a pay period numbered 1 to 13, and never coexists
        // with a whole-year span.
        var hasPeriod = !wholeYear && (months == 1 || PayPeriodPattern().IsMatch(normalized));
        var salarisWords = Any("loon over periode", "netto te betalen", "netto uit te betalen",
            "uit te betalen", "uitbetaling", "uitbetaald", "nettoloon", "netto loon");
        var taxWords = Any("fiscaal loon", "loon voor de loonheffing");

        // Decision order: a payslip title wins unless an annual title is present without a period.
        // An annual title alone stays annual unless pay words and a period appear. With neither
        // title, pay words plus a period make a payslip, and a whole-year span with wage-tax words
        // and no pay words makes an annual statement. Example: 'loonstrook', 'jaaropgave' and
        // 'periode 3' give a payslip.
        return salaris
            ? (!jaar || hasPeriod ? (Payslip, PayslipPeriodReason) : (AnnualStatement, AnnualWholeYearReason))
            : jaar
                ? (salarisWords && hasPeriod) ? (Payslip, PayslipPeriodReason) : (AnnualStatement, AnnualWholeYearReason)
                : (hasPeriod && salarisWords) ? (Payslip, PayslipPeriodReason)
                : (wholeYear && taxWords && !salarisWords) ? (AnnualStatement, AnnualWholeYearReason)
                : ((string, string)?)null;
    }

    /// <summary>
    /// A bank's yearly overview of payment and savings accounts: titled as such at the top, naming
    /// such an account and a balance at the start or end of the year.
    /// </summary>
    public static bool IsBankAnnualOverview(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Only the first six non-empty lines, each normalized, count as the title area.
        var top = " " + string.Join(" ", text.Split('\n').Select(l => DocumentClassifier.Normalize(l)).Where(l => l.Length > 0).Take(6)) +
              " ";
        // The title area must name a yearly overview and must hold none of the words the otherKind
        // pattern lists, each matched as a word starting with that stem.
        var stated = new[] { " jaaroverzicht ", " jaaropgave ", " jaaropgaaf ", " jaaroverzichten " }.Any(t => top.Contains(t, StringComparison.Ordinal));
        // A regex that runs past its one-second limit throws RegexMatchTimeoutException instead of
        // returning false.
        var otherKind = Regex.IsMatch(top,
            " (?:hypothe\\w*|lening\\w*|krediet\\w*|studieschuld|studiefinanciering|beleggings\\w*|effecten\\w*|pensioen\\w*|lijfrente\\w*|zorg\\w*) ",
            RegexOptions.None, TimeSpan.FromSeconds(1));
        if (!stated || otherKind)
        {
            return false;
        }

        // The account and balance checks use the whole text, not just the title area.
        var body = " " + DocumentClassifier.Normalize(text) + " ";
        var accounts = new[] { " betaalrekening ", " spaarrekening ", " betaalrekeningen ", " spaarrekeningen ", " rekening courant ", " depositorekening " }
            .Any(a => body.Contains(a, StringComparison.Ordinal));
        // The balance must be stated at the start or end of the year, as in 'saldo per 1 januari'
        // or 'stand op 31 12'.
        var balances = Regex.IsMatch(body, " (?:saldo|stand) (?:per|op) (?:1 januari|0?1 0?1|31 december|31 12) ",
            RegexOptions.None, TimeSpan.FromSeconds(1));
        return accounts && balances;
    }

    /// <summary>
    /// A financial or fiscal overview of several accounts in one file.
    /// </summary>
    /// <param name="needsBankAccount">Whether a payment or savings account must be named.</param>
    public static bool IsFinancialAnnualOverview(string? text, bool needsBankAccount = false)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var body = " " + DocumentClassifier.Normalize(text) + " ";
        // BankBalances.KindsNamed reports the account kinds the raw text names. Only its 'payment'
        // and 'savings' kinds are checked by name here.
        var banks = BankBalances.KindsNamed(text);
        if (needsBankAccount && !banks.Contains("payment") && !banks.Contains("savings"))
        {
            return false;
        }
        // The negative lookahead stops 'financieel jaaroverzicht beleggingen' from counting as a
        // general overview title.
        var labelled = Regex.IsMatch(body, " financieel (?:jaar)?overzicht (?!beleggingen )", RegexOptions.None, TimeSpan.FromSeconds(1));
        var fiscalam = Regex.IsMatch(body, " fiscaal (?:jaar)?overzicht (?!beleggingen )", RegexOptions.None, TimeSpan.FromSeconds(1));
        // IBANs are read from upper-cased text because IbanPattern matches only capitals. They are
        // then checksum-validated and each is counted once.
        var banken = IbanPattern().Matches(text.ToUpperInvariant())
            .Select(m => m.Value.Replace(" ", "")).Where(IsValidIban).Distinct().Count();
        // An explicitly titled financial overview needs just one account, found either by IBAN or
        // by kind.
        if (labelled && (banken > 0 || banks.Count > 0))
        {
            return true;
        }

        // Otherwise a fiscal title or a bank annual overview needs two. For example, 'fiscaal
        // jaaroverzicht' with one valid IBAN and one named kind is false, while with two IBANs it
        // is true.
        return (fiscalam || IsBankAnnualOverview(text)) && (banken >= 2 || banks.Count >= 2);
    }

    /// <summary>
    /// Picks a type from the file name alone, for a document whose text gave no accepted score.
    /// </summary>
    private static Scored? ByFileNameOnly(List<Scored> scored)
    {
        // Only rules whose name match has positive strength take part. A generic word alone gives
        // strength 0 and is excluded.
        var magnetiseren = scored.Where(s => s.File is not null && s.FileStrength > 0)
            .OrderByDescending(s => s.FileStrength).ThenBy(s => Array.IndexOf(CompiledRules, s.Rule)).ToList();
        // Two rules at the same top strength make the name ambiguous, so no guess is made.
        if (magnetiseren.Count == 0 || (magnetiseren.Count > 1 && magnetiseren[1].FileStrength == magnetiseren[0].FileStrength))
        {
            return null;
        }
        // Example: 'hypotheek 2023.pdf' with no text matches only MortgageStatement, at strength
        // 1, so it is guessed at confidence 20.
        var guess = magnetiseren[0];
        // Any other rule with text behind it makes the file name too weak to decide on.
        return scored.Any(s => s != guess && (s.Strong > 0 || s.TextScore >= 3)) ? null : guess;
    }

    /// <summary>
    /// Finds a rule's title word in the file name and measures how strongly the name supports the
    /// rule. Any NotInFileName word vetoes the rule entirely, even when one of its own words is
    /// also present.
    /// </summary>
    private static (string? Word, int Strength) FileMatch(Compiled rule, FileNameWords name)
    {
        if (rule.Rule.NotInFileName is { } negative && negative.Any(name.Has))
        {
            return (null, 0);
        }
        // Own file words are found as whole words, as short tokens, or as long words glued into
        // the name, all through FileNameWords.Has.
        var own = rule.Rule.FileWords.Where(name.Has).ToList();
        // Strong phrases also count when they appear in the name and contain one of the rule's
        // file words, either as a whole word or, for file words of six or more letters, glued.
        var words = rule.Strong.Where(p => name.HasPhrase(p.Norm, p.Comp) && rule.Rule.FileWords.Any(w => (" " + p.Norm + " ").Contains(" " + w + " ", StringComparison.Ordinal) || (w.Length >= 6 && p.Comp.Contains(w, StringComparison.Ordinal)))).Select(p => p.Phrase)
            .ToList();
        // The first own word, or failing that the first phrase, becomes the '@file:' reason.
        var title = own.FirstOrDefault() ?? words.FirstOrDefault();
        if (title is null)
        {
            return (null, 0);
        }

        var foreign = rule.Against.Count(a => name.HasPhrase(a.Norm, a.Comp));
        // Generic own words count 0, other own words 1, phrases 2, and each Against phrase in the
        // name takes 2 off. Example: 'Jaaropgave_2023.pdf' for AnnualStatement finds the own word
        // and the phrase 'Jaaropgave', giving 1 + 2 = 3. 'aangifte 2023.pdf' for IncomeTaxReturn
        // finds only a generic word, so its strength is 0, yet it still earns the +3 in Detect.
        return (title, own.Count(w => !GenericFileWords.Contains(w)) + 2 * words.Count - 2 * foreign);
    }

    /// <summary>
    /// Whether a file name holds a word, as a whole word or, for short words, as a token.
    /// </summary>
    public static bool FileNameHas(string? fileName, string word) => new FileNameWords(fileName).Has(word);

    /// <summary>
    /// A phrase matches as whole words in the padded text, or glued when its compact form has nine
    /// or more characters. 'Bruto loon' compacts to 'brutoloon' and also matches text that prints
    /// it as one word, while a short compact form such as 'box1' only matches 'box 1' as separate
    /// words.
    /// </summary>
    private static bool Found(string body, string compact, string norm, string comp) =>
        body.Contains(" " + norm + " ", StringComparison.Ordinal) ||
        (comp.Length >= 9 && compact.Contains(comp, StringComparison.Ordinal));

    /// <summary>
    /// Whether an invoice was sent by the operator's own company or to it.
    /// </summary>
    private static (string Type, string? Reason) InvoiceDirection(string text, string normalized, string fileName,
        DocumentContext context)
    {
        // The operator's own KvK number printed anywhere on the invoice: a sales invoice.
        if (context.KvkNumber is { Length: 8 } kvk && EightDigitPattern().Matches(text).Any(
                m => DigitsOnly(m.Value) == kvk))
        {
            return (SalesInvoice, "@own-kvk");
        }

        // An own VAT number longer than five characters is compared anywhere in the text, ignoring
        // case, with spaces and dots stripped from both sides.
        if (context.VatNumber is { Length: > 5 } vat && text.Replace(" ", "").Replace(".", "")
                .Contains(vat.Replace(" ", "").Replace(".", ""), StringComparison.OrdinalIgnoreCase))
        {
            return (SalesInvoice, "@own-vat");
        }

        // fileName here is the normalized name, so its words are matched padded with spaces.
        var named = " " + fileName + " ";
        if (named.Contains(" verkoopfactuur ", StringComparison.Ordinal) || named.Contains(" verkoop ", StringComparison.Ordinal))
        {
            return (SalesInvoice, "@file:verkoopfactuur");
        }

        // Purchase signals from the name or a 'kassabon' in the text add no reason of their own.
        if (named.Contains(" inkoopfactuur ", StringComparison.Ordinal) || named.Contains(" inkoop ", StringComparison.Ordinal) ||
            (" " + normalized + " ").Contains(" kassabon ", StringComparison.Ordinal))
        {
            return (PurchaseInvoice, null);
        }

        // The operator's own name in the top lines belongs to the issuer; further down, to the addressee.
        foreach (var company in new[] { context.LegalName, context.CompanyName }
            .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => CompanyCore(n!)))
        {
            // Cores shorter than three characters are skipped, so a bare legal form never decides.
            if (company.Length < 3)
            {
                continue;
            }

            // Every line is reduced the same way as the company name, so a line 'Example B.V.' and
            // a context name 'Example BV' meet on the same core.
            var lines = text.Split('\n').Select(l => " " + CompanyCore(l) + " ").ToList();
            // Only the first line holding the name decides. The legal name is tried before the
            // company name.
            var at = lines.FindIndex(l => l.Contains(" " + company + " ", StringComparison.Ordinal));
            if (at >= 0)
            {
                // A match in the first three lines of the text reads as the issuer's heading; any
                // later line reads as the addressee.
                return at < 3 ? (SalesInvoice, "@own-name-top") : (PurchaseInvoice, "@addressee");
            }
        }

        // With no signal at all the type stays Invoice, neither purchase nor sales.
        return (Invoice, null);
    }

    /// <summary>
    /// Reduces a name to its normalized core with the listed legal forms removed wherever they
    /// stand as words. If 'Example B.V.' normalizes to 'example b v', the core is 'example'.
    /// </summary>
    private static string CompanyCore(string name)
    {
        // The legal form, in the spellings it has once normalized.
        var value = " " + DocumentClassifier.Normalize(name) + " ";
        foreach (var form in new[] { " b v ", " bv ", " n v ", " nv ", " v o f ", " vof ", " c v ", " cv " })
        {
            value = value.Replace(form, " ", StringComparison.Ordinal);
        }
        return value.Trim();
    }

    /// <summary>
    /// The one calendar month a payslip or bank statement names for the given year, if it names only one.
    /// </summary>
    private static int? MonthOf(string normalized, int year)
    {
        // The year as digits, matched directly after a month name.
        var y = year.ToString(CultureInfo.InvariantCulture);
        var distinctMonths = new HashSet<int>();
        for (var i = 0; i < Months.Length; i++)
        {
            // Each month name directly followed by the year adds that month, so 'maart 2024' and
            // 'april 2024' give two months and no answer.
            if (normalized.Contains(Months[i] + " " + y, StringComparison.Ordinal))
            {
                distinctMonths.Add(i + 1);
            }
        }

        // The numbered form, as in 'periode 3 2024', is consulted only when no month name matched,
        // and only its first occurrence in the text.
        if (distinctMonths.Count == 0)
        {
            var code = PeriodMonthPattern().Match(normalized);
            if (code.Success && code.Groups["y"].Value == y)
            {
                distinctMonths.Add(int.Parse(code.Groups["m"].Value, CultureInfo.InvariantCulture));
            }
        }

        // Exactly one distinct month gives an answer. None or several give null.
        return distinctMonths.Count == 1 && distinctMonths.First() is >= 1 and <= 12 ? distinctMonths.First() : null;
    }

    /// <summary>
    /// The facts found on a document of the given type.
    /// </summary>
    /// <param name="year">The year the title and text point at.</param>
    /// <param name="period">The year or month the title and text point at.</param>
    private static List<DocumentFact> Facts(string text, string type, IReadOnlyList<LayoutLine>? layout, int? year = null,
        string? period = null)
    {
        // Facts are gathered in order: the per-type extractor first, then account holder, birth
        // date and the common numbers. Add drops blanks and repeats, so every extractor may hand
        // it null.
        var facts = new List<DocumentFact>();
        switch (type)
        {
            case AnnualStatement:
                {
                    // The issuer comes from the first source that yields one. That is a labelled
                    // employer or similar line whose label is not followed by 'nummer' or 'nr',
                    // then a first line that reads like a name, then a known agency, then a known
                    // pension fund.
                    var employer = Labelled(text, @"(?:naam\s+)?(?:werkgever|uitkeringsinstantie|inhoudingsplichtige|pensioenuitvoerder)(?!\s*(?:nummer|nr))", "[^\\n]{2,80}")
                        ?? FirstLineIssuer(text)
                        ?? Known(text, ["UWV", "SVB", "Sociale Verzekeringsbank"])
                        ?? Known(text, PensionFunds);
                    Add(facts, "issuer", employer);
                    // The wage-tax number is nine digits, an L and two digits, in either case, and
                    // is stored in capitals.
                    Add(facts, "wage-tax-number",
                        LoonheffingenPattern().Match(text) is { Success: true } loon ? loon.Value.ToUpperInvariant() : null);
                    // Without a layout, the text itself is split into lines for the amount reader.
                    var lines = layout ?? TextLayout.FromText(text);
                    // Labelled amounts are read from those lines and each is stored, formatted,
                    // under its own key.
                    var amounts = AmountReader.Read(lines, AmountLabels.AnnualStatement);
                    foreach (var (key, amount) in amounts)
                    {
                        Add(facts, key, AmountReader.Format(amount.Value));
                    }

                    // Each required amount the reader missed is recorded as '<key>-not-found',
                    // holding whatever AmountReader.Around returns for its label, or '-' when that
                    // is empty. These facts go in directly, so they skip Add's cleaning and
                    // limits.
                    foreach (var key in AmountLabels.AnnualRequired.Where(k => !amounts.ContainsKey(k)))
                    {
                        var glued = AmountReader.Around(lines, AmountLabels.AnnualStatement[key]);
                        facts.Add(new($"{key}-not-found", glued.Length != 0 ? glued : "-"));
                    }

                    // tijdvak must start with a digit, so a label followed only by words yields
                    // nothing.
                    Add(facts, "tijdvak", Labelled(text, "tijdvak", @"[0-9][0-9\-./ ]{3,30}"));

                    // TaxCreditTable reads the row under the loonheffingskorting heading, where a
                    // flag of 1 becomes 'ja' and 0 becomes 'nee'.
                    var credit = TaxCreditTable().Match(text);
                    if (credit.Success)
                    {
                        Add(facts, "tax-credit", credit.Groups["k"].Value == "1" ? "ja" : "nee");
                        // The code and amount are stored only when both are present and the amount
                        // parses. The amount goes under the key 'allowance', which is the
                        // Allowance type string.
                        if (credit.Groups["c"].Success && AmountReader.Parse(credit.Groups["a"].Value) is { } code)
                        {
                            Add(facts, "allowance-code", credit.Groups["c"].Value);
                            Add(facts, Allowance, AmountReader.Format(code.Item1));
                        }
                    }
                    else if (Labelled(text, "(?:loonheffingskorting(?: toegepast)?|heffingskorting toegepast)", "(?i:ja|nee)\\b") is { } credit2)
                    {
                        // Without the table, a labelled yes or no is taken as written and
                        // lower-cased.
                        Add(facts, "tax-credit", credit2.ToLowerInvariant());
                    }

                    // Any benefit word or agency abbreviation, in any case, marks the statement
                    // with 'yes'. Otherwise no fact is added.
                    Add(facts, "benefit", Regex.IsMatch(text, @"(?i)\buitkering(?:sinstantie)?\b|\bUWV\b|\bSVB\b", RegexOptions.None, TimeSpan.FromSeconds(1)) ? "yes" : null);
                    break;
                }

            case Payslip:
                {
                    // Only a line starting with the employer label gives an issuer here, cut at
                    // its second column.
                    Add(facts, "issuer", Labelled(text, "(?:naam\\s+)?werkgever", "[^\\n]{2,80}"));
                    // Net and gross pay each take the first labelled amount in the text. 'salaris'
                    // is the widest gross label, so whichever of these labels comes first in the
                    // text decides, not the most specific one.
                    Add(facts, "net-pay",
                        AmountAfter(text, "(?:netto uit te betalen|uit te betalen|netto ?loon)"));
                    Add(facts, "gross-pay", AmountAfter(text, "(?:bruto ?loon|bruto salaris|salaris)"));
                    break;
                }

            case BankStatement or FinancialAnnualOverview:
                {
                    // A financial overview falls back to the broker list when no bank is named. A
                    // bank statement does not.
                    Add(facts, "issuer",
                        Known(text, Banks) ?? (type == FinancialAnnualOverview ? Known(text, Brokers) : null));
                    Add(facts, "balance-start",
                        AmountAfter(text, "(?:beginsaldo|vorig saldo|saldo op 1 januari|saldo per 1 januari)"));
                    Add(facts, "balance-end",
                        AmountAfter(text, "(?:eindsaldo|nieuw saldo|saldo op 31 december|saldo per 31 december)"));
                    // These repeat the year-boundary balances under their own keys, so one amount
                    // can appear as both balance-start and balance-jan1.
                    Add(facts, "balance-jan1", AmountAfter(text, "saldo (?:op|per) 1 januari"));
                    Add(facts, "balance-dec31", AmountAfter(text, "saldo (?:op|per) 31 december"));
                    var lines = layout ?? TextLayout.FromText(text);
                    // BankBalances.Read gets the detected year and period, and is told whether the
                    // type is FinancialAnnualOverview.
                    var bankRows = BankBalances.Read(lines, year, period, type == FinancialAnnualOverview);
                    // Rows are ordered by IBAN and then by year, and capped at 24, so output is
                    // stable. Each row adds an amount fact and a label fact under a key built from
                    // both.
                    foreach (var row in bankRows.OrderBy(b => b.Iban).ThenBy(b => b.Year).Take(24))
                    {
                        var key = BankBalanceFacts.Key(row.Iban, row.Year);
                        Add(facts, key, AmountReader.Format(row.Amount));
                        Add(facts, $"{key}-label", row.Label);
                    }

                    if (type == FinancialAnnualOverview)
                    {
                        // Only overviews add per-account details, at most 60 of them.
                        foreach (var fact in AccountFacts.Of(BankBalances.Details(lines)).Take(60))
                        {
                            Add(facts, fact.Key, fact.Value);
                        }
                    }
                    break;
                }

            case PurchaseInvoice or SalesInvoice or Invoice:
                {
                    // The issuer is the first of the top twelve lines that ends in a legal form.
                    Add(facts, "issuer", CompanyLine(text));
                    Add(facts, "invoice-number",
                        Labelled(text, @"(?:factuurnummer|factuurnr\.?|invoice number|invoice no\.?)", "[A-Za-z0-9][A-Za-z0-9\\-/.]{1,24}"));
                    // The bare 'datum' alternative lets any date label qualify when it comes
                    // before 'factuurdatum' in the text.
                    Add(facts, "invoice-date", DateAfter(text, "(?:factuurdatum|invoice date|datum)"));
                    // last: true takes the final labelled total in the text rather than the first.
                    Add(facts, "total",
                        AmountAfter(text, "(?:totaal incl\\.? btw|totaal te betalen|te betalen|totaalbedrag|totaal)",
                            last: true));
                    // The VAT label may carry a percentage, as in 'btw 21%', before the amount.
                    Add(facts, "vat-amount", AmountAfter(text, @"(?:btw|omzetbelasting)\s*(?:\d{1,2}\s*%)?"));
                    break;
                }

            case KvkExtract:
                {
                    Add(facts, "company-name",
                        Labelled(text, "(?:statutaire naam|handelsnaam|naam onderneming)", "[^\\n]{2,80}"));
                    Add(facts, "legal-form", Labelled(text, "rechtsvorm", "[^\\n]{2,80}"));
                    // The extract date is written as yyyy-MM-dd, unlike the dd-MM-yyyy birth dates
                    // elsewhere.
                    Add(facts, "extract-date", KvkExtractParser.ExtractDate(text) is { } day ? day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null);
                    break;
                }

            case ShareRegister or UboExtract or Articles:
                {
                    // Shareholder registers, UBO extracts and articles get their facts from
                    // CorporateDocuments, passed through Add.
                    foreach (var fact in CustomerPortal.Services.Companies.CorporateDocuments.Facts(type, text))
                    {
                        Add(facts, fact.Key, fact.Value);
                    }

                    break;
                }

            case IncomeTaxReturn:
                {
                    // The issuer is set only when the text names the tax authority, in any case.
                    Add(facts, "issuer", text.Contains("Belastingdienst", StringComparison.OrdinalIgnoreCase) ? "Belastingdienst" : null);
                    Add(facts, "taxable-income", AmountAfter(text, "verzamelinkomen"));
                    break;
                }

            case IncomeTaxAssessment:
            case ProvisionalAssessment:
                {
                    Add(facts, "issuer", text.Contains("Belastingdienst", StringComparison.OrdinalIgnoreCase) ? "Belastingdienst" : null);
                    Add(facts, "date", DateAfter(text, "dagtekening"));
                    // Due and refund amounts take the first labelled amount each, and cents are
                    // required.
                    Add(facts, "amount-due",
                        AmountAfter(text, "(?:u moet (?:nog )?betalen|te betalen|totaal te betalen)"));
                    Add(facts, "amount-refund",
                        AmountAfter(text, "(?:u krijgt terug|terug te ontvangen|u ontvangt)"));
                    break;
                }

            case Woz:
                {
                    // The municipality is up to three capitalized words after 'Gemeente', joined
                    // by spaces or hyphens.
                    var issuer = GemeentePattern().Match(text) is { Success: true } g
                        ? "Gemeente " + g.Groups[1].Value.Trim() : null;
                    Add(facts, "issuer", issuer);
                    // allowWhole lets a value without cents, such as '€ 345.000', count.
                    Add(facts, "woz-value", AmountAfter(text, "(?:vastgestelde waarde|woz-waarde|woz waarde|waarde)", allowWhole: true));
                    Add(facts, "valuation-date", DateAfter(text, "waardepeildatum"));

                    // Each 1 January date paired with an amount adds a per-year fact. Example: a
                    // letter with only 'waardepeildatum 1 januari 2023' and no such pair reports
                    // woz-year 2024. With two per-year values and no 'belastingjaar' label,
                    // woz-year stays empty.
                    var perYear = WozValuesPerYear(text);
                    foreach (var (valueYear, value) in perYear)
                    {
                        Add(facts, $"woz-value-{valueYear}", value);
                    }

                    // The tax year is the year after the valuation date.
                    Add(facts, "woz-year", YearAfter(text, "belastingjaar") ?? (perYear.Count == 1 ? perYear.Keys.First().ToString(CultureInfo.InvariantCulture) : null)
                        ?? (perYear.Count == 0 && DateAfter(text, "waardepeildatum") is { } peil && Regex.Match(peil, "(?:19|20)\\d{2}") is { Success: true } pm
                            ? (int.Parse(pm.Value, CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture) : null));
                    // The address is the first line that starts with one of these labels, cut at a
                    // second column.
                    Add(facts, "address", Labelled(text, @"(?:woz-object|adres object|object(?:adres)?|adres)", "[^\\n]{2,80}"));
                    break;
                }

            case MortgageStatement:
                {
                    // The lender is the first Lenders entry named in the text.
                    Add(facts, "issuer", Known(text, Lenders));
                    Add(facts, "interest-paid",
                        AmountAfter(text, "(?:betaalde (?:hypotheek)?rente|hypotheekrente)"));
                    Add(facts, "debt", AmountAfter(text, "(?:restschuld|eigenwoningschuld|hoofdsom|openstaande schuld)"));
                    // The negative lookahead keeps 'notariskosten leveringsakte' out of
                    // cost-notary.
                    Add(facts, "cost-notary",
                        AmountAfter(text, "(?:notariskosten hypotheekakte|notariskosten hypotheek|kosten hypotheekakte|notariskosten)" +
                                          "(?! leveringsakte)"));
                    // Each cost's labels form one alternation, and the first labelled amount in
                    // the text wins.
                    Add(facts, "cost-valuation", AmountAfter(text, "(?:taxatiekosten|kosten taxatie|taxatierapport)"));
                    Add(facts, "cost-advice", AmountAfter(text, "(?:advieskosten|adviesvergoeding|bemiddelingskosten)"));
                    Add(facts, "cost-nhg", AmountAfter(text, "(?:borgtochtprovisie nhg|kosten nhg|nhg-kosten|borgtochtprovisie)"));
                    Add(facts, "cost-commission", AmountAfter(text, "(?:afsluitprovisie|afsluitkosten)"));
                    break;
                }

            case Healthcare:
                {
                    Add(facts, "issuer", Known(text, Insurers));
                    var pages = layout ?? TextLayout.FromText(text);
                    // HealthcareCosts reads the cost lines from the layout, or from the text split
                    // into lines when there is no layout.
                    foreach (var (key, value) in HealthcareCosts.Read(pages))
                    {
                        Add(facts, key, value);
                    }

                    // The text search for the non-reimbursed total runs only when HealthcareCosts
                    // did not already supply that key.
                    if (facts.All(f => f.Key != "not-reimbursed"))
                    {
                        Add(facts, "not-reimbursed",
                            AmountAfter(text, "(?:totaal niet vergoed|niet vergoed|niet vergoede kosten)"));
                    }

                    break;
                }

            case InvestmentStatement:
                {
                    Add(facts, "issuer", Known(text, Brokers));
                    // Values are taken only when the label is tied to 1 January or 31 December, as
                    // in 'waarde per 31 december'.
                    Add(facts, "value-jan1",
                        AmountAfter(text, "(?:waarde|portefeuillewaarde|totale waarde|waarde portefeuille)(?: beleggingen)? (?:op|per) 1 januari"));
                    Add(facts, "value-dec31",
                        AmountAfter(text, "(?:waarde|portefeuillewaarde|totale waarde|waarde portefeuille)(?: beleggingen)? (?:op|per) 31 december"));
                    Add(facts, "dividend-tax", AmountAfter(text, "ingehouden dividendbelasting"));
                    break;
                }

            case LoanStatement:
                {
                    // The student-loan agency is checked first by name or abbreviation. Only when
                    // it is absent is a lender looked up.
                    Add(facts, "issuer",
                        Regex.IsMatch(text, @"\bDUO\b|Dienst Uitvoering Onderwijs", RegexOptions.None, TimeSpan.FromSeconds(1)) ? "DUO" : Known(text, Lenders));
                    // Any student-loan word makes the kind 'student'. Every other loan is reported
                    // as 'personal'.
                    Add(facts, "loan-kind",
                        Regex.IsMatch(text, @"(?i)studieschuld|studiefinanciering|\bDUO\b", RegexOptions.None, TimeSpan.FromSeconds(1)) ? "student" : "personal");
                    Add(facts, "debt-jan1",
                        AmountAfter(text, "(?:openstaande schuld|schuld|openstaand saldo|saldo|restschuld) (?:op|per) 1 januari"));
                    Add(facts, "debt-dec31",
                        AmountAfter(text, "(?:openstaande schuld|schuld|openstaand saldo|saldo|restschuld) (?:op|per) 31 december"));
                    break;
                }

            case AnnuityStatement:
                {
                    // A labelled issuer longer than 60 characters is treated as not found and
                    // replaced by a known pension fund.
                    Add(facts, "issuer",
                        Labelled(text, "(?:verzekeraar|uitvoerder|bank)", "[^\\n]{2,80}") is { Length: <= 60 } issuer1
                            ? issuer1
                            : Known(text, PensionFunds));
                    // The premium label may be followed by ' lijfrente' and ' in <year>', so
                    // 'ingelegde premie lijfrente in 2023 € 1.200,00' reads as 1.200,00.
                    Add(facts, "premium-paid",
                        AmountAfter(text, "(?:betaalde premie|ingelegde premie|ingelegd bedrag|inleg|premie)(?: lijfrente)?(?: in \\d{4})?"));
                    break;
                }

            case PensionOverview:
                {
                    Add(facts, "issuer", Labelled(text, "pensioenuitvoerder", "[^\\n]{2,80}")
                        ?? Known(text, PensionFunds));
                    break;
                }

            case CorporateTax:
                {
                    Add(facts, "issuer", text.Contains("Belastingdienst", StringComparison.OrdinalIgnoreCase) ? "Belastingdienst" : null);
                    Add(facts, "date", DateAfter(text, "dagtekening"));
                    // Every amount on this type accepts whole euros as well as amounts with cents.
                    Add(facts, "taxable-amount", AmountAfter(text, "belastbaar bedrag", allowWhole: true));
                    Add(facts, "amount-due",
                        AmountAfter(text, "(?:u moet (?:nog )?betalen|te betalen vennootschapsbelasting|totaal te betalen|te betalen)", allowWhole: true));
                    Add(facts, "amount-refund",
                        AmountAfter(text, "(?:u krijgt terug|terug te ontvangen|u ontvangt)", allowWhole: true));
                    break;
                }

            case VatReturn:
                {
                    Add(facts, "issuer", text.Contains("Belastingdienst", StringComparison.OrdinalIgnoreCase) ? "Belastingdienst" : null);
                    Add(facts, "amount-due", AmountAfter(text, "(?:totaal te betalen|te betalen|verschuldigde omzetbelasting)", allowWhole: true));
                    // The lookbehind skips a refund label that directly follows 'betalen of ' or
                    // 'betalen/', so a heading offering both options is not read as a refund.
                    Add(facts, "amount-refund",
                        AmountAfter(text, @"(?<!betalen\s(?:of|/)\s?)(?:totaal terug te vragen|terug te vragen|terug te ontvangen|te ontvangen)", allowWhole: true));
                    // The captured number may run over up to four short extra groups that contain
                    // a digit. MaskReturnNumber masks it before it is stored.
                    Add(facts, "return-number", MaskReturnNumber(Labelled(text, "(?:aangiftenummer|nummer van de aangifte)", "[A-Za-z0-9][A-Za-z0-9.\\-/]{3,30}(?: (?=[A-Za-z.\\-/]*\\d)[A-Za-z0-9.\\-/]{1,10}){0,4}")));
                    // The period text is rewritten by PeriodValue and dropped when it fits none of
                    // its forms.
                    Add(facts, "return-period", Labelled(text, "(?:(?:aangifte)?tijdvak|periode)", "[^\\n]{4,60}") is { } period1 ? PeriodValue(period1) : null);
                    // The sent date is normalized to dd-MM-yyyy, and dropped when it does not
                    // parse.
                    Add(facts, "sent-date", DateAfter(text, "(?:verzonden op|verzonden|verzenddatum|datum verzending|ingediend op|datum indiening)") is { } sent ? NormalDate(sent) : null);
                    break;
                }

            case RentalContract:
                {
                    Add(facts, "rent", AmountAfter(text, "(?:huurprijs|kale huur|huur per maand)"));
                    break;
                }

            // Only the three specific letter types have a case here. A plain Allowance result gets
            // just the facts added after the switch.
            case AllowanceDecision:
            case AllowanceFinal:
            case AllowanceRecovery:
                {
                    Add(facts, "issuer", text.Contains("Toeslagen", StringComparison.OrdinalIgnoreCase) ? "Dienst Toeslagen" : null);
                    Add(facts, "allowance-kind", AllowanceOf(text));
                    Add(facts, "date", DateAfter(text, "dagtekening"));
                    // amount-month takes the first 'per maand' amount, with whole euros allowed.
                    Add(facts, "amount-month", AmountAfter(text, "(?:voorschot per maand|bedrag per maand|per maand)", allowWhole: true));
                    // The yearly amount needs a program name with 'over' or 'voor' and a year, or
                    // one of the yearly total labels.
                    Add(facts, "amount-year",
                        AmountAfter(text, @"(?:(?:uw )?(?:zorgtoeslag|kindgebonden budget|huurtoeslag|kinderopvangtoeslag|toeslag) (?:over|voor) \d{4}|toeslag per jaar|bedrag per jaar|totaal toegekend|recht op)", allowWhole: true));
                    // Only recovery letters report an amount to repay.
                    if (type == AllowanceRecovery)
                    {
                        Add(facts, "amount-repay",
                            AmountAfter(text, "(?:bedrag dat u moet terugbetalen|u moet terugbetalen|terug te betalen|terugvordering)", allowWhole: true));
                    }

                    break;
                }

            case InsurancePolicy:
                {
                    Add(facts, "issuer", Known(text, Insurers));
                    // A policy number must start with a letter or digit and run 3 to 25
                    // characters.
                    Add(facts, "policy-number",
                        Labelled(text, "polisnummer", "[A-Za-z0-9][A-Za-z0-9\\-/.]{2,24}"));
                    break;
                }
        }

        // The account holder is read for these four account-like types only. AccountHolders.Read
        // may find none, which adds no fact.
        if (type is BankStatement or InvestmentStatement or MortgageStatement or FinancialAnnualOverview)
        {
            Add(facts, "account-holder", AccountHolders.Read(text)?.Display);
        }

        // A birth date, where the type names a person: on health and insurance papers only when it is the one date.
        if (type is Payslip or Healthcare or AnnualStatement or InsurancePolicy or PensionOverview or IncomeTaxReturn
            or IncomeTaxAssessment)
        {
            // Health and insurance papers take a birth date only when exactly one is found. The
            // other types take the first one whose role is not partner.
            var births = BirthDates.Read(text, type);
            var birth = type is Healthcare or InsurancePolicy
                ? (births.Count == 1 ? births[0] : null)
                : births.FirstOrDefault(b => b.Role != "partner");
            if (birth is not null)
            {
                Add(facts, "birth-date", birth.Date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture));
            }
        }

        // The common numbers go through Add, so each key keeps at most three values and an exact
        // repeat is skipped.
        foreach (var fact in CommonFacts(text, type))
        {
            Add(facts, fact.Key, fact.Value);
        }

        return facts;
    }

    /// <summary>
    /// Adds a cleaned fact unless it is empty, already there, or its key already holds three values.
    /// </summary>
    private static void Add(List<DocumentFact> facts, string key, string? value)
    {
        // A fourth distinct value for the same key is dropped, while the same value under another
        // key is still added. The value is cleaned on the way in.
        if (!string.IsNullOrWhiteSpace(value) && facts.All(f => f.Key != key || f.Value != value) &&
            facts.Count(f => f.Key == key) < 3)
        {
            facts.Add(new(key, Clean(value)));
        }
    }

    /// <summary>
    /// KvK numbers, IBANs and Dutch VAT numbers, in the order the document itself gives them.
    /// </summary>
    private static List<DocumentFact> CommonFacts(string text, string type)
    {
        var facts = new List<DocumentFact>();
        // Identity documents get no numbers at all.
        if (type == IdDocument)
        {
            return facts;
        }

        // A KvK number is read from a label followed by eight digits in pairs, optionally split by
        // spaces or dots. At most two are kept, and a number already stored as any fact value is
        // skipped.
        foreach (Match m in KvkPattern().Matches(text))
        {
            var number = DigitsOnly(m.Groups["n"].Value);
            if (number.Length == 8 && facts.All(f => f.Value != number))
            {
                if (facts.Count(f => f.Key == "kvk") < 2)
                {
                    facts.Add(new("kvk", number));
                }
            }
        }

        // IBANs must pass the checksum. They are stored grouped in fours, at most three of them.
        foreach (Match m in IbanPattern().Matches(text.ToUpperInvariant()))
        {
            var iban = m.Value.Replace(" ", "");
            if (IsValidIban(iban) && facts.All(f => f.Value != FormatIban(iban)))
            {
                if (facts.Count(f => f.Key == "iban") < 3)
                {
                    facts.Add(new("iban", FormatIban(iban)));
                }
            }
        }

        // Dutch VAT numbers are matched after upper-casing and removing spaces and dots, so 'nl
        // 123 456 789 b01' is found as 'NL123456789B01'. At most two are kept.
        foreach (Match m in VatPattern().Matches(text.ToUpperInvariant().Replace(" ", "").Replace(".", "")))
        {
            if (facts.All(f => f.Value != m.Value))
            {
                if (facts.Count(f => f.Key == "vat") < 2)
                {
                    facts.Add(new("vat", m.Value));
                }
            }
        }

        return facts;
    }

    /// <summary>
    /// The modulo-97 check on an IBAN: this keeps a long document number from being read as an account.
    /// </summary>
    public static bool IsValidIban(string iban)
    {
        // Shape comes first: 15 to 34 ASCII letters and digits, starting with two letters.
        if (iban.Length is < 15 or > 34 || iban.Any(c => !char.IsAsciiLetterOrDigit(c)) ||
            !char.IsAsciiLetter(iban[0]) || !char.IsAsciiLetter(iban[1]))
        {
            return false;
        }

        // A Dutch IBAN is eighteen characters.
        if (iban.StartsWith("NL", StringComparison.Ordinal) && iban.Length != 18)
        {
            return false;
        }

        var digits = new StringBuilder();
        // The first four characters move to the end before conversion, as the modulo-97 check
        // requires.
        var rearranged = iban[4..] + iban[..4];
        for (var i = 0; i < rearranged.Length; i++)
        {
            var c = rearranged[i];
            // Letters become two-digit numbers, A as 10 through Z as 35, so 'NL' becomes '2321'.
            // The arithmetic assumes capitals, which every caller in this class supplies by
            // upper-casing first.
            digits.Append(char.IsAsciiDigit(c) ? c.ToString() : (c - 'A' + 10).ToString(CultureInfo.InvariantCulture));
        }

        // BigInteger holds the whole number, up to 68 digits for a 34-character IBAN. A remainder
        // of 1 passes.
        return BigInteger.Parse(digits.ToString(), CultureInfo.InvariantCulture) % 97 == BigInteger.One;
    }

    /// <summary>A group of four: the way an IBAN is printed.</summary>
    private const int IbanGroup = 4;

    /// <summary>
    /// The same IBAN writes the same way wherever it appears: four-character
    /// chunks, which is how banks print it and how it reads on screen.
    /// </summary>
    private static string FormatIban(string iban) =>
        string.Join(" ", iban.Chunk(IbanGroup).Select(c => new string(c)));

    private static string DigitsOnly(string value) =>
        new(value.Where(char.IsAsciiDigit).ToArray());

    private static string Clean(string value)
    {
        // Whitespace runs become one space, and leading or trailing colons, semicolons, commas,
        // dashes and spaces are removed. Longer results are cut to 80 characters.
        var clean = WhitespacePattern().Replace(value, " ").Trim().Trim(':', ';', ',', '-', ' ');
        return clean.Length > 80 ? clean[..80] : clean;
    }

    /// <summary>
    /// The value after a label at the start of a line; a value in a second column is left out.
    /// </summary>
    private static string? Labelled(string text, string label, string value = "[^\\n]{2,80}")
    {
        // The label must start a line, after spaces or tabs only, and end at a word boundary, with
        // an optional colon or dash after it. The label is inserted into the pattern as-is, so
        // callers pass regex text.
        var m = Regex.Match(text, "(?im)^[ \\t]*" + label + "\\b[ \\t]*[:\\-]?[ \\t]*(?<v>" + value + ")",
            RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        if (!m.Success)
        {
            return null;
        }

        var v = m.Groups["v"].Value.Trim();
        // Three or more spaces start the next column.
        var column = Regex.Match(v, @"\s{3,}");
        // Example: 'Werkgever:   Example BV      Datum 01-02-2024' yields 'Example BV', because
        // the value is cut at its first run of three or more spaces.
        return column.Success ? v.Substring(0, column.Index) : v;
    }

    /// <summary>
    /// Finds an amount up to 50 characters after a label on the same line, or up to 20 characters
    /// into the next line. No euro sign may appear in that gap except directly before the number.
    /// </summary>
    private static string? AmountAfter(string text, string label, bool last = false, bool allowWhole = false)
    {
        // Whole amounts, without cents, only where the caller allows them.
        var amount = allowWhole ? @"-?\d{1,3}(?:\.\d{3})+(?:[ \t]?,[ \t]?\d{2}|,-)?|-?\d+[ \t]?,[ \t]?\d{2}|-?\d{1,3}(?:,\d{3})+\.\d{2}|(?<=(?:€|EUR)\s*)\d{1,6}" : @"-?\d{1,3}(?:\.\d{3})*[ \t]?,[ \t]?\d{2}|-?\d+[ \t]?,[ \t]?\d{2}|-?\d{1,3}(?:,\d{3})+\.\d{2}";
        // The amount may sit on the next line.
        var matches = Regex.Matches(text, @"(?i)\b" + label + @"\b[^\n€]{0,50}?(?:\n[^\n€]{0,20}?)?(?<cur>€|EUR)?\s*(?<![\d.,])(?<a>" + amount + @")(?![\d.,]*\d)", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        if (matches.Count == 0)
        {
            return null;
        }

        // By default the first match in the text is used. last picks the final one.
        var amountMatch = last ? matches[matches.Count - 1] : matches[0];
        // A found amount always carries a '€ ' prefix. Example: with allowWhole, 'WOZ-waarde €
        // 345.000' gives '€ 345.000'. Without allowWhole the same text yields null, because cents
        // are then required.
        return "€ " + DutchAmount(amountMatch.Groups["a"].Value);
    }

    /// <summary>
    /// An amount in Dutch notation: an English-formatted amount is rewritten, any other is left as found.
    /// </summary>
    public static string DutchAmount(string value)
    {
        // Spaces and tabs inside the amount are removed first, so '12 , 50' becomes '12,50'.
        var compact = Regex.Replace(value.Trim(), "[ \\t]", "");
        var negative = compact.StartsWith('-');
        // Only the English form, with comma thousands and dot cents, is rewritten. When
        // AmountReader.Parse reads '1,234.56' it becomes '1.234,56' in nl-NL format, with a
        // leading minus restored separately.
        if (Regex.IsMatch(compact, "^-?\\d{1,3}(?:,\\d{3})+\\.\\d{2}$") &&
            AmountReader.Parse(compact.TrimStart('-')) is { } parsed)
        {
            return (negative ? "-" : "") + parsed.Item1.ToString("#,##0.00", CultureInfo.GetCultureInfo("nl-NL"));
        }

        // Anything else, including Dutch and whole amounts, comes back as found apart from the
        // removed spaces.
        return compact;
    }

    private static string? DateAfter(string text, string label)
    {
        // Up to 20 non-digit characters may separate the label from a numeric date such as
        // '5-3-2024' or a written one such as '5 maart 2024'. Only years from 1900 to 2099 count,
        // and the date is returned as printed.
        var m = Regex.Match(text,
            "(?i)\\b" + label + "\\b[^\\n\\d]{0,20}(?<d>\\d{1,2}[-./]\\d{1,2}[-./](?:19|20)\\d{2}|\\d{1,2}\\s+(?:" +
            string.Join("|", Months) + ")\\s+(?:19|20)\\d{2})",
            RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        return m.Success ? m.Groups["d"].Value : null;
    }

    /// <summary>
    /// A return number with every fiscal number and long digit run masked down to its last three digits.
    /// </summary>
    public static string? MaskReturnNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // A fiscal-like number is nine digits, each optionally followed by one dot or space, not
        // touching another digit or a leading dot.
        var fiscal = FiscalNumberPattern().Match(value);
        if (!fiscal.Success)
        {
            // Only a number that is already masked is kept.
            return Regex.IsMatch(value, @"\*{6}\d{3}(?!\d)", RegexOptions.None, TimeSpan.FromSeconds(1)) && !LongDigitsPattern().IsMatch(value) ? value : null;
        }

        // Only the digits of the match are kept, so the last three can be shown.
        var nummer = new string(fiscal.Value.Where(char.IsAsciiDigit).ToArray());
        // Example: 'ABC 123.456.789' becomes 'ABC ******789'. Any remaining run of seven or more
        // digits is then starred except its last three.
        var masked = value[..fiscal.Index]
                     + "******" + nummer[^3..] + value[(fiscal.Index + fiscal.Length)..];
        return LongDigitsPattern().Replace(masked, m => new string('*', m.Value.Length - 3) + m.Value[^3..]);
    }

    /// <summary>
    /// The first date in a text as dd-MM-yyyy, or null when none parses.
    /// </summary>
    public static string? NormalDate(string text)
    {
        // Only the first numeric or written date in the text is tried.
        var match = Regex.Match(text, @"\b\d{1,2}[-./]\d{1,2}[-./]\d{4}\b|\b\d{1,2} \p{L}{3,10}\.? \d{4}\b",
            RegexOptions.None, TimeSpan.FromSeconds(1));
        // Month names parse in nl-NL, either full or abbreviated, with or without a dot. Mixed
        // separators such as '5-3/2024' match the search but fail every format, which gives null.
        string[] formats = ["d-M-yyyy", "d'/'M'/'yyyy", "d.M.yyyy", "d MMMM yyyy", "d MMM yyyy", "d MMM. yyyy"];
        // Example: '5 maart 2024' gives '05-03-2024'.
        return match.Success && DateOnly.TryParseExact(match.Value, formats, CultureInfo.GetCultureInfo("nl-NL"),
            DateTimeStyles.None, out var parsed)
            ? parsed.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Rewrites a period description into a short form. It tries a date range, then a quarter, then
    /// a month, then a labelled year, and returns null when none matches.
    /// </summary>
    public static string? PeriodValue(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Whitespace runs collapse to one space, so a period broken over lines still matches.
        var compact = WhitespacePattern().Replace(text, " ").Trim();
        var between = Regex.Match(compact,
            "(?i)(?<a>\\d{1,2}[-./]\\d{1,2}[-./](?:19|20)\\d{2}|\\d{1,2} (?:januari|februari|maart|april|mei|juni|juli|augustus|september|oktober|november|december) (?:19|20)\\d{2})" +
            "\\s*(?:t/m|t\\.m\\.|tm|tot en met|tot|-|–)\\s*" +
            "(?<b>\\d{1,2}[-./]\\d{1,2}[-./](?:19|20)\\d{2}|\\d{1,2} (?:januari|februari|maart|april|mei|juni|juli|augustus|september|oktober|november|december) (?:19|20)\\d{2})",
            RegexOptions.None, TimeSpan.FromSeconds(1));
        if (between.Success)
        {
            // Any of the separator words becomes 't/m': '1 januari 2024 tot en met 31 maart 2024'
            // becomes '1 januari 2024 t/m 31 maart 2024'.
            return between.Groups["a"].Value.ToLowerInvariant() + " t/m " + between.Groups["b"].Value.ToLowerInvariant();
        }

        var quarter = Regex.Match(compact,
            @"(?i)\b(?<q>[1-4])\s*(?:e|ste|de)?\s*kwartaal\s+(?<y>(?:19|20)\d{2})\b|\bkwartaal\s*(?<q>[1-4])\s+(?<y>(?:19|20)\d{2})\b|\bQ(?<q>[1-4])[\s\-]*(?<y>(?:19|20)\d{2})\b",
            RegexOptions.None, TimeSpan.FromSeconds(1));
        if (quarter.Success)
        {
            // 'Q3 2024', 'kwartaal 3 2024' and '3e kwartaal 2024' all become '3e kwartaal 2024'.
            return quarter.Groups["q"].Value + "e kwartaal " + quarter.Groups["y"].Value;
        }

        var month = Regex.Match(compact,
            "(?i)\\b(?<m>" + string.Join("|", Months) + ")\\s+(?<y>(?:19|20)\\d{2})\\b", RegexOptions.None, TimeSpan.FromSeconds(1));
        if (month.Success)
        {
            // Month names are lower-cased, so 'Maart 2024' becomes 'maart 2024'.
            return month.Groups["m"].Value.ToLowerInvariant() + " " + month.Groups["y"].Value;
        }

        // A year counts only after one of these labels, so a bare '2024' gives null.
        var year = Regex.Match(compact, @"(?i)\b(?:jaar|boekjaar|kalenderjaar|jaaraangifte)\s+(?<y>(?:19|20)\d{2})\b",
            RegexOptions.None, TimeSpan.FromSeconds(1));
        return year.Success ? "jaar " + year.Groups["y"].Value : null;
    }

    /// <summary>
    /// Every "1 January yyyy ... amount" pair in a WOZ letter, keyed by the year after that valuation date.
    /// </summary>
    public static SortedDictionary<int, string> WozValuesPerYear(string text)
    {
        var results = new SortedDictionary<int, string>();
        // A 1 January date, numeric or written, is followed within 40 characters, or across one
        // line break, by an amount. The amount uses dotted thousands or four to eight plain
        // digits, optionally with cents or ',-'. The gap may hold no digit and no euro sign; a
        // sign may only come directly before the amount.
        foreach (Match m in Regex.Matches(text,
             @"(?i)\b(?:0?1[-/.]0?1[-/.]|1\s*januari\s*)(?<y>(?:19|20)\d{2})\b" + @"(?<gap>[^\n€\d]{0,40}?(?:\n[^\n€\d]{0,40}?)?)" +
             @"(?:€|eur)?\s*(?<a>\d{1,3}(?:\.\d{3})+|\d{4,8})(?:,(?:\d{2}|-{1,2}))?(?![\d/-])",
             RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
        {
            // Amounts below 10000 are skipped.
            if (AmountReader.Parse(m.Groups["a"].Value) is { } a && a.Item1 >= 10000)
            {
                // Example: '1 januari 2023 € 345.000' adds key 2024 with that value. TryAdd keeps
                // the first amount when a year repeats, and the sorted dictionary returns years in
                // ascending order.
                results.TryAdd(int.Parse(m.Groups["y"].Value, CultureInfo.InvariantCulture) + 1,
                    AmountReader.Format(a.Item1));
            }
        }

        return results;
    }

    /// <summary>
    /// The year that follows a label on the same line.
    /// </summary>
    private static string? YearAfter(string text, string label)
    {
        // At most ten non-digit characters may separate the label from the year, on the same line.
        var m = Regex.Match(text, "(?i)\\b" + label + "\\b[^\\n\\d]{0,10}(?<y>(?:19|20)\\d{2})\\b", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        return m.Success ? m.Groups["y"].Value : null;
    }

    private static string? Known(string text, string[] names)
    {
        var body = " " + DocumentClassifier.Normalize(text) + " ";
        // Text and names are both normalized and compared as whole words. The first list entry
        // found wins, not the entry that comes first in the text.
        return names.FirstOrDefault(n => body.Contains(" " + DocumentClassifier.Normalize(n) + " ", StringComparison.Ordinal));
    }

    /// <summary>
    /// The first of the top lines that ends in a legal form.
    /// </summary>
    private static string? CompanyLine(string text)
    {
        // Only the first twelve lines are examined, each one trimmed.
        foreach (var line in text.Split('\n').Take(12))
        {
            // The whole line must be 2 to 60 allowed characters ending in a legal form, so a line
            // with more text after the form does not match.
            var m = CompanyLinePattern().Match(line.Trim());
            if (m.Success)
            {
                return m.Value.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// A KvK label, then an optional number word and a colon or dot, then eight digits in pairs
    /// that may be split by a space or dot, not followed by a ninth digit.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(?:kvk|k\.v\.k\.|kamer van koophandel|kvk-nummer|kvk nummer|kvk-nr|kvk nr|handelsregister)\.?\s*(?:nummer|nr\.?|no\.?)?\s*[:.]?\s*(?<n>\d{2}[ .]?\d{2}[ .]?\d{2}[ .]?\d{2})(?!\d)")]
    private static partial Regex KvkPattern();

    /// <summary>
    /// Two capitals and two check digits, then three to eight groups of up to four capitals or
    /// digits with optional single spaces. It matches upper-case text only.
    /// </summary>
    [GeneratedRegex(@"\b[A-Z]{2}\d{2} ?(?:[A-Z0-9]{4} ?){2,7}[A-Z0-9]{1,4}\b")]
    private static partial Regex IbanPattern();

    /// <summary>
    /// NL, nine digits, B and two digits, with no separators. The caller strips them first.
    /// </summary>
    [GeneratedRegex(@"NL\d{9}B\d{2}")]
    private static partial Regex VatPattern();

    [GeneratedRegex(@"(?i)\b\d{9}L\d{2}\b")]
    private static partial Regex LoonheffingenPattern();

    /// <summary>
    /// Captures up to three capitalized words after 'Gemeente'. Matching is case-sensitive.
    /// </summary>
    [GeneratedRegex(@"\bGemeente\s+([A-Z][\p{L}'\-]+(?:[ \-][A-Z][\p{L}'\-]+){0,2})")]
    private static partial Regex GemeentePattern();

    /// <summary>
    /// Case-sensitive: the legal form must be written in capitals, with or without dots, and must
    /// end the line.
    /// </summary>
    [GeneratedRegex("^[\\p{L}0-9&'.,\\- ]{2,60}\\b(?:B\\.V\\.|BV|N\\.V\\.|NV|V\\.O\\.F\\.|VOF|C\\.V\\.|CV)$")]
    private static partial Regex CompanyLinePattern();

    /// <summary>
    /// The first MRZ line shape: one of five document letters, a second letter or filler, three
    /// letters or fillers, then 10 to 41 letters, digits or fillers.
    /// </summary>
    [GeneratedRegex(@"^[PVIAC][A-Z<][A-Z<]{3}[A-Z0-9<]{10,41}$")]
    private static partial Regex MrzFirstLinePattern();

    /// <summary>
    /// 'periode', a month number from 1 to 12, and a year from 2000 to 2099.
    /// </summary>
    [GeneratedRegex(@"\bperiode\s+(?<m>0?[1-9]|1[0-2])\s+(?<y>20\d{2})\b")]
    private static partial Regex PeriodMonthPattern();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespacePattern();

    /// <summary>
    /// The 1000 argument is a match timeout in milliseconds, as with the patterns that follow.
    /// </summary>
    [GeneratedRegex(@"(?<![\d.])(?:\d[. ]?){8}\d(?![\d])", RegexOptions.None, 1000)]
    private static partial Regex FiscalNumberPattern();

    /// <summary>
    /// Any run of seven or more digits, which MaskReturnNumber stars down to its last three.
    /// </summary>
    [GeneratedRegex(@"\d{7,}", RegexOptions.None, 1000)]
    private static partial Regex LongDigitsPattern();

    /// <summary>
    /// Whole-year spans in normalized text: a 1 January start and a 31 December end in digits or
    /// words, with an optional year between and 'tm', 't m', 'tot' or 'tot en met'. It also matches
    /// the glued '0101 3112' and 'januari t m december'.
    /// </summary>
    [GeneratedRegex(@"\b0?1 (?:0?1|januari) (?:(?:19|20)\d{2} )?(?:(?:t m|tm|tot en met|tot) )?31 (?:12|december)\b|\b0101 3112\b|\bjanuari (?:t m|tm|tot en met) december\b", RegexOptions.None, 1000)]
    private static partial Regex WholeYearPattern();

    /// <summary>
    /// A month name followed by a year from 1900 to 2099. The m group feeds the distinct-month
    /// count.
    /// </summary>
    [GeneratedRegex(@"\b(?<m>januari|februari|maart|april|mei|juni|juli|augustus|september|oktober|november|december) (?:19|20)\d{2}\b", RegexOptions.None, 1000)]
    private static partial Regex MonthYearPattern();

    /// <summary>
    /// 'periode' or 'loonperiode' followed by a number from 1 to 13.
    /// </summary>
    [GeneratedRegex(@"\b(?:loon)?periode (?:0?[1-9]|1[0-3])\b", RegexOptions.None, 1000)]
    private static partial Regex PayPeriodPattern();

    /// <summary>
    /// The loonheffingskorting table on an annual statement: whether the credit was applied, and an
    /// optional code and amount.
    /// </summary>
    [GeneratedRegex(@"(?im)loonheffingskorting[^\n]*\n(?:[^\n]*\n){0,2}?[ \t]*\d{4}[ \t]+\d{4}[ \t]+(?<k>[01])[ \t]+\d{2}-\d{2}-\d{4}(?:[ \t]+(?<c>\d{2})[ \t]+(?<a>\d[\d.,]*))?")]
    private static partial Regex TaxCreditTable();

    /// <summary>
    /// The first non-empty line as issuer, when it reads like a name rather than a heading.
    /// </summary>
    private static string? FirstLineIssuer(string text)
    {
        // The first non-empty trimmed line is the only candidate.
        var head = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
        // It must be at most 60 characters, hold at least four letters and no digits, and contain
        // none of the heading words in the pattern. Otherwise the result is null.
        return head is { Length: <= 60 } && head.Count(char.IsLetter) >= 4 && !head.Any(char.IsAsciiDigit) &&
                       !Regex.IsMatch(head, "(?i)jaaropga|loon|pagina|vertrouwelijk", RegexOptions.None, TimeSpan.FromSeconds(1))
            ? head
            : null;
    }

    /// <summary>
    /// Eight digits in pairs, optionally split by one space or dot, not inside a longer number.
    /// Used to find the own KvK number on an invoice.
    /// </summary>
    [GeneratedRegex(@"(?<![\d.])\d{2}[ .]?\d{2}[ .]?\d{2}[ .]?\d{2}(?![\d])")]
    private static partial Regex EightDigitPattern();

    /// <summary>
    /// Whether a text holds a machine-readable zone.
    /// </summary>
    public static bool HasMrz(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // MrzReader is given the current UTC year, and a full read decides at once.
        if (CustomerPortal.Services.Wwft.MrzReader.Read(text, DateTime.UtcNow.Year) is not null)
        {
            return true;
        }

        // Otherwise a single line is enough. With spaces removed and upper-cased, it needs two or
        // more '<' fillers and the first-line shape.
        return text.Split('\n').Select(l => l.Replace(" ", "").Trim().ToUpperInvariant())
            .Any(l => l.Count(c => c == '<') >= 2 && MrzFirstLinePattern().IsMatch(l));
    }

    /// <summary>
    /// One type's word lists. NotInFileName is optional and, when any of its words is in the name,
    /// blocks the whole file match for that rule.
    /// </summary>
    private sealed record Rule(string Type, string[] Strong, string[] Weak, string[] FileWords, string[] Against,
        string[] ItemKeys, string[]? NotInFileName = null);

    /// <summary>
    /// A rule with its phrase lists prepared once. File words stay on Rule and are matched against
    /// FileNameWords directly.
    /// </summary>
    private sealed record Compiled(Rule Rule, (string Phrase, string Norm, string Comp)[] Strong,
        (string Phrase, string Norm, string Comp)[] Weak, (string Phrase, string Norm, string Comp)[] Against);

    /// <summary>
    /// One rule's outcome for one document. Score is what ranks. TextScore is the text part before
    /// the file bonus, cap and floor. Strong counts strong hits including the MRZ and old-layout
    /// bonuses. FileStrength matters only in ByFileNameOnly.
    /// </summary>
    private sealed record Scored(Compiled Rule, int Score, int TextScore, int Strong, string? File, int FileStrength,
        List<string> Reasons)
    {
        /// <summary>
        /// Shortcut to the rule's type key, used throughout Detect's comparisons.
        /// </summary>
        public string Type => Rule.Rule.Type;
    }

    /// <summary>
    /// The words of a file name, normalized, compacted and with diacritics folded.
    /// </summary>
    private sealed class FileNameWords
    {
        /// <summary>
        /// The original name with diacritics removed and case kept, for IsToken's case tests.
        /// </summary>
        private readonly string _folded;
        /// <summary>
        /// The normalized name padded with spaces, for whole-phrase checks.
        /// </summary>
        private readonly string _spaced;
        /// <summary>
        /// Each normalized word once, for exact word hits.
        /// </summary>
        private readonly HashSet<string> _words;
        /// <summary>
        /// The normalized name without spaces, for glued matches of long words and phrases.
        /// </summary>
        private readonly string _compact;

        public FileNameWords(string? fileName)
        {
            // Only the stem counts, so the extension never matches, and a null name becomes empty.
            var stem = Path.GetFileNameWithoutExtension(fileName ?? "");
            // Underscores and remaining dots become spaces, so 'Jaaropgave_2023' splits into two
            // words.
            Normalized = DocumentClassifier.Normalize(stem.Replace('_', ' ').Replace('.', ' '));
            _spaced = " " + Normalized + " ";
            _words = Normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
            _compact = Normalized.Replace(" ", "");
            var folded = new StringBuilder(stem.Length);
            // Decomposing to FormD splits accented letters into a base letter and a mark. Dropping
            // the marks leaves the base letters.
            foreach (var c in stem.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    folded.Append(c);
                }
            }
            _folded = folded.ToString();
        }

        /// <summary>
        /// Detect also passes this to DetectPeriod and InvoiceDirection.
        /// </summary>
        public string Normalized { get; }

        /// <summary>
        /// Example: 'IDkaart.pdf' holds 'id' as a token, while 'Provident.pdf' does not.
        /// </summary>
        public bool Has(string word)
        {
            if (_words.Contains(word))
            {
                return true;
            }

            // Words under six characters need token boundaries in the original-case name. Longer
            // ones may sit glued inside it, so 'loonstrook' is found in 'mijnloonstrookjan'.
            return word.Length < 6 ? IsToken(_folded, word) : _compact.Contains(word, StringComparison.Ordinal);
        }

        /// <summary>
        /// Same rule as Found: whole words, or a glued match for compact forms of nine or more
        /// characters.
        /// </summary>
        public bool HasPhrase(string norm, string compact) =>
            _spaced.Contains(" " + norm + " ", StringComparison.Ordinal) ||
            (compact.Length >= 9 && _compact.Contains(compact, StringComparison.Ordinal));

        /// <summary>
        /// Whether a short word stands on its own in a name: between non-letters, at a case change,
        /// or written in capitals.
        /// </summary>
        public static bool IsToken(string name, string word)
        {
            // Every occurrence is tried, ignoring case, until one stands on its own.
            for (var at = name.IndexOf(word, StringComparison.OrdinalIgnoreCase); at >= 0;
                 at = name.IndexOf(word, at + 1, StringComparison.OrdinalIgnoreCase))
            {
                var end = at + word.Length;
                // True when every letter of the occurrence is upper case.
                var capitals = name.AsSpan(at, word.Length).ToString().All(c => !char.IsLetter(c) || char.IsUpper(c));
                // An occurrence starts a token at the beginning, after a non-letter, or at a
                // lower-to-upper case change, as in 'ScanID'.
                var starts = at == 0 || !char.IsLetter(name[at - 1]) || (char.IsUpper(name[at]) && char.IsLower(name[at - 1]));
                bool ends;
                // The occurrence runs into a following letter when that letter is lower case, or
                // when it is upper case and continues an all-capitals run.
                if (end != name.Length && char.IsLetter(name[end]) &&
                    (!char.IsUpper(name[end]) ||
                     (!char.IsLower(name[end - 1]) && (end + 1 >= name.Length || !char.IsLower(name[end + 1])))))
                {
                    // Running on is allowed only for capitals followed by lower case: 'IDkaart'
                    // gives a token, but 'Idkaart' and 'IDKAART' do not.
                    ends = capitals && char.IsLower(name[end]);
                }
                else
                {
                    // Otherwise the occurrence ends cleanly. This includes a capitals run followed
                    // by a capitalized word, as in 'IDKaart'.
                    ends = true;
                }

                if (starts && ends)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
