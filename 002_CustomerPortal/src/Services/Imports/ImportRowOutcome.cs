namespace CustomerPortal.Services.Imports;

/// <summary>
/// What the import does with one row of the file: the action, the company it concerns, the
/// changes it makes and what stops or troubles it. Kept in the plan and the result as JSON.
/// </summary>
public sealed class ImportRowOutcome
{
    /// <summary>The row's number in the sheet, counted from 1.</summary>
    public int Row { get; set; }

    public ImportAction Action { get; set; }

    public Guid? CustomerId { get; set; }

    public string? Name { get; set; }

    public List<string> Changes { get; set; } = new();

    public List<string> Errors { get; set; } = new();

    public List<string> Warnings { get; set; } = new();

    /// <summary>The row's cells, kept for a row in error so the error CSV can repeat it.</summary>
    public string[]? Cells { get; set; }

    /// <summary>Why the new company's SharePoint folder could not be made, if it could not.</summary>
    public string? FolderProblem { get; set; }
}
