using System.Globalization;
using CustomerPortal.Services.Recognition;

namespace CustomerPortal.Services.Documents;

/// <summary>
/// The fixed set of folders a document can live in. A document is put in one by its code,
/// which stays the same when the folder is renamed — so names don't have to.
/// </summary>
public static class DocumentCategories
{
    /// <summary>
    /// These codes are the stable keys that stored documents and request items carry; changing a
    /// value here strands everything already filed under the old one, unlike changing a Folder name
    /// in All.
    /// </summary>
    public const string Identity = "identity";
    public const string KvkWwft = "kvk-wwft";
    public const string Bank = "bank";
    public const string BusinessBank = "business-bank";
    public const string Tax = "tax";
    public const string Payroll = "payroll";
    public const string Payslips = "payslips";
    public const string AnnualOverviews = "annual-overviews";
    public const string Healthcare = "healthcare";
    public const string HomeWoz = "home-woz";
    public const string MortgageLoans = "mortgage-loans";
    public const string Invoices = "invoices";
    public const string AnnualAccounts = "annual-accounts";
    /// <summary>
    /// Other is the fallback for unknown categories in FolderPath and for unmatched request items,
    /// so it must stay in All.
    /// </summary>
    public const string Other = "other";

    /// <summary>Every folder, in the order the portal lists them.</summary>
    public static readonly IReadOnlyList<DocumentCategory> All =
    [
        new(Identity, "Identiteit", "Identity", UsesYear: false),
        new(KvkWwft, "KvK en WWFT", "Chamber of Commerce and WWFT", UsesYear: false),
        new(Bank, "Bank", "Bank", UsesYear: true),
        // A business account's history is not part of a customer's bank year: it is all
        // transactions of one account. It gets its own folder so the two never mix.
        new(BusinessBank, "Bedrijfsrekening", "Business account", UsesYear: true),
        new(AnnualOverviews, "Jaaropgaven", "Annual overviews of banks and investments", UsesYear: true),
        new(Tax, "Belastingen", "Taxes", UsesYear: true),
        new(Payroll, "Loon", "Wages and payroll", UsesYear: true),
        new(Payslips, "Loonstroken", "Payslips", UsesYear: true),
        new(Healthcare, "Zorg", "Healthcare", UsesYear: true),
        new(HomeWoz, "Woning en WOZ", "Home and WOZ", UsesYear: true),
        new(MortgageLoans, "Hypotheek en leningen", "Mortgage and loans", UsesYear: true),
        new(Invoices, "Facturen", "Invoices", UsesYear: true),
        new(AnnualAccounts, "Jaarrekening", "Annual accounts", UsesYear: true),
        new(Other, "Overig", "Other documents", UsesYear: true),
    ];

    /// <summary>
    /// Where a whole family of request items lands, by the first part of the item's key.
    /// </summary>
    private static readonly Dictionary<string, string> KeyPrefixes = new(StringComparer.Ordinal)
    {
        ["identity"] = Identity,
        ["family"] = Identity,
        ["kvk"] = KvkWwft,
        ["engagement"] = KvkWwft,
        ["bank"] = Bank,
        ["business-bank"] = BusinessBank,
        ["assets"] = Bank,
        ["vat"] = Tax,
        ["tax"] = Tax,
        ["payroll"] = Payroll,
        ["income"] = Payroll,
        ["health"] = Healthcare,
        ["sales"] = Invoices,
        ["purchases"] = Invoices,
        ["annual"] = AnnualAccounts,
        ["loans"] = MortgageLoans,
        ["deductions"] = Tax,
        ["rental"] = HomeWoz,
        ["zzp"] = AnnualAccounts,
        ["business"] = AnnualAccounts,
        ["company"] = AnnualAccounts,
        ["contracts"] = Other,
        ["other"] = Other,
        ["allowances"] = Tax,
    };

