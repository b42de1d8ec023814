namespace CustomerPortal.Services.Tax;

using CustomerPortal.Data;

/// <summary>
/// One printed line on a tax return, with its figures kept apart from the label.
/// `Section` is the part of the form the line sits under; `Account` is set only on a
/// report that combines several accounts, where it marks whose line it is.
/// </summary>
public sealed record TaxRow(
    string Section,
    string Label,
    TaxSource Source,
    IReadOnlyList<TaxFigure> Figures,
    Guid? ManualEntryId = null,
    string? Note = null,
    IReadOnlyList<TaxMissing>? Missing = null,
    IReadOnlyList<KeyValuePair<string, string>>? Info = null,
    TaxBasis? Basis = null)
{
    /// <summary>The reasons a value was absent; empty when none were recorded.</summary>
    public IReadOnlyList<TaxMissing> MissingList => Missing ?? [];

    /// <summary>Account facts shown beside the line; empty when none were recorded.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> InfoList => Info ?? [];

    /// <summary>Which account holds this line, set only on a report that combines
    /// several accounts.</summary>
    public string? Account { get; init; }

    /// <summary>The figure recorded under <paramref name="key"/>, or null when this row
    /// carries none.</summary>
    public TaxFigure? Figure(string key) =>
        Figures.FirstOrDefault(f => f.Key == key);

    /// <summary>The named figure's amount, 0 when this row does not carry it.</summary>
    public decimal Amount(string key) => Figure(key)?.Amount ?? 0m;
}

/// <summary>
/// One person a joint account could be apportioned to, with the share each figure on the
/// account takes to that person. `Chosen` marks the person the shares were applied for.
/// `Child` is set when the account is one a child holds in their own name.
/// </summary>
public sealed record TaxHolding(
    string Account,
    AccountHolding Holding,
    decimal Share,
    string CoHolder,
    string Detected,
    bool Chosen,
    string? Business = null,
    string? Child = null)
{
    /// <summary>The person naming the account on the other end of <see cref="Child"/>.</summary>
    public string? Holder { get; init; }

    /// <summary>Whether the co-holder was taken from the figure's own named source.</summary>
    public bool FromName { get; init; }
}
