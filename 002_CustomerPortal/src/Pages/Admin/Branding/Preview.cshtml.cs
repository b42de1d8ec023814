using CustomerPortal.Services.Branding;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Admin.Branding;

/// <summary>
/// Shows the portal under the colours the form is holding — unsaved —
/// so the operator can judge them before committing.
/// </summary>
[Authorize(Policy = "Owner")]
public class PreviewModel : PageModel
{
    /// <summary>The colour pair to draw.</summary>
    public BrandPalette Palette { get; private set; } = BrandStyles.Blue;

    /// <summary>
    /// Reads the colours from the query string. Anything that cannot be read sends the
    /// operator back to the branding page.
    /// </summary>
    public IActionResult OnGet()
    {
        // Null covers any unreadable or invalid colour, so nothing unparsed reaches the view.
        var palette = BrandingEndpoints.PreviewPalette(Request.Query);
        if (palette is null)
        {
            return RedirectToPage("Index");
        }
        Palette = palette;
        // Preset styles need only their name. Custom colours are re-escaped because values such as
        // "#" must not end up as a URL fragment when the query is reused in links.
        var query = palette.Style == BrandStyle.Custom
            ? $"style=Custom&primary={Uri.EscapeDataString(palette.Primary)}&header={Uri.EscapeDataString(palette.HeaderBackground)}" +
              $"&headerText={Uri.EscapeDataString(palette.HeaderText)}&page={Uri.EscapeDataString(palette.PageBackground)}"
            : $"style={palette.Style}";
        ViewData["ThemePreview"] = query;
        // The resolved colours, for the page's style block.
        ViewData["ThemePreviewPalette"] = palette;
        return Page();
    }
}
