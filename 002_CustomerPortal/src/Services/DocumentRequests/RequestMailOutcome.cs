namespace CustomerPortal.Services.DocumentRequests;

public enum RequestMailOutcome
{
    /// <summary>
    /// Only Queued means a mail will go out.
    /// </summary>
    Queued,
    /// <summary>
    /// The customer has no address to send to.
    /// </summary>
    NoAddress,
    /// <summary>Nothing of the kind that was asked for is outstanding.</summary>
    NothingOpen,
    /// <summary>Cancelled, completed or no account — nothing is sent.</summary>
    Inactive,
}
