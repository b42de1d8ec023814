using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Wwft;

namespace CustomerPortal.Pages.Admin.Wwft;

/// <summary>ID-side picture UI state.</summary>
public sealed record IdSidePicture(
    Guid RecognitionId,
    Guid UploadId,
    string FileName,
    string Side,
    PictureEdit Edit,
    string State,
    bool CanEdit,
    int Pages,
    bool Own);

/// <summary>Auto-apply result view state.</summary>
public sealed record IdAutoAppliedView(
    Guid DocumentId,
    DateTimeOffset At,
    WwftIdDocuments.AutoApplied State,
    string ReturnUrl);

/// <summary>Take-over offer view state.</summary>
public sealed record IdTakeOverOfferView(
    Guid DocumentId,
    string PersonName,
    string ReturnUrl);
