/*
 * Renders its page on GET without loading or changing any data.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Admin.Signing;

public class TokenModel : PageModel
{
    public void OnGet() { }
}
