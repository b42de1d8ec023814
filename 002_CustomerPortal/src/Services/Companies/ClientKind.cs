namespace CustomerPortal.Services.Companies;

/// <summary>
/// The shapes a client can take in the corporate view.
/// </summary>
public enum ClientKind
{
    /// <summary>
    /// Capital is the default value, being first.
    /// </summary>
    Capital,
    Partnership,
    Sole,
    Zzp,
    NonProfit,
    Private,
    Other,
}
