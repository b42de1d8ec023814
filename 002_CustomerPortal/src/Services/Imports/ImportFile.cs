namespace CustomerPortal.Services.Imports;

/// <summary>
/// One row of a sheet, its cells kept as the strings read.
/// </summary>
public sealed record ImportRow(int Number, string[] Cells);

/// <summary>One sheet of a parsed file.</summary>
public sealed class ImportSheet
{
    public string Name { get; set; } = "";

    /// <summary>
    /// Rows may differ in length.
    /// </summary>
    public List<ImportRow> Rows { get; set; } = [];

    /// <summary>
    /// Set when a sheet had more rows than were kept.
    /// </summary>
    public bool TooManyRows { get; set; }

    /// <summary>
    /// Derived from the rows, so it is not stored; the widest row sets the count and an empty sheet
    /// gives 0.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int Columns => Rows.Count == 0 ? 0 : Rows.Max(r => r.Cells.Length);
}

public sealed class ImportFile
{
    public string? Encoding { get; set; }

    public string? Delimiter { get; set; }

    public List<ImportSheet> Sheets { get; set; } = [];
}
