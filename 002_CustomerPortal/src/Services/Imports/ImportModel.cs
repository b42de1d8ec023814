using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CustomerPortal.Services.Imports;

/// How the mapping should be matched to the EXISTING data model.
public sealed class ImportMapping
{
    /// The mapped columns: data field name -> worksheet column index (0-based).
    /// Field names match <see cref="ImportCatalog" /> (e.g. "Contact.DisplayName").
    public Dictionary<string, int> Columns { get; set; } = new();

    /// Zero-based worksheet index.
    public int Sheet { get; set; }

    /// The first row is a header row and is skipped.
    public bool HasHeader { get; set; } = true;

    /// Account Managers are not identified in the source: when set, every imported
    /// account is given this AM; when unset they simply aren't assigned.
    public System.Guid? DefaultAccountManagerId { get; set; }

    /// How to decide whether a row is an existing account.
    public ImportMatchBy MatchBy { get; set; }

    /// What to do when the row matches an existing account.
    public ImportExistingMode Existing { get; set; }
}

/// A computed import, shown as the preview and replayed on commit.
public sealed class ImportPlan
{
    /// <summary>
    /// One outcome per row, in the order the preview lists them.
    /// </summary>
    public List<ImportRowOutcome> Rows { get; set; } = new();

    /// A problem stopping the whole import (no account-name column, ...).
    public string? Problem { get; set; }

    /// The reason the licence blocks new accounts, if it does.
    public string? LicenseProblem { get; set; }

    /// <summary>
    /// Counts rows with exactly this action, so an empty plan gives zero for every action.
    /// </summary>
    public int Count(ImportAction action) => Rows.Count(r => r.Action == action);

    /// <summary>
    /// Serialization skips this value, and it is recomputed from Problem, LicenseProblem and Rows
    /// on every read. An import runs only if neither problem is set and at least one row creates or
    /// updates; a plan of only skipped or failed rows cannot run.
    /// </summary>
    [JsonIgnore]
    public bool CanImport => Problem == null && LicenseProblem == null
        && Rows.Any(r => r.Action is ImportAction.Create or ImportAction.Update);
}

/// <summary>
/// The finished import, kept as a record with its file name, headers and per-row outcomes.
/// </summary>
public sealed class ImportResult
{
    public string FileName { get; set; } = "";

    public List<string> Headers { get; set; } = new();

    public List<ImportRowOutcome> Rows { get; set; } = new();

    public DateTimeOffset ImportedAt { get; set; }

    public int Count(ImportAction action) => Rows.Count(r => r.Action == action);
}
