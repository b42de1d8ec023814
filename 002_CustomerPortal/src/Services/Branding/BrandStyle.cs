/*
 * Colour styles for branding, each with a Display name for showing it on screen.
 */
namespace CustomerPortal.Services.Branding;

public enum BrandStyle
{
    [System.ComponentModel.DataAnnotations.Display(Name = "Blue")]
    Blue,
    [System.ComponentModel.DataAnnotations.Display(Name = "Lavender")]
    Lavender,
    [System.ComponentModel.DataAnnotations.Display(Name = "Olive")]
    Olive,
    [System.ComponentModel.DataAnnotations.Display(Name = "Copper")]
    Copper,
    [System.ComponentModel.DataAnnotations.Display(Name = "Terracotta")]
    Terracotta,
    [System.ComponentModel.DataAnnotations.Display(Name = "Pearl")]
    Pearl,
    /// <summary>
    /// Custom is the only member whose label differs from its name, flagged as advanced custom
    /// colours.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Display(Name = "Custom colours (advanced)")]
    Custom,
}
