namespace CustomerPortal.Data;

/// <summary>
/// Why an incoming mail is HELD in the unlinked queue (the visible HELD line next to the current
/// reason line). Traffic is NEVER blackholed: a held mail waits in the unlinked queue until a person
/// links it to a customer or ignores it, exactly like any unlinked mail.
/// </summary>
public enum IncomingMailHoldReason
{
    /// <summary>Not on hold.</summary>
    None = 0,

    /// <summary>Display name/sender mismatch (miss signal).</summary>
    SenderNotVerified = 1,

    /// <summary>From the office domain but not from a known office sender.</summary>
    OfficeDomain = 2,

    /// <summary>A link mail that could only be worked out via a data proposal (the address was not confirmed).</summary>
    AddressNotConfirmed = 3,
}