    /// <summary>
    /// The few items whose folder does not follow from the first part of their key.
    /// </summary>
    private static readonly Dictionary<string, string> Keys = new(StringComparer.Ordinal)
    {
        ["company.ubo-structure"] = KvkWwft,
        ["company.minutes"] = AnnualAccounts,
        ["company.current-account"] = AnnualAccounts,
        ["company.profit-split"] = AnnualAccounts,
        ["assets.bank"] = AnnualOverviews,
        ["assets.debts"] = MortgageLoans,
        ["assets.investments"] = AnnualOverviews,
        ["bank.annual-statements"] = AnnualOverviews,
        ["home.woz"] = HomeWoz,
        ["home.notary-settlement"] = HomeWoz,
        ["home.mortgage-statement"] = MortgageLoans,
        // Rental property is wealth, not a business accounting item.
        ["rental.woz"] = HomeWoz,
        ["rental.contracts"] = HomeWoz,
        ["rental.mortgage"] = MortgageLoans,
        // A b.v. owns its address: WOZ and the woning's own contracts live here, not with
        // the person. Vehicles, equipment, stock and receivables all belong to the company
        // and feed its annual accounts rather than the personal tax return.
        ["business.woz"] = HomeWoz,
        ["business.vehicles"] = AnnualAccounts,
        ["business.investments"] = AnnualAccounts,
        ["business.inventory"] = AnnualAccounts,
        ["business.receivables"] = AnnualAccounts,
        ["business.payables"] = AnnualAccounts,
        ["business.cash"] = AnnualAccounts,
        ["business.costs"] = AnnualAccounts,
        ["deductions.healthcare"] = Healthcare,
        ["income.other"] = Tax,
        ["other.previous-return"] = Tax,
        ["other.provisional-assessments"] = Tax,
    };

    /// <summary>Look up a category by code; <c>null</c> when nothing has that code.</summary>
    public static DocumentCategory? Find(string code)
        => All.FirstOrDefault(c => c.Code == code);

    /// <summary>
    /// Codes are compared ordinally and case-sensitively, so "Bank" is not known while "bank" is.
    /// </summary>
    public static bool IsKnown(string code) => Find(code) is not null;

    /// <summary>
    /// The folder a document of the given detected type belongs with. <c>null</c> when the
    /// type is not recognised — the customer's own word decides unrecognised documents.
    /// </summary>
    public static string? ForDocumentType(string type) => type switch
    {
        DocumentTypes.IdDocument => Identity,
        DocumentTypes.KvkExtract or "ubo-extract" or "shareholder-register" or DocumentTypes.Articles
            => KvkWwft,
        DocumentTypes.BankStatement => Bank,
        DocumentTypes.InvestmentStatement => AnnualOverviews,
        DocumentTypes.FinancialAnnualOverview => AnnualOverviews,
        DocumentTypes.IncomeTaxReturn or DocumentTypes.AnnuityStatement
            or DocumentTypes.IncomeTaxAssessment or DocumentTypes.ProvisionalAssessment
            or DocumentTypes.VatReturn or DocumentTypes.CorporateTax or DocumentTypes.Gift or
            DocumentTypes.Allowance or DocumentTypes.AllowanceDecision or DocumentTypes.AllowanceRecovery
            or DocumentTypes.AllowanceFinal
            => Tax,
        DocumentTypes.Payslip => Payslips,
        DocumentTypes.AnnualStatement or DocumentTypes.PensionOverview or DocumentTypes.EmploymentContract => Payroll,
        "healthcare" => Healthcare,
        DocumentTypes.RentalContract or DocumentTypes.Woz => HomeWoz,
        // A b.v.'s income is usually its own invoices rather than a proper salary.
        "sales-invoice" or DocumentTypes.Invoice or "purchase-invoice" => Invoices,
        DocumentTypes.LoanStatement or DocumentTypes.NotarySettlement or DocumentTypes.MortgageStatement
            => MortgageLoans,
        DocumentTypes.AnnualAccounts => AnnualAccounts,
        // An insurance policy is not accounting: it covers risk, and often our request
        // for insurance as business advice too. It belongs in Other.
        DocumentTypes.InsurancePolicy => Other,
        _ => null,
    };

