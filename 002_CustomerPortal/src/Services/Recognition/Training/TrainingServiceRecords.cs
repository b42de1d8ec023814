namespace CustomerPortal.Services.Recognition.Training;

/// <summary>What uploading a set of training files added, and what it did not.</summary>
/// <param name="ZipError">Why an uploaded archive could not be opened, or null; what could be read was added all the same</param>
public sealed record TrainingAdded(int Added, int Skipped, int Duplicates, bool Full, string? ZipError);

/// <summary>How far reading the uploaded training files has come.</summary>
/// <param name="Position">How much has been read so far</param>
/// <param name="Total">How much there is in all</param>
public sealed record TrainingProgress(int Position, int Total, int? EtaSeconds = null);
