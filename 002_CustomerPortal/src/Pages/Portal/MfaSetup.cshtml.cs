/*
 * Two immutable records carry one person's upload limits and availability, and a listed file's
 * details.
 */
namespace CustomerPortal.Pages.Portal;

public sealed record StakeholderIdUploadModel(
    Guid RequestId,
    Guid PersonId,
    string PersonName,
    long MaxFileBytes,
    IReadOnlyList<string> AllowedExtensions,
    bool UploadsAvailable);

/// <summary>
/// At is nullable, so a file may have no recorded time.
/// </summary>
public sealed record OwnIdFile(string FileName, DateTimeOffset? At, string Kind);
