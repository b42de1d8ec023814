namespace CustomerPortal.Services.Companies;

/// <summary>
/// Three kinds of thing the corporate reports can say, and only the first stops a
/// document.
/// </summary>
public enum IssueSeverity
{
    /// <summary>Something put in that shouldn't be — fix it.</summary>
    Illegal,
    /// <summary>Something to put in before you can hand over — nag, and wait.</summary>
    Missing,
    /// <summary>Worth knowing, but not a reason to stop — carry on.</summary>
    Advice,
}
