namespace CustomerPortal.Services.Manual;

/// <summary>
/// How a link from the manual should behave from the page it is on.
/// </summary>
public enum ManualLinkStyle
{
    /// <summary>
    /// One of the numbered parts — carries the reader's filters to the next page.
    /// </summary>
    Portal,

    /// <summary>
    /// A support page that has nothing to pass on.
    /// </summary>
    Static,
}
