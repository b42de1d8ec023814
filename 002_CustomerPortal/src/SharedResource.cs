namespace CustomerPortal;

/// <summary>
/// Marker type used by IStringLocalizer to reference the localization resources for the application.
/// </summary>
public sealed class SharedResource;
