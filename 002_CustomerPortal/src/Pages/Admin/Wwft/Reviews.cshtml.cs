using CustomerPortal.Services;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Wwft;

/// <summary>
/// The review planning. It shows when each company's next review is due; a due review only
/// starts when somebody starts it.
/// </summary>
public class ReviewsModel : PageModel
{
    private readonly WwftService wwft;
    private readonly WwftReviewPlanning planning;
    private readonly IStringLocalizer<SharedResource> L;

    public ReviewsModel(WwftService wwft, WwftReviewPlanning planning, IStringLocalizer<SharedResource> L)
    {
        this.wwft = wwft;
        this.planning = planning;
        this.L = L;
    }

    /// <summary>
    /// Filled only by the GET handler; a POST redirects instead of rendering, so the rows are never
    /// needed there.
    /// </summary>
    public List<WwftReviewRow> Rows { get; private set; } = [];
    public DateOnly Today { get; private set; }

    [TempData]
    public string? Error { get; set; }

    /// <summary>The rows of one group, for the table below the header.</summary>
    public IEnumerable<WwftReviewRow> In(WwftReviewGroup group) => Rows.Where(r => r.Group(Today) == group);

    public async Task OnGetAsync()
    {
        Today = wwft.Today();
        Rows = await planning.RowsAsync(await wwft.ViewerAsync(User));
    }

    /// <summary>Start the next review of one company. It opens the file, where the questionnaire is.</summary>
    public async Task<IActionResult> OnPostStartAsync(Guid customerId)
    {
        var viewer = await wwft.ViewerAsync(User);
        // The company must be among those this viewer may see; otherwise the answer is the same as
        // for an id that does not exist.
        if (!await wwft.Visible(viewer).AnyAsync(c => c.Id == customerId)) return NotFound();
        // A false result means the company has no completed review to plan the next one from; the
        // message then sends the user to the file.
        if (!await planning.StartAsync(customerId, User.Identity?.Name))
        {
            Error = L["This company has no completed review yet: open its file to do the first one."];
            return RedirectToPage();
        }
        return Redirect($"/Admin/Wwft/File/{customerId}#review");
    }
}
