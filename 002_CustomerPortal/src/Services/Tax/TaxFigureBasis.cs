namespace CustomerPortal.Services.Tax;

// One recognized figure the basis provenance refers to.
public sealed record TaxFigure(
    string Key,
    decimal Amount,
    decimal? Read,
    Guid? EntryId,
    string Note,
    string? OverrideKey = null);

// A recognized source document the provenance cites.
public sealed record TaxSource(
    Guid RecognitionId,
    Guid UploadId,
    string FileName,
    string Type,
    int? Confidence,
    int? Year);

// A figure that could not be taken from the source documents presented.
public sealed record TaxMissing(string Key, string Context, string? OverrideKey = null);

// The ranked row that was the basis of one figure, cited by label.
public sealed record TaxBasis(string Label, int Rank, int Year);

// A recognized document that duplicates another, with the document it duplicated.
public sealed record TaxDuplicate(TaxSource Source, DuplicateOf Of);
