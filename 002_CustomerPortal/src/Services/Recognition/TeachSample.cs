using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// A processed document offered as teaching material.
/// </summary>
public sealed record TeachSample(Guid Id, string? FileName, string? DocumentType, DateTimeOffset? ReadAt);
