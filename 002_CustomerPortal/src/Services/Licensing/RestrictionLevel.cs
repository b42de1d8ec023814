namespace CustomerPortal.Services.Licensing;

/// <summary>
/// Where in the two stages a problem is — a warning while it is still being looked into,
/// restricted once it is not.
/// </summary>
public enum RestrictionLevel
{
    /// <summary>Nothing is wrong.</summary>
    None,

    /// <summary>Something went wrong and will be fixed in a few days.</summary>
    Warning,

    /// <summary>The restriction period has lapsed.</summary>
    Restricted,
}
