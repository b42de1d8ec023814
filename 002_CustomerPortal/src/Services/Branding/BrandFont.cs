/*
 * Font choices for branding; only System carries a display label, "System default".
 */
namespace CustomerPortal.Services.Branding;

public enum BrandFont
{
    [System.ComponentModel.DataAnnotations.Display(Name = "System default")]
    System,
    Arial,
    Verdana,
    Tahoma,
    Georgia,
}
