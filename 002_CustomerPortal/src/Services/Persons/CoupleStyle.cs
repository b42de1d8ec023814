namespace CustomerPortal.Services.Persons;

public enum CoupleStyle
{
    /// <summary>
    /// Married is the default value.
    /// </summary>
    Married,
    Divorced,
    /// <summary>Together without being married.</summary>
    Together,
}
