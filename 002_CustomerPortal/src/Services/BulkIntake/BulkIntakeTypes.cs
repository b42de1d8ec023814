using CustomerPortal.Data;
using CustomerPortal.Services.Uploads;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>The ZIP upload that was started or resumed, how much of it has arrived, and the size of its parts.</summary>
public sealed record BulkStart(Guid Id, string FileName, long Size, long Received, int ChunkSize);

/// <summary>A message that may be shown to an operator.</summary>
public class BulkIntakeException(string message) : Exception(message);
