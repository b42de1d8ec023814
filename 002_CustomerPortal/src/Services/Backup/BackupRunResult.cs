/*
 * Immutable record of one backup run's outcome: success flag, file name, size, destination map and
 * error text.
 */
using System.IO.Compression;

namespace CustomerPortal.Services.Backup;

public sealed record BackupRunResult(bool Ok, string? FileName, long Size, Dictionary<string,string> Destinations, string? Error);
