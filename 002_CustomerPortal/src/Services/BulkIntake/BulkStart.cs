/*
 * Declares an immutable record grouping an identifier, a file name, three sizes and a chunk size.
 */
namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// Two instances are equal when all five values match.
/// </summary>
public sealed record BulkStart(Guid Id, string FileName, long Size, long Received, int ChunkSize);
