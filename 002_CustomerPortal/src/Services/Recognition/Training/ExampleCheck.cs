namespace CustomerPortal.Services.Recognition.Training;

/// <summary>
/// Staff's verdict on one example, against the variant as the training view had it open. <c>Ok</c> meant the
/// extraction matched; <c>Wrong</c> names the fields that didn't. <c>Regression</c> is true when the variant judged
/// the example as harshly as its worst and free text alone is blamed. <c>Differences</c>, when present, is the
/// structured per-key difference against the canonical answer — used for board-member list examples, where the
/// "which fields were wrong" question does not apply.
/// </summary>
public sealed record ExampleCheck(
    Guid Id,
    string FileName,
    string Kind,
    Guid? VariantId,
    bool Ok,
    bool Regression,
    IReadOnlyList<string> Wrong,
    IReadOnlyList<EntityDifference>? Differences = null);

/// <summary>One row found in a source document for the board-member list canonical answer, staff's edit applied.</summary>
public sealed class FoundRow
{
    /// <summary>The verdict for this row. A row staff left as-is stays true; one staff crossed out is false.</summary>
    public bool Keep { get; set; } = true;
    /// <summary>The name the original extractor claimed for this row.</summary>
    public string? Name { get; set; }

    /// <summary>The birth date the original extractor claimed for this row.</summary>
    public string? BirthDate { get; set; }

    /// <summary>The function the original extractor claimed for this row.</summary>
    public string? Function { get; set; }

    /// <summary>The authority (signing mode) the original extractor claimed for this row.</summary>
    public string? Authority { get; set; }

    /// <summary>The firm number the original extractor claimed for this row.</summary>
    public string? Number { get; set; }

    /// <summary>The firm name the original extractor claimed for this row.</summary>
    public string? TradeName { get; set; }

    /// <summary>The address the original extractor claimed for this row.</summary>
    public string? Address { get; set; }

    /// <summary>The source split the original extractor reported for this row.</summary>
    public string? Source { get; set; }
}
