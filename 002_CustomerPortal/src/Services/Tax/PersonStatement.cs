/*
 * Immutable recognized statement carrying its customer's name; the year may be absent.
 */
namespace CustomerPortal.Services.Tax;

public sealed record PersonStatement(
    Guid RecognitionId,
    Guid UploadId,
    Guid CustomerId,
    string CustomerName,
    string FileName,
    string Issuer,
    int? Year);
