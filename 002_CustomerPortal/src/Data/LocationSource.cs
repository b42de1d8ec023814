namespace CustomerPortal.Data;

/// <summary>Where a location came from: typed by hand or taken from the KvK.</summary>
public enum LocationSource
{
    /// <summary>
    /// Manual is zero, so a location with no source set counts as typed by hand.
    /// </summary>
    Manual = 0,
    Kvk = 1,
}
