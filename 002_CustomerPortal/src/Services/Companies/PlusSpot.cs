namespace CustomerPortal.Services.Companies;

/// <summary>Where a new box is added relative to an existing one in the structure.</summary>
public enum PlusSpot
{
    /// <summary>
    /// Starts at 1, so default(PlusSpot), which is 0, is not a spot. An unset value can be told
    /// from a real one.
    /// </summary>
    Above = 1,
    Below = 2,
    Side = 3,
}
