using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

/// <summary>What a member sees about an uploaded ID picture.</summary>
///
/// <remarks>
/// PRIVACY.md §9, the level-(i) statement: <i>the BSN is blacked out on the copy we
/// keep</i>, so the picture is aimed at a face and a date of birth, never a working
/// national identification number (UAVG art. 5.1.c). The pixels are not touched; the
/// area under where the number is printed is painted black when the file is cut into
/// tiles (<see cref="IdRedaction"/>), so once a tile is stored it is gone.
///
/// <para>Three states make sense, and the page says which one is true:</para>
/// <list type="bullet">
///   <item><description><c>shown</c>: no BSN was found, so there is nothing to hide.</description></item>
///   <item><description><c>securing</c>: a BSN is printed and is being hidden; a later
///   look makes it <c>shown</c>. Said rather than silent, because until then the
///   number is still on the picture we hold.</description></item>
///   <item><description><c>not-shown</c>: a BSN was printed and the tesseract worker
///   that finds its place is not running, so none will ever be hidden. The picture is
///   for checking a face and a date of birth against the screen, and nothing else.</description></item>
/// </list>
/// </remarks>
public static class IdPictureState
{
    /// <summary>Nothing to hide.</summary>
    public const string Shown = "shown";

    /// <summary>A BSN is printed; being hidden now.</summary>
    public const string Securing = "securing";

    /// <summary>A BSN is printed and the worker that would hide it is off.</summary>
    public const string NotShown = "not-shown";

    /// <summary>
    /// The state for a picture, from what the tiling has decided about it and whether
    /// the worker that decides it is running.
    /// </summary>
    /// <param name="bsnState">
    /// <c>IdTiles.BsnState</c> for the picture: what it is, or <c>null</c> when nothing
    /// has checked it yet.
    /// </param>
    /// <param name="checkedAt">When it was checked, or <c>null</c> for not yet.</param>
    /// <param name="canRedact">Whether the redaction worker is running.</param>
    public static string Of(string? bsnState, DateTimeOffset? checkedAt, bool canRedact)
        => checkedAt is null
            ? canRedact ? Securing : NotShown
            : bsnState is "redacted" or "before-storing" or "none" ? Shown : NotShown;
}
