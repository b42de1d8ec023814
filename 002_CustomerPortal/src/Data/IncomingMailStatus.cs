namespace CustomerPortal.Data;

/// <summary>
/// Where an incoming mail stands.
/// </summary>
public enum IncomingMailStatus
{
    /// <summary>
    /// Numbering starts at 1, so a zero status matches no named state.
    /// </summary>
    Linked = 1,
    UnknownSender = 2,
    Ignored = 3,
}
