using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// Where the bulk intake (§42) puts each recognized type, editable under Settings > Intake.
///
/// Stored as one Setting row per key (like the security thresholds) so the change can be audited.
/// The two sets are disjoint (SaveAsync keeps them so); a type in neither set goes to Other.
/// </summary>
public class BulkIntakeSettings
{
    /// <summary>The largest ZIP we will accept, in gigabytes.</summary>
    public const int DefaultMaxZipGigabytes = 10;

    /// <summary>
    /// The most files that may be read from the ZIP at once.
    /// </summary>
    public const int MaxParallelReads = 64;

    /// <summary>
    /// The largest ZIP we accept, in gigabytes.
    ///
    /// A year wraps in one zip: bank statements alone are tens of MB each, so a startup's whole year
    /// can pass a gigabyte. Stored as Setting row "BulkIntake:MaxZipGigabytes".
    /// </summary>
    [Range(1, 50)]
    [Display(Name = "Largest ZIP for a bulk intake (GB)")]
    public int MaxZipGigabytes { get; set; } = DefaultMaxZipGigabytes;

    /// <summary>
    /// Disjoint from NotNeededTypes once saved; a type in both is read as Important, since
    /// BucketFor tests this set first.
    /// </summary>
    public HashSet<string> ImportantTypes { get; set; } = [.. DefaultImportant];
    /// <summary>
    /// Holds only types not already in ImportantTypes after SaveAsync; a type in neither set still
    /// has a bucket through BucketFor.
    /// </summary>
    public HashSet<string> NotNeededTypes { get; set; } = [.. DefaultNotNeeded];

    /// <summary>
    /// Which bucket employee annual statements are sorted into. Stored as Setting row
    /// "BulkIntake:EmployeeAnnualStatements".
    /// </summary>
    public BulkBucket EmployeeAnnualStatementBucket { get; set; }

    /// <summary>The rule of the zip-bomb check, in bytes (see BulkIntakeStorage.NeededBytes).</summary>
    public long MaxZipBytes => MaxZipGigabytes * 1024L * 1024 * 1024;

    /// <summary>
    /// How many files are read at once, null for the default: half the cores, so a big upload does
    /// not take the whole server.
    /// </summary>
    [Range(1, MaxParallelReads)]
    [Display(Name = "Files read at the same time")]
    public int? ParallelReads { get; set; }

    /// <summary>
    /// Integer division: 1 core gives 0, lifted to 1; 8 cores give 4.
    /// </summary>
    public static int DefaultParallelReads => Math.Max(1, Environment.ProcessorCount / 2);

    /// <summary>
    /// A stored value outside 1..MaxParallelReads, or null, falls back to the default instead of
    /// failing, so a bad row cannot stop intakes.
    /// </summary>
    public int EffectiveParallelReads =>
        ParallelReads is int n && n >= 1 && n <= MaxParallelReads ? n : DefaultParallelReads;

    /// <summary>
    /// The types sorted as Important out of the box.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultImportant =
    [
        "kvk-extract",
        "annual-statement",
        "bank-statement",
        "financial-annual-overview",
        "woz",
        "income-tax-return",
        "income-tax-assessment",
        "provisional-assessment",
        "id-document",
        "corporate-tax",
        "annual-accounts",
        "vat-return",
        "mortgage-statement",
        "investment-statement",
        "loan-statement",
        "pension-overview",
        "annuity-statement",
        "notary-settlement",
        "rental-contract",
        "shareholder-register",
        "ubo-extract",
        "articles",
    ];

    /// <summary>
    /// The types sorted as Not needed out of the box.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultNotNeeded =
    [
        "purchase-invoice",
        "sales-invoice",
        "invoice",
        "payslip",
    ];

    /// <summary>
    /// Where a recognized type goes. A type in neither list follows another type where it has one:
    /// the financial annual overview follows bank-statement, the company records (shareholder
    /// register, UBO extract, articles) follow kvk-extract; every other type is Other.
    /// </summary>
    public BulkBucket BucketFor(string type) =>
        ImportantTypes.Contains(type) ? BulkBucket.Important
        : NotNeededTypes.Contains(type) ? BulkBucket.NotNeeded
        : type == "financial-annual-overview" ? BucketFor("bank-statement")
        : type == "shareholder-register" || type == "ubo-extract"
            || type == "articles"
            ? BucketFor("kvk-extract")
        : BulkBucket.Doubt;
}
