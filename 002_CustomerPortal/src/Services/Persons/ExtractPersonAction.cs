namespace CustomerPortal.Services.Persons;

/// <summary>
/// What one line of a read-back becomes — the screen's dropdown, and the saving's decision
/// about whether anything is written at all.
/// </summary>
public enum ExtractPersonAction
{
    /// <summary>
    /// New is the default action.
    /// </summary>
    New,
    /// <summary>Only the role and the authority are taken — nothing on the person changes.</summary>
    Existing,
    /// <summary>Attach this person, instead of matching on the name.</summary>
    Replace,
    /// <summary>Left out — nothing happens.</summary>
    Skip,
}
