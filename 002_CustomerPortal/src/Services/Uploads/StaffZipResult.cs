namespace CustomerPortal.Services.Uploads;

/// <summary>
/// A zip file staff added: refused as a whole (<paramref name="Error"/>), or one result per file in it.
/// </summary>
public sealed record StaffZipResult(string FileName, string? Error, List<StaffUploadResult> Entries)
{
    public int Added => Entries.Count(e => e.UploadId is not null);

    public int AlreadyThere => Entries.Count(e => e.Duplicate);

    public int Refused => Entries.Count(e => e.UploadId is null && !e.Duplicate);
}
