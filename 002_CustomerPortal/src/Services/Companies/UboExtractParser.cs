namespace CustomerPortal.Services.Companies;

/// <summary>
/// One ultimate beneficial owner as printed on the UBO register (§3 WWFT):
/// their interests, the extent expressed in percentages where the register
/// prints one, and the date since when the beneficial owner.
/// </summary>
public sealed record UboLine(
    string Name,
    DateOnly? DateOfBirth,
    IReadOnlyList<UboInterest> Nature,
    string? Extent,
    decimal? Low,
    decimal? High,
    DateOnly? Since)
{
    /// <summary>
    /// True when <paramref name="percent"/> lies within this line's printed
    /// band: above the lower bound (or equal to it when the band is a single
    /// value) and at most the upper bound. A line that prints no percentages
    /// — control without a stated share — fits any percentage.
    /// </summary>
    public bool Fits(decimal? percent)
    {
        // No band printed, so any percentage, null included, fits.
        if (Low is null && High is null)
        {
            return true;
        }

        // A printed band can't be matched by an unknown percentage, so null fails here.
        if (percent is not { } value)
        {
            return false;
        }

        // Lower bound is exclusive unless the band is a single value; a missing bound leaves that
        // side open. For a 25–50 band, 25 fails while 25.01 and 50 fit; for a 100–100 band, 100
        // fits.
        return (Low is not { } low || value > low || (High == low && value == low))
            && (High is not { } high || value <= high);
    }
}

/// <summary>
/// The beneficial owners of a company as read off the register, with the
/// date of the extract when it is printed.
/// </summary>
public sealed record UboExtractRead(
    string CompanyName,
    string? KvkNumber,
    DateOnly? ExtractDate,
    List<UboLine> Ubos);
