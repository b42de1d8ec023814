namespace CustomerPortal.Services.Uploads;

/// <summary>
/// What became of one file staff added: the upload when it was kept, or the reason it was not.
/// </summary>
public sealed record StaffUploadResult(string FileName, Guid? UploadId, string? Error, Guid? NoteId, bool Duplicate);
