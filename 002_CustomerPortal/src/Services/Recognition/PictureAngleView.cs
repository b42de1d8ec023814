namespace CustomerPortal.Services.Recognition;

/// <summary>What the angle control of a picture box is drawn from.</summary>
public sealed record PictureAngleView(string CanvasId, string Target, double Angle, bool Auto = true);
