/*
 * Provides the catalogue of document numbers: a fixed default set, a per-instance cached read of
 * the stored rows, per-customer counts, and alphabetical renumbering. GetAsync loads the rows once
 * and keeps them in the loaded field; CountsAsync builds on that cache.
 * RenumberAlphabeticallyAsync rebuilds the numbers from AlphabeticalPlan and calls Reset so the
 * next read sees them. RenumberPreviewAsync runs the same plan without saving anything.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Lists;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Documents;

public class DocumentNumbering
{
    /// <summary>
    /// Every default row gets this one fixed timestamp instead of the current time, so building
    /// Defaults twice gives identical rows.
    /// </summary>
    private static readonly DateTimeOffset Seeded = new(2026, 10, 13, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each entry passes an id and a display number separately, so a row keeps its Guid even when
    /// its number differs. The entries with a null type name their category explicitly.
    /// </summary>
    public static readonly DocumentNumber[] Defaults =
    [
        Seed(6, 1, "Aangifte inkomstenbelasting", "Income tax return", "income-tax-return"),
        Seed(7, 2, "Aanslag inkomstenbelasting", "Income tax assessment", "income-tax-assessment"),
        Seed(17, 3, "Arbeidscontract", "Employment contract", "employment-contract"),
        Seed(2, 4, "Bankafschriften", "Bank statements", "bank-statement"),
        Seed(27, 5, "Bedrijfsrekening", "Business account", null, "business-bank"),
        Seed(18, 6, "Beleggingsoverzicht", "Investment overview", "investment-statement"),
        Seed(9, 7, "Btw-aangifte", "VAT return", "vat-return"),
        Seed(25, 8, "Facturen", "Invoices", "invoice"),
        Seed(30, 9, "Financieel jaaroverzicht", "Financial annual overview", "financial-annual-overview"),
        Seed(20, 10, "Giften", "Gifts", "gift"),
        Seed(14, 11, "Huurcontract", "Rental agreement", "rental-contract"),
        Seed(4, 12, "Identiteitsbewijs", "Identity document", "id-document"),
        Seed(23, 13, "Inkoopfacturen", "Purchase invoices", "purchase-invoice"),
        Seed(1, 14, "Jaaropgaaf", "Annual income statement", "annual-statement"),
        Seed(11, 15, "Jaaropgaaf hypotheek", "Mortgage annual statement", "mortgage-statement"),
        Seed(29, 16, "Jaaropgaven", "Annual overviews of banks and investments", null, "annual-overviews"),
        Seed(22, 17, "Jaarrekening", "Annual accounts", "annual-accounts"),
        Seed(3, 18, "KvK-inschrijving", "Chamber of Commerce registration", "kvk-extract"),
        Seed(12, 19, "Leningen en schulden", "Loans and debts", "loan-statement"),
        Seed(19, 20, "Lijfrente", "Annuity", "annuity-statement"),
        Seed(5, 21, "Loonstroken", "Payslips", "payslip"),
        Seed(13, 22, "Notarisafrekening", "Notary's settlement", "notary-settlement"),
        Seed(16, 23, "Pensioenoverzicht", "Pension overview", "pension-overview"),
        Seed(31, 24, "Register van aandeelhouders", "Register of shareholders", "shareholder-register"),
        Seed(33, 25, "Statuten", "Articles of association", "articles"),
        Seed(21, 26, "Toeslagen en uitkeringen", "Allowances and benefits", "allowance"),
        Seed(32, 27, "UBO-uittreksel", "UBO register extract", "ubo-extract"),
        Seed(28, 28, "Vennootschapsbelasting", "Corporate income tax", "corporate-tax"),
        Seed(24, 29, "Verkoopfacturen", "Sales invoices", "sales-invoice"),
        Seed(26, 30, "Verzekeringspolis", "Insurance policy", "insurance-policy"),
        Seed(8, 31, "Voorlopige aanslag", "Provisional assessment", "provisional-assessment"),
        Seed(10, 32, "WOZ-beschikking", "WOZ decision", "woz"),
        Seed(15, 33, "Zorgkosten", "Healthcare costs", "healthcare"),
    ];

    /// <summary>
    /// Uses the display number as the id as well.
    /// </summary>
    private static DocumentNumber Seed(int number, string name, string nameEn, string? type, string? category = null) =>
        Seed(number, number, name, nameEn, type, category);

    /// <summary>
    /// The id is zero-padded into the last Guid group, so id 6 gives a last group of 000000000006.
    /// A category passed in wins; otherwise it is derived from the type.
    /// </summary>
    private static DocumentNumber Seed(int id, int number, string name, string nameEn, string? type, string? category = null) => new()
    {
        Id = new Guid($"d0c00000-0000-4000-8000-{id:000000000000}"),
        Number = number,
        Name = name,
        NameEn = nameEn,
        DocumentType = type,
        Category = category ?? DocumentCategories.ForDocumentType(type),
        Active = true,
        UpdatedAt = Seeded,
    };

    private readonly AppDbContext db;
    /// <summary>
    /// Holds the rows from the first GetAsync call until Reset clears it. It belongs to this
    /// instance only.
    /// </summary>
    private DocumentNumberList? loaded;

    public DocumentNumbering(AppDbContext db) => this.db = db;

    /// <summary>Eén query; daarna uit het geheugen tot Reset.</summary>
    public async Task<DocumentNumberList> GetAsync(CancellationToken ct = default) =>
        loaded ??= new(await db.DocumentNumbers.AsNoTracking().ToListAsync(ct));

    /// <summary>Per klant per HERKEND TYPE én per CATEGORIE.</summary>
    public async Task<List<NumberCount>> CountsAsync(Guid customerId, CancellationToken ct = default)
    {
        // The active numbers decide below which key each recognised type is counted under.
        DocumentNumberList numbers = await GetAsync(ct);

        // The GroupJoin followed by SelectMany with DefaultIfEmpty acts as a left join. A
        // recognition without an upload still counts, with a null category and Manual false. The
        // Agrees filter and the grouping run in memory after ToListAsync.
        Dictionary<string, int> byType = (await db.DocumentRecognitions.AsNoTracking()
                .Where(r => r.CustomerId == customerId
                    && r.Status == RecognitionStatus.Done
                    && r.DocumentType != null)
                .GroupJoin(db.Uploads.AsNoTracking(), r => r.UploadId, u => u.Id, (r, uploads) => new { r, uploads })
                .SelectMany(x => x.uploads.DefaultIfEmpty(),
                    (x, u) => new { Type = x.r.DocumentType, Category = u == null ? null : u.Category, Manual = u != null && u.CategoryManual })
                .ToListAsync(ct))
            .Where(r => DocumentCategories.Agrees(r.Type!, r.Category, r.Manual))
            .GroupBy(r => numbers.Active.Any(n => n.DocumentType == r.Type)
                ? r.Type!
                : DocumentNumberList.Family(r.Type!) ?? r.Type!)
            .ToDictionary(g => g.Key, g => g.Count());

        // Counts this customer's uploads per category, skipping uploads without one.
        Dictionary<string, int> byCategory = await db.Uploads.AsNoTracking()
            .Where(u => u.CustomerId == customerId && u.Category != null)
            .GroupBy(u => u.Category!)
            .Select(g => new { key = g.Key, count = g.Count() })
            .ToDictionaryAsync(g => g.key, g => g.count, ct);

        // Gives one row per active number. A number with a type uses the type counts; a number
        // without one uses the category counts. A missing key counts as 0.
        return numbers.Active
            .Select(n => n.DocumentType != null
                ? new NumberCount(n, byType.GetValueOrDefault(n.DocumentType), Type: n.DocumentType)
                : new NumberCount(n, byCategory.GetValueOrDefault(n.Category ?? ""), Category: n.Category))
            .ToList();
    }

    /// <summary>
    /// Call this after any change to the numbers so that the next GetAsync queries again.
    /// </summary>
    public void Reset() => loaded = null;

    // ----------------- Nummering -----------------

    public async Task<IReadOnlyList<RenumberRow>> RenumberPreviewAsync(CancellationToken ct = default) =>
        AlphabeticalPlan(await db.DocumentNumbers.AsNoTracking().ToListAsync(ct));

    /// <summary>Inactief achteraan; binnen de groepen alfabetisch op naam.</summary>
    public static IReadOnlyList<RenumberRow> AlphabeticalPlan(IEnumerable<DocumentNumber> numbers)
    {
        // Sorting by the current number first fixes the input order that is handed to the
        // alphabetical sort.
        List<DocumentNumber> ordered = [.. numbers.OrderBy(n => n.Number)];
        // Names are compared by Dutch (nl-NL) rules.
        var culture = System.Globalization.CultureInfo.GetCultureInfo("nl-NL");
        // New numbers run from 1 without gaps. Inactive rows follow the active ones, so with three
        // active rows and one inactive row the inactive one gets 4.
        return DisplayOrder.Alphabetical(ordered.Where(n => n.Active), n => n.Name, culture: culture)
            .Concat(DisplayOrder.Alphabetical(ordered.Where(n => !n.Active), n => n.Name, culture: culture))
            .Select((n, i) => new RenumberRow(n.Id, n.Name, n.Active, n.Number, i + 1))
            .ToList();
    }

    /// <summary>
    /// Eén transactie: eerst de gewijzigde nummers negatief zetten om de unieke index te ontwijken, opslaan,
    /// daarna de echte nummers samen met de audit opslaan en committen.
    /// </summary>
    public async Task<int> RenumberAlphabeticallyAsync(AuditLog audit, DateTimeOffset now, CancellationToken ct = default)
    {
        // Both saves below share this transaction. If the method returns before CommitAsync,
        // disposing it commits nothing.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // These rows are tracked, so the number changes below are written by SaveChangesAsync.
        List<DocumentNumber> all = await db.DocumentNumbers.ToListAsync(ct);
        IReadOnlyList<RenumberRow> plan = AlphabeticalPlan(all);
        List<RenumberRow> changed = plan.Where(p => p.From != p.To).ToList();
        // Nothing is written and no audit entry is made.
        if (changed.Count == 0) return 0; // al alfabetisch: geen audit

        Dictionary<Guid, DocumentNumber> byId = all.ToDictionary(n => n.Id);

        // The targets are unique, so their negatives are too, and none of them clashes with a
        // positive number. Swapping 1 and 2 first stores -2 and -1, then 2 and 1.
        foreach (RenumberRow r in changed) byId[r.Id].Number = -r.To; // tijdelijk vrijmaken
        // This save has to happen before the final numbers are set, or both steps would end up in
        // one update.
        await db.SaveChangesAsync(ct);

        foreach (RenumberRow r in changed)
        {
            byId[r.Id].Number = r.To;
            // UpdatedAt is set only on the rows that actually changed.
            byId[r.Id].UpdatedAt = now;
        }
        // Records the size of the whole plan but lists only the rows that moved.
        audit.Add("document_numbers.changed", null, "DocumentNumber", null,
            new { mode = "alphabetical", count = plan.Count, changed = changed.Count, plan = changed.Select(p => new { p.Name, p.From, p.To }).ToList() });

        // The final numbers and the audit entry are saved together.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // Clears the cached list, which still holds the old numbers.
        Reset();
        return changed.Count;
    }
}
