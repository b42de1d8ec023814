namespace CustomerPortal.Services.Imports;

/// <summary>
/// Which part of a company record a field belongs to, for the screen that lists them.
/// </summary>
public enum ImportFieldGroup
{
    /// <summary>
    /// Company is the default group.
    /// </summary>
    Company,
    Details,
    Contact,
}