    /// <summary>
    /// Every folder a document lands in, the main one first. A document is filed once but
    /// read in more than one place: a bank statement is part of the bank year and also
    /// answers for the business account. Empty when the type decides no folder.
    /// </summary>
    public static IReadOnlyList<string> CategoriesOf(string type) => type switch
    {
        // The bank year first; the statement may also be a business account's or an
        // annual overview.
        DocumentTypes.BankStatement => [Bank, BusinessBank, AnnualOverviews],
        // A Financieel Jaaroverzicht (FJO) shows the year from the bank's own perspective:
        // it lists the customer's bank accounts, saving and investment accounts, and their
        // year to time balances. It is filed with the annual overviews first.
        DocumentTypes.FinancialAnnualOverview => [AnnualOverviews, Bank, BusinessBank],
        _ => ForDocumentType(type) is { } category ? [category] : [],
    };

    /// <summary>
    /// Whether a folder may be believed. A manually chosen folder is trusted only while it
    /// agrees with the document, so a mixed pile cannot carry a wrong word onward; the
    /// people reading the portal have relied on it now.
    /// </summary>
    public static bool Agrees(string? type, string? category, bool manual)
    {
        // A folder the system chose itself, or no folder at all, is never second-guessed here;
        // only a manual choice is checked against the type.
        if (!manual || category is null)
            return true;

        // A null type is read as an empty string, which decides no folder, so the manual choice
        // stands.
        var wanted = CategoriesOf(type ?? "");
        // A type that decides no folder leaves the manual choice standing.
        return wanted.Count == 0 || wanted.Contains(category);
    }

    /// <summary>
    /// The folder a document belongs in, from what it is. The text is read rather than
    /// only the type, because a bank page held in a pile arrives as "photo": the banks'
    /// own documents are told apart by content, the rest by the same folder rule the
    /// type already has.
    /// </summary>
    public static string? ForDocument(string? type, string? text, IEnumerable<string>? companyNames = null,
        string? period = null)
    {
        // A business account is recognised by its content, whatever else the pile said.
        if (type == DocumentTypes.BankStatement
            && CustomerPortal.Services.Tax.BusinessAccounts.Detect(text, null, companyNames) is not null)
            return BusinessBank;

        // Only a document with a real period describes a whole year: the bank's own
        // "Jaaroverzicht 2025" does, a statement for one month does not. Without this a
        // monthly statement would file with the annual overviews.
        if (type == DocumentTypes.BankStatement && IsAnnualOverview(text, period))
            return AnnualOverviews;

        // A null type is read as an empty string, which gives null, so an unrecognised document
        // keeps whatever folder the customer chose.
        return ForDocumentType(type ?? "");
    }

    /// <summary>
    /// Whether a bank statement actually describes a whole period. A <paramref name="period"/>
    /// of a single month rules it out; otherwise the bank's own yearly document counts, and
    /// anything else is judged by its words.
    /// </summary>
    public static bool IsAnnualOverview(string? text, string? period = null)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // A period of exactly seven characters with a dash at index 4 is taken as one month, e.g.
        // "2025-09"; a bare year such as "2025" or a null period falls through to the text checks.
        if (period is { Length: 7 } month && month[4] == '-')
            return false; // "2025-09": one month, an ordinary statement

        if (DocumentTypes.IsBankAnnualOverview(text))
            return true;

