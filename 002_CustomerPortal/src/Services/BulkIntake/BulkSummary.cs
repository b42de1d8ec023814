namespace CustomerPortal.Services.BulkIntake;

/// <summary>Ergebnis der automatischen Erstanlage.</summary>
public sealed record BulkSummary(
    Guid? CompanyId,
    string CompanyName,
    IReadOnlyList<(Guid Id, string Label, bool Existing)> Persons,
    int ToFile,
    int NotNeeded,
    /// <summary>Datei wurde wirklich angelegt.</summary>
    int Filed,
    int FileFailed,
    Guid? ExtractItemId,
    int AlreadyThere = 0);
