using CustomerPortal.Services.Recognition;

namespace CustomerPortal.Services.Uploads;

/// <summary>
/// One photo a client has sent, as listed back to that client. <paramref name="PictureState"/> says where
/// the picture stands; only the state <c>"shown"</c> is listed.
/// </summary>
public sealed record ClientDocumentPhoto(
    Guid UploadId, string FileName, DateTimeOffset UploadedAt,
    bool IsPicture, string Recognised, bool Busy, bool IsIdDocument, string Side, PictureEdit Edit, bool CanEdit,
    string PictureState = "shown", int PdfPages = 0, bool IsPassport = false)
{
    /// <summary>Whether the photo is listed.</summary>
    public bool Shown => PictureState == "shown";
}
