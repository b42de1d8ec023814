namespace CustomerPortal.Services.Companies;

/// <summary>Where a box of the structure drawing was dragged to.</summary>
public sealed record LayoutPoint(decimal X, decimal Y);
