namespace CustomerPortal.Pages.Admin.NewCompany;

/// <summary>What kind of invitation went out — the closing page words the follow-up differently per kind
/// (ADR-H002: a private client completes in the customer portal, a company player in the staff portal).</summary>
public enum InviteKind
{
    /// <summary>
    /// These members have no explicit numbers, so reordering them changes their values.
    /// </summary>
    Primary,
    Contact,
    Own
}
