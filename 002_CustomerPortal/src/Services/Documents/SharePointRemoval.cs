namespace CustomerPortal.Services.Documents;

/// <summary>
/// What came of trying to remove a file from its library — its own type rather than a bool, so the
/// message can say the file is already gone and nobody needs to ring Microsoft about it.
/// </summary>
public enum SharePointRemoval
{
    /// <summary>
    /// Permanent is the default value. It means the file cannot be put back.
    /// </summary>
    Permanent,
    /// <summary>Gone to the library's recycle bin, where an administrator can put it back.</summary>
    RecycleBin,
    /// <summary>Already removed — nothing left to do, and the database row goes.</summary>
    AlreadyGone,
    /// <summary>The file has been moved away from its folder somewhere, to a place the portal
    /// has no business removing anything from.</summary>
    LeftOutsideFolder,
    /// <summary>There is no file half, so there was nothing there to remove.</summary>
    NotLinked,
}
