/*
 * Holds one evidence file's id, name, optional extracted text fields and sequence number.
 */
using CustomerPortal.Data;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// NameOnly may be omitted by callers and then defaults to false.
/// </summary>
public sealed record BulkEvidenceFile(
    Guid Id,
    string FileName,
    string? DocumentType,
    string? KvkNumber,
    string? Subject,
    string? Sender,
    string? Evidence,
    int Sequence,
    bool NameOnly = false);
