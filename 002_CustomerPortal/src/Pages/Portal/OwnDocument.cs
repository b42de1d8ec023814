/*
 * Holds one uploaded document's file name, upload time, size in bytes and company.
 */
namespace CustomerPortal.Pages.Portal;

public sealed record OwnDocument(string FileName, DateTimeOffset UploadedAt, long SizeBytes, string Company);
