/*
 * Declares two immutable records with value equality, used to carry query results.
 */
namespace CustomerPortal.Services.Wwft;

public sealed record WwftIdCandidate(Guid PersonId, string? Name, DateOnly? DateOfBirth, bool Proposed);

/// <summary>
/// ChangedByReread is false unless a caller sets it.
/// </summary>
public sealed record WwftKvkToDo(Guid UploadId, string FileName, DateTimeOffset UploadedAt, bool ChangedByReread = false);
