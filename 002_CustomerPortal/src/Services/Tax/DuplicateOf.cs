/*
 * Immutable record with value equality, holding the kept recognition and upload IDs, file name and
 * a reason.
 */
namespace CustomerPortal.Services.Tax;

public sealed record DuplicateOf(
    Guid   KeptRecognitionId,
    Guid   KeptUploadId,
    string KeptFileName,
    string Reason);
