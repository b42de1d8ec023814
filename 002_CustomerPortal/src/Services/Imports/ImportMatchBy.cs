using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Services.Imports;

/// <summary>
/// How a row is matched to a company already in the portal — so a second file is recognised
/// as updating the first instead of being entered all over again as a company each time.
/// </summary>
public enum ImportMatchBy
{
    [Display(Name = "KvK number, then reference")]
    KvkThenReference,
    [Display(Name = "KvK number")]
    Kvk,
    [Display(Name = "Reference")]
    Reference,
    /// <summary>
    /// Matching on name can match the wrong company if two share a name.
    /// </summary>
    [Display(Name = "Company name")]
    Name,
}
