/*
 * Immutable records carrying metadata for uploaded company documents and grouping them by
 * category.
 */
namespace CustomerPortal.Services.Documents;

/// <summary>
/// IdDocumentId is optional and defaults to null when omitted.
/// </summary>
public sealed record CompanyDocumentRow(
    Guid UploadId, string FileName, long SizeBytes, DateTimeOffset UploadedAt,
    string Category, bool CategoryManual, string SharePointPath,
    string? DocumentType, int? Year, Guid? RecognitionId, bool Sensitive,
    string RequestTitle, Guid? IdDocumentId = null);

public sealed record CompanyDocumentGroup(DocumentCategory Category, IReadOnlyList<CompanyDocumentRow> Rows);
