namespace CustomerPortal.Services.BulkIntake;

/// <summary>A file as line 2 shows it, before any box is ticked.</summary>
public sealed record BulkLinkFile(
    Guid Id, string FileName, string Type, int? Year,
    bool Ticked, bool Doubt, bool CanKeep, string Owner);

/// <summary>The suggestions line 2 offers for one group: who the files are about, and what they are.</summary>
public sealed record BulkLinkGroup(
    string Owner,
    /// <summary>The file type every file in the group is suggested as.</summary>
    string? Name,
    /// <summary>The group's files, already ticked where the old workflow would tick them.</summary>
    IReadOnlyList<BulkLinkFile> Files);

/// <summary>A name on a document that appears nowhere in the data, with what was tried.</summary>
public sealed record BulkUnknownName(
    string Key, string FormKey,
    /// <summary>The name as it is typed.</summary>
    string Name,
    /// <summary>Where the name was found.</summary>
    string Where,
    /// <summary>The files the name is on - one, or one per kind the document holds.</summary>
    IReadOnlyList<BulkLinkFile> Files,
    /// <summary>Candidates found by name, as form key and display name.</summary>
    IReadOnlyList<(string Key, string Name)> Matches);

/// <summary>A datum of a row, set from a document where the row had it empty: the re-run's to-do.</summary>
/// <remarks>
///   A value the row already had is never among them - PRIORITY4_STEPS, "Mag ik een waarde
///   overschrijven?" A different value is reported for the differences a person is shown, and
///   no value here is ever written by the re-run.
/// </remarks>
public sealed record BulkDataDifference(
    /// <summary>What it is about: person, company, account.</summary>
    string Key,
    string Label,
    /// <summary>What the row says today.</summary>
    string Now,
    /// <summary>What the file has.</summary>
    string Found,
    /// <summary>Which datum ("name", "iban", "vat", "legalAddress", "street", "postalCode", "city", "countryCode", "registration").</summary>
    string Value);
