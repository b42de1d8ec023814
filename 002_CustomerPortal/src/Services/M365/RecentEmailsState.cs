namespace CustomerPortal.Services.M365;

public enum RecentEmailsState
{
    /// <summary>
    /// Found is the default value.
    /// </summary>
    Found,
    NoneFound,
    /// <summary>Switched off for this customer — the connection still in place.</summary>
    Disabled,
    /// <summary>No connection yet, or consent walked back.</summary>
    NotConnected,
    /// <summary>Consent granted before Reading was added — one new checkbox, nothing else.</summary>
    PermissionMissing,
    /// <summary>
    /// The customer has no addresses to search for.
    /// </summary>
    NoAddresses,
    /// <summary>The staff mailbox itself couldn't be found — a config problem, not the client's.</summary>
    MailboxNotFound,
    /// <summary>Graph had a bad moment — never enough to wipe the list already shown.</summary>
    Failed,
}
