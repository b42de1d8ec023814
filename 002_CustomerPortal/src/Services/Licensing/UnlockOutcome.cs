namespace CustomerPortal.Services.Licensing;

/// <summary>
/// Why an unlock didn't happen — finer than <see cref="LicenseProblem"/>, because each of
/// these is a different instruction to whoever is staring at a red warning.
/// </summary>
public enum UnlockOutcome
{
    /// <summary>
    /// Accepted is the default value, being first. An unset outcome therefore reads as accepted.
    /// </summary>
    Accepted,
    /// <summary>Doesn't read as a key at all, or is for another product.</summary>
    NotValid,
    /// <summary>A licence for a different installation.</summary>
    OtherLicense,
    /// <summary>Can't read this portal's own licence to tell — and so can't refuse one.</summary>
    NoLicense,
    /// <summary>
    /// Outdated and TooOld are separate outcomes, each a different instruction to the person
    /// reading the warning.
    /// </summary>
    Outdated,
    TooOld,
    /// <summary>Another server is already using it.</summary>
    AlreadyUsed,
}
