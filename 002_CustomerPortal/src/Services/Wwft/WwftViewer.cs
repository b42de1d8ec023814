namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Who may manage WWFT files: someone who sees all clients, or the account manager assigned to the client.
/// Pure data, so the rule is unit-testable without a database.
/// </summary>
public record WwftViewer(bool SeesAll, Guid? AccountManagerId)
{
    /// <summary>
    /// The &amp;&amp; binds tighter than ||; a viewer without an account manager id matches only
    /// through SeesAll.
    /// </summary>
    public bool MayManage(Guid customerAccountManagerId) =>
        SeesAll || AccountManagerId is { } id && id == customerAccountManagerId;
}
