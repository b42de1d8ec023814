namespace CustomerPortal.Services.Branding;

/// <summary>
/// Which of the two uploaded pictures something is about — the logo in the sign-in
/// page and the nav bar, or the browser-tab icon.
/// </summary>
public enum BrandImageKind
{
    /// <summary>
    /// Logo is the default value of this type.
    /// </summary>
    Logo,
    Favicon,
}
