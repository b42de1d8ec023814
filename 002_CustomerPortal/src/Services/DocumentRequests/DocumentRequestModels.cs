using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Services.DocumentRequests;

/// <summary>
/// Decides which document requests a user may manage: every request when <see cref="SeesAll"/> is set, otherwise only
/// those of accounts held by the viewer's account manager id.
/// </summary>
public record DocumentRequestViewer(bool SeesAll, Guid? AccountManagerId)
{
    /// <summary>
    /// Whether this viewer may manage the request of an account held by the given account manager.
    /// </summary>
    public bool MayManage(Guid customerAccountManagerId)
    {
        // SeesAll short-circuits, so such a viewer may manage every request whatever
        // AccountManagerId holds. A null AccountManagerId never equals a Guid, so a viewer without
        // one and without SeesAll may manage no request at all, instead of failing.
        return SeesAll || AccountManagerId == customerAccountManagerId;
    }
}

/// <summary>
/// A document-request entry.
/// </summary>
public record DocumentRequestItem(string Title, string Description, string? Section = null, string? Key = null);

/// <summary>
/// Where a document request came from — a template item, a campaign, or neither.
/// </summary>
public record DocumentRequestOrigin(
    string? Title = null,
    Guid? TemplateId = null,
    RequestPeriod? Period = null,
    Guid? CampaignId = null,
    Guid? ScheduleId = null,
    Guid? PersonId = null);
