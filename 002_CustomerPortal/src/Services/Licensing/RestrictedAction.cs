namespace CustomerPortal.Services.Licensing;

/// <summary>
/// Things that are allowed to stop when a resale key lapses. Messages at someone already on
/// the portal are not in this — a person waiting on a reply should get one.
/// </summary>
public enum RestrictedAction
{
    /// <summary>
    /// Only these actions are stopped. Messages to people already on the portal are left out on
    /// purpose.
    /// </summary>
    NewClient,
    Invitation,
    Mailing,
    NewSecureMessage,
    NewDocumentRequest,
    NewSigningRound,
}
