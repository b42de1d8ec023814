using CustomerPortal.Data;

namespace CustomerPortal.Services.Tax;

/// <summary>
/// The partner's income from work and the figures the overview needs from the partner's side.
/// </summary>
public sealed record PartnerIncome(IReadOnlyList<TaxRow> Work, decimal WorkIncome, decimal Wages,
    decimal WageTax, decimal Other, decimal OwnBank, decimal ExtraJoint,
    Guid? CustomerId)
{
    /// <summary>
    /// WorkIncome sums fiscal wage over all work rows, while Wages leaves out rows noted as
    /// "benefit"; with a 30,000 wage row and a 2,000 benefit row, WorkIncome is 32,000 and Wages is
    /// 30,000.
    /// </summary>
    public static PartnerIncome Of(IReadOnlyList<TaxRow> work, decimal other,
        decimal ownBank, decimal extraJoint, Guid? customerId) =>
        new(work, work.Sum(r => r.Amount("fiscal-wage")),
            work.Where(r => r.Note != "benefit").Sum(r => r.Amount("fiscal-wage")),
            work.Sum(r => r.Amount("wage-tax")), other, ownBank, extraJoint, customerId);

    public IReadOnlyList<string> Companies { get; init; } = [];

    /// <summary>Other labour income; null if it could not be determined.</summary>
    public decimal? LabourOther { get; init; }

    /// <summary>
    /// All other net income from work, which the standard asks as its own row.
    /// </summary>
    public decimal OtherWork { get; init; }

    /// <summary>Results that could not be found for the partner.</summary>
    public IReadOnlyList<string> MissingResults { get; init; } = [];

    /// <summary>
    /// HasData counts a partner with no work rows as having data when any other, own-bank or
    /// extra-joint figure is non-zero, including a negative one.
    /// </summary>
    public bool HasData =>
        Work.Count > 0 || Other != 0 || OwnBank != 0 || ExtraJoint != 0;
}

/// <summary>
/// A remark about the reading, identified by a code with its arguments.
/// </summary>
public sealed record TaxSignal(string Code, params object[] Args);

/// <summary>
/// Everything the tax overview shows for one year.
/// </summary>
public sealed class TaxOverviewModel
{
    public int Year { get; init; }
    public IReadOnlyList<int> Years { get; init; } = [];

    /// <summary>The threshold basis in force for that year.</summary>
    public TaxYearRates Rates { get; init; } = null!;

    /// <summary>
    /// The calculation rules the register resolved for this matter.
    /// </summary>
    public ResolvedTaxRules Rules { get; set; } = ResolvedTaxRules.None;

    public IReadOnlyList<int> RuleYears { get; set; } = [];

    public IReadOnlyList<TaxRow> Rows { get; init; } = [];
    public IReadOnlyList<TaxSource> Excluded { get; init; } = [];
    /// <summary>Two sources carrying the same statement.</summary>
    public IReadOnlyList<TaxDuplicate> Duplicates { get; set; } = [];

    /// <summary>
    /// Source id to exclusion id.
    /// </summary>
    public IReadOnlyDictionary<Guid, Guid> ExcludeEntries { get; init; } =
        new Dictionary<Guid, Guid>();

    /// <summary>
    /// Remarks about the reading itself.
    /// </summary>
    public IReadOnlyList<TaxSignal> Signals { get; set; } = [];

    public string PartnerName { get; init; } = "";
    public PartnerIncome PartnerIncome { get; init; } = null!;
    public bool SubjectIsClient { get; set; }
    public string? ClientName { get; set; }
    public string? BusinessName { get; set; }
    public BirthDateProposal? ClientBirthDate { get; set; }
    public IReadOnlyList<BirthDateProposal> ChildBirthDates { get; set; } = [];

    public int Rereading { get; set; }

    public HomeResult? Home { get; init; }
    public Box3Result? Box3 { get; init; }
    public decimal WorkIncome { get; init; }
    public decimal WageTax { get; init; }
    public decimal Deductions { get; init; }
    public decimal Box1Income { get; init; }
    public decimal? CareThreshold { get; init; }
    public decimal? GiftsThreshold { get; init; }
    public Guid? IncomeTaxTemplateId { get; init; }
    public TaxEstimate? Estimate { get; set; }
    public AllowanceCheck? Allowances { get; set; }

    /// <summary>What the client is, which decides whether a result is expected.</summary>
    public LegalForm LegalForm { get; set; }

