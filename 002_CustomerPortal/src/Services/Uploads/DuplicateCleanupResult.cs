namespace CustomerPortal.Services.Uploads;

/// <summary>
/// One run of <see cref="DuplicateUploadCleanup"/>: uploads hashed, copies removed, copies kept,
/// and whether uploads are still waiting to be hashed.
/// </summary>
public sealed record DuplicateCleanupResult(int Hashed, int Removed, int Left, bool MoreToDo);
