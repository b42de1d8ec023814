namespace CustomerPortal.Services.Tax;

/// <summary>
/// A tax-parameter value together with how it was obtained: the check applied to it,
/// its source, and whether it is <see cref="Provisional"/>.
/// </summary>
public sealed record Rated<T>(T Value, RateCheck Check, string Source, bool Provisional = false)
{
    /// <summary>False when the rate check is <c>Unverified</c>.</summary>
    public bool Verified => Check != RateCheck.Unverified;
}
