namespace CustomerPortal.Data;

/// <summary>
/// Where a Graph client-secret credential of the portal's app registration stands. Exactly one row
/// at a time is Active — the one Graph mail testing signs with. The old secret stays readable
/// (Retired) until it is revoked in Entra, so a renewal can be checked before anything breaks.
/// </summary>
public enum GraphCredentialStatus
{
    /// <summary>Created in the portal, not verified against Graph yet; never used for sending.</summary>
    Pending = 0,

    /// <summary>The credential Graph mail testing uses since <c>ActivatedAt</c>.</summary>
    Active = 1,

    /// <summary>Was the active credential; kept to compare and to recover from, until revoked in Entra.</summary>
    Retired = 2,
}