        // The bank also says it like this: the year listed month by month, and the open
        // and close balances of the year. These words do not appear on a monthly statement.
        var body = " " + DocumentClassifier.Normalize(text) + " ";
        // Each phrase is padded with spaces and the body is padded too, so only whole words match:
        // "jaaroverzicht" inside a longer word does not count, while one at the very start or end
        // still does.
        string[] phrases =
        [
            " jaaroverzicht ", " jaaropgave ", " jaaropgaaf ", " fiscaal overzicht ",
            " saldo per 1 januari ", " saldo op 1 januari ", " saldo per 31 december ",
            " saldo op 31 december ", " stand per 1 januari ",
        ];
        // Matching is ordinal, so it relies on Normalize having already brought the text to the
        // same case and spacing as these phrases.
        return phrases.Any(p => body.Contains(p, StringComparison.Ordinal));
    }


    /// <summary>
    /// The category a request item belongs with. Perfex gives every item a stable key with
    /// the item's family as its first part, so the family decides the folder: the identity
    /// documents are the clearest example — an ID document is Identiteit, always.
    /// <c>null</c> when the key is empty or names no known family.
    /// </summary>
    public static string? ForItemKey(string? key)
    {
        // An empty key gives null, so the caller falls back to the title instead of filing by a
        // family of "".
        if (string.IsNullOrEmpty(key))
            return null;

        // The exact key is tried before its family, so an exception such as "assets.debts" going
        // to MortgageLoans overrides the "assets" family going to Bank.
        if (Keys.TryGetValue(key, out var found))
            return found;

        // The part of the key before the first period names its family; for a family whose
        // items all belong together, that is the whole answer.
        var head = key.IndexOf('.');
        // With no period the whole key is the family, so "vat" and "vat.q1" both land in Tax; a
        // family missing from KeyPrefixes gives null rather than Other.
        return KeyPrefixes.TryGetValue(head < 0 ? key : key[..head], out var byFamily)
            ? byFamily
            : null;
    }

    /// <summary>
    /// The item's key is tried first, then its title, then Other, so a request item is never left
    /// without a folder.
    /// </summary>
    public static string? ForRequestItem(string? key, string? title)
    {
        var fromKey = ForItemKey(key);
        if (fromKey is not null)
            return fromKey;

        // Otherwise the title decides: its words are matched against each document type's
        // title words.
        var words = DocumentClassifier.Normalize(title ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var type in DocumentTypes.All)
        {
            // Title words are checked per type rather than collected in advance, so the loop stops
            // at the first type that matches.
            var typeWords = DocumentTypes.TitleWords(type);
            // The first type in DocumentTypes.All whose title words overlap wins, so the order of
            // that list decides between types that share a word; a type with no title words, or
            // one that decides no folder, is skipped.
            if (typeWords.Count > 0 && words.Any(typeWords.Contains) && ForDocumentType(type) is { } category)
                return category;
        }

        // A request item is always placed somewhere: with no key match and no title match it goes
        // to Other rather than null.
        return Other;
    }

    /// <summary>
    /// Where a category's documents live: its year folder when it has one and a year is
    /// supplied, otherwise just the folder. Unknown categories go to Overig.
    /// </summary>
    public static string[] FolderPath(string category, int? year)
    {
        // An unknown code falls back to Other's folder; Other is in All, so the null-forgiving
        // lookup always finds it.
        var sub = Find(category) ?? Find(Other)!;
        // The year is only used when it lies between 1901 and 2999, so a zero, negative or garbled
        // year files the document in the plain folder instead of a nonsense subfolder; e.g.
        // ("bank", 2024) gives ["Bank", "2024"], ("identity", 2024) gives ["Identiteit"].
        return sub.UsesYear && year is > 1900 and < 3000
            ? [sub.Folder, year.Value.ToString(CultureInfo.InvariantCulture)]
            : [sub.Folder];
    }
}

/// <summary>One folder a customer's documents live in.</summary>
/// <param name="Code">Stable key, e.g. <c>home-woz</c>; this is what a request item carries.</param>
/// <param name="Folder">The folder's name: shown to the customer, and used on disk.</param>
/// <param name="Label">English name for staff.</param>
/// <param name="UsesYear">Whether its documents are filed per tax year.</param>
public sealed record DocumentCategory(string Code, string Folder, string Label, bool UsesYear);

/// <summary>
/// How many rows a customer's standing on the server consists of, per family of records.
/// </summary>
public sealed record CustomerFileCounts(
    int Uploads, int Recognitions, int TaxEntries, int WwftProposals, int LinkedRequests);

/// <summary>
/// The response to a customer or staff deletion attempt: whether the file was removed, how
/// far the SharePoint copy came with it, and a reason the caller can show.
/// </summary>
public sealed record DeletionResult(bool Ok, string? FileName, SharePointRemoval SharePoint,
    string? Error = null, string? Detail = null)
{
    /// <summary>
    /// A failed deletion reports the SharePoint copy as NotLinked, so a caller never reads a
    /// failure as a partial SharePoint removal.
    /// </summary>
    public static DeletionResult Fail(string? fileName, string error, string? detail = null)
        => new(false, fileName, SharePointRemoval.NotLinked, error, detail);
}
