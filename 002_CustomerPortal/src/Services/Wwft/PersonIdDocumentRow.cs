/*
 * Immutable record holding one customer's ID document as a row: file, kind, masked number, expiry,
 * status and recognition or auto-apply details.
 */
using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// The last four parameters default to null or false, so callers may omit them.
/// </summary>
public sealed record PersonIdDocumentRow(
    Guid Id,
    Guid CustomerId,
    string CustomerName,
    string FileName,
    string Kind,
    string? IssuingCountry,
    string? NumberMasked,
    DateOnly? ExpiryDate,
    string? Expiry,
    WwftIdDocumentStatus Status,
    bool Proposed,
    Guid? RecognitionId,
    DateTimeOffset? AutoAppliedAt = null,
    WwftIdDocuments.AutoApplied? Auto = null,
    bool OfferTakeOver = false,
    string? OtherSideFile = null);
