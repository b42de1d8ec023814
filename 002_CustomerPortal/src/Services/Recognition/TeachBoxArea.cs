namespace CustomerPortal.Services.Recognition;

/// <summary>
/// The studio's box area, as a composite value type.
/// </summary>
public sealed record TeachBoxArea(double X, double Y, double W, double H);