    /// <summary>
    /// The final profit and where the collection found it.
    /// </summary>
    public BusinessResult? Result { get; set; }
    public IReadOnlyList<EntrepreneurIncome> Partners { get; set; } = [];
    public EntrepreneurIncome? Entrepreneur { get; set; }
    public IReadOnlyList<string> ProfitCompanies { get; set; } = [];

    /// <summary>
    /// Results the overview has no figure for.
    /// </summary>
    public IReadOnlyList<string> MissingResults { get; set; } = [];

    public VpbEstimate? Vpb { get; set; }

    /// <summary>Whether the client's legal form is expected to have a result.</summary>
    public bool ResultExpected =>
        BusinessResults.IsIncomeTax(LegalForm) || BusinessResults.IsCorporate(LegalForm);
    public IReadOnlyDictionary<string, TaxHolding> Holdings { get; init; } = new Dictionary<string, TaxHolding>();
    public Box3Couple? Couple { get; init; }
    public IReadOnlyList<MinorChildAssets> MinorChildren { get; init; } = [];
    /// <summary>
    /// Holdings is keyed by account, so a bank row without an account or with an account missing
    /// from Holdings is never a business row.
    /// </summary>
    public IEnumerable<TaxRow> BusinessRows =>
        In("box3-bank").Where(r => HoldingOf(r)?.Holding == AccountHolding.Business);

    public TaxHolding? HoldingOf(TaxRow row) =>
        row.Account is not null && Holdings.TryGetValue(row.Account, out var holding)
            ? holding : null;

    public IEnumerable<TaxRow> In(string section) => Rows.Where(r => r.Section == section);

    /// <summary>
    /// Bank balances at 1 January, each with the client's share of it and the
    /// amount that share comes to. A minor child's account is hidden and counts
    /// for nothing here.
    /// </summary>
    public IReadOnlyList<TaxBankPart> BankParts =>
        In("box3-bank").Select(r =>
        {
            var holding = HoldingOf(r);
            var hidden = holding?.Holding == AccountHolding.MinorChild;
            // A hidden minor child's account gets share 0, so it also drops out of BankUnknown,
            // which counts only rows with a positive share.
            var share = hidden ? 0 : TaxOverviewService.OwnPart(holding);
            var balance = r.Figure("jan1")?.Amount;
            // The amount stays null both when the 1 January balance is missing and when the
            // account is hidden, so a missing balance is never shown as zero.
            return new TaxBankPart(r, holding, balance, share,
                balance is { } b && !hidden ? TaxCalculator.Round(b * share) : null,
                hidden);
        }).ToList();

    /// <summary>
    /// What each minor child of the client's keeps at the bank, worked out
    /// from the child's balance and the client's share of it.
    /// </summary>
    public IReadOnlyList<TaxBankChildPart> BankChildParts =>
        MinorChildren.Where(c => c.Bank != 0)
            .Select(c => new TaxBankChildPart(c, TaxCalculator.Round(c.Bank * c.ClientShare)))
            .ToList();

    /// <summary>
    /// Bank rows that count towards the client but have no balance at 1 January.
    /// </summary>
    public int BankUnknown => BankParts.Count(p => p.Balance is null && p.Share > 0);

    /// <summary>
    /// This counts rows, not missing figures: a row listing the same key twice in MissingList
    /// counts once.
    /// </summary>
    public int Unknown(string section, string key) =>
        In(section).Count(r => r.MissingList.Any(m => m.Key == key));

    /// <summary>How many rows carry a figure for the key, so that a move does not silently move nothing.</summary>
    public int Known(string section, string key) => In(section).Count(r => r.Figure(key) is not null);

    /// <summary>
    /// Sum uses Amount, which is read here as giving a number for every row, so rows without a
    /// figure cannot be told apart from zero by the sum alone; Known and Unknown exist for that.
    /// </summary>
    public decimal Sum(string section, string key) => In(section).Sum(r => r.Amount(key));

    /// <summary>
    /// This looks only at the rows read, so a model with only a partner, holdings or minor children
    /// still has no data here.
    /// </summary>
    public bool HasData => Rows.Count > 0;

}

/// <summary>
/// One customer's declaration data, in the same shape whether it is the subject's
/// year or the partner's.
/// </summary>
public sealed record TaxTab(Guid CustomerId, TaxOverviewModel Overview)
{
    public IReadOnlyList<OtherEmployerStatement> OtherStatements { get; init; } = [];
    public IReadOnlyList<StatementPerson> StatementPersons { get; init; } = [];
}
