using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Services.Imports;

/// <summary>
/// What happens to a field that already holds a value and whose customer list has one too.
/// </summary>
public enum ImportExistingMode
{
    [Display(Name = "Fill in empty fields only")]
    UpdateEmpty,
    [Display(Name = "Overwrite with the values from the file")]
    Overwrite,
    [Display(Name = "Leave it as it is")]
    Skip,
}
