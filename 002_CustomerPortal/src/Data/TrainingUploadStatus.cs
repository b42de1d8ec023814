namespace CustomerPortal.Data;

/// <summary>
/// Where an ID-document upload stands. Orthogonal to <see cref="TrainingStatus"/> (the people
/// example loop): these uploads wait as <see cref="Queued"/> until a person triggers the
/// recognition run (formalities 3f 3e-i 3e-p); only then does the upload become a
/// <see cref="TrainingSample"/> and enters the loop.
/// </summary>
public enum TrainingUploadStatus
{
    /// <summary>Still transferring; invisible to everything else.</summary>
    Uploading = 0,

    /// <summary>Waiting on disk, no sample yet — shown in the intake list.</summary>
    Queued = 1,

    /// <summary>Being turned into a sample right now (optimistic claim of the run).</summary>
    Adding = 2,

    /// <summary>Sample created; the reader loop takes over if the service is on.</summary>
    Done = 3,

    /// <summary>Could not be turned into a sample (unreadable, run failed); shown with the reason.</summary>
    Failed = 4,
}
