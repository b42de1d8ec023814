using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Services.Imports;

/// <summary>
/// What a row of the import would do — decided when the file is checked, and only acted on
/// once the import is confirmed.
/// </summary>
public enum ImportAction
{
    /// <summary>
    /// The Display names are what the check screen shows for each row.
    /// </summary>
    [Display(Name = "Create")]
    Create,
    [Display(Name = "Update")]
    Update,
    [Display(Name = "No changes")]
    Unchanged,
    [Display(Name = "Skip")]
    Skip,
    [Display(Name = "Error")]
    Error,
}
