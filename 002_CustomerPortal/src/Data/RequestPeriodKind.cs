namespace CustomerPortal.Data;

/// <summary>
/// What a mailing's description covers (rdoPeriodType, forg.asp:366): none — a generic
/// description; month/quarter — a period in the current year (1..12 / 1..4); year — a year only.
/// No limit check on the span on purpose (spans 1..21 are stored too).
/// </summary>
public enum RequestPeriodKind
{
    /// <summary>
    /// None is zero, so a request with no period kind gets a generic description.
    /// </summary>
    None = 0,
    Month = 1,
    Quarter = 2,
    Year = 3,
}
