namespace CustomerPortal.Data;

/// <summary>
/// Where the machine reading of one uploaded document stands. Orthogonal to <see cref="DocumentReview"/>
/// (accepted/rejected by a person): the reading suggests a fill, it never decides one.
/// </summary>
public enum RecognitionStatus
{
    /// <summary>Not read yet — the reader has not got to it, or the service is off (Formalities section 4).</summary>
    Waiting = 0,

    /// <summary>A read is running right now (optimistic claim).</summary>
    Reading = 1,

    /// <summary>Read and classified: type and year found, with a rate at least as high as the preview's.</summary>
    Done = 2,

    /// <summary>Answered, but the reader could not tell a tax document (too little was readable).</summary>
    NotRecognised = 3,

    /// <summary>Reading failed (unreadable file, engine error); retried a few times before it gets here.</summary>
    Failed = 4,
}
