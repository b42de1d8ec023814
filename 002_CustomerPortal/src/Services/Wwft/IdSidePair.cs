using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// One of the uploaded files of an identity document pair.
/// </summary>
public sealed record IdSidePart(
    Guid UploadId, Guid? RecognitionId, string FileName, string Kind, string? PersonName, DateTimeOffset UploadedAt);

/// <summary>
/// The sides of an identity document: which side, how it was decided, the front and
/// back files and how they were paired.
/// </summary>
/// <param name="Candidates">Every uploaded half that was considered.</param>
/// <param name="SideBy">How the side was decided.</param>
/// <param name="PairBy">How the pair was formed.</param>
public sealed record IdSideInfo(
    string? Side,
    string? SideBy,
    IdSidePart? Front,
    IdSidePart? Back,
    string? PairBy,
    IReadOnlyList<IdSidePart> Candidates);

/// <summary>
/// Which uploads are hidden from display, and the partner file of each paired upload.
/// </summary>
/// <param name="Hidden">Ids stay in the session, only the portal screen hides them.</param>
/// <param name="PartnerFile">Key: an upload; value: the file it is paired with.</param>
public sealed record IdPairsView(
    IReadOnlySet<Guid> Hidden,
    IReadOnlyDictionary<Guid, string> PartnerFile)
{
    /// <summary>
    /// Nothing hidden and no partners; a shared instance, so its set and dictionary must not be
    /// cast back and changed.
    /// </summary>
    public static readonly IdPairsView Empty = new(
        new HashSet<Guid>(),
        new Dictionary<Guid, string>());
}
