/*
 * Lists the recurring requests the signed-in viewer may see, the sends due within the next 42
 * days, and takes the pause, resume, skip and stop posts. Both the listing and every change start
 * from scheduler.Visible(viewer), so a viewer only ever reads or alters schedules inside that set.
 * The optional manager filter narrows the same query before both the upcoming sends and the list
 * are read from it.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Lists;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.DocumentRequests;

/// <summary>Recurring requests, what is coming, and what to do about each one.</summary>
public class SchedulesModel : PageModel
{
    private readonly AppDbContext db;
    private readonly DocumentRequestService requests;
    private readonly RequestScheduler scheduler;

    public SchedulesModel(AppDbContext db, DocumentRequestService requests, RequestScheduler scheduler)
    {
        this.db = db;
        this.requests = requests;
        this.scheduler = scheduler;
    }

    /// <summary>Limits the list to one account manager's customers; only for those who see all.</summary>
    [BindProperty(SupportsGet = true)]
    public Guid? ManagerId { get; set; }

    [BindProperty(SupportsGet = true)]
    public bool ShowStopped { get; set; }

    public List<UpcomingSend> Upcoming { get; private set; } = [];
    public List<DocumentRequestSchedule> Schedules { get; private set; } = [];
    public List<SelectListItem> Managers { get; private set; } = [];
    public DateOnly Today { get; private set; }

    /// <summary>How far ahead what is coming is listed.</summary>
    public const int UpcomingDays = 42;

    public async Task<IActionResult> OnGetAsync()
    {
        var viewer = await requests.ViewerAsync(User);
        // A viewer who neither sees all nor is tied to an account manager is refused outright.
        if (!viewer.SeesAll && viewer.AccountManagerId is null)
        {
            return Forbid();
        }

        Today = requests.Today();

        var visible = scheduler.Visible(viewer);

        // For a viewer who does not see all, a ManagerId in the query string is ignored, so it
        // never changes what they are shown.
        if (viewer.SeesAll)
        {
            Managers = DisplayOrder.Alphabetical(
                await db.AccountManagers.AsNoTracking()
                    .OrderBy(m => m.DisplayName)
                    .Select(m => new SelectListItem(m.DisplayName, m.Id.ToString(), m.Id == ManagerId))
                    .ToListAsync());

            if (ManagerId is { } managerId)
            {
                visible = visible.Where(s => s.Customer.AccountManagerId == managerId);
            }
        }

        // The window ends UpcomingDays after today; for example, today 1 March gives 12 April.
        Upcoming = await scheduler.UpcomingAsync(visible, Today.AddDays(UpcomingDays));

        // Sorting happens after loading so the current-culture comparer can order customer names
        // in memory; with ShowStopped false, stopped schedules are left out.
        var list = await visible
            .AsNoTracking()
            .Include(s => s.Customer)
            .Include(s => s.Template)
            .Include(s => s.Person)
            .Where(s => ShowStopped || s.Status != ScheduleStatus.Stopped)
            .ToListAsync();

        // Ordered by status first, then by customer and template.
        Schedules = list
            .OrderBy(s => s.Status)
            .ThenBy(s => s.Customer.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(s => s.Template.Name)
            .ToList();

        return Page();
    }

    public Task<IActionResult> OnPostPauseAsync(Guid id, string returnUrl) => ChangeAsync(id, returnUrl, scheduler.Pause);

    public Task<IActionResult> OnPostResumeAsync(Guid id, string returnUrl) => ChangeAsync(id, returnUrl, scheduler.Resume);

    public Task<IActionResult> OnPostSkipAsync(Guid id, string returnUrl) => ChangeAsync(id, returnUrl, scheduler.ToggleSkip);

    public Task<IActionResult> OnPostStopAsync(Guid id, string returnUrl) => ChangeAsync(id, returnUrl, scheduler.Stop);

    /// <summary>
    /// Looks the schedule up through the viewer's visible set, so an id outside it gets NotFound;
    /// the change runs on the tracked entity and one save follows.
    /// </summary>
    private async Task<IActionResult> ChangeAsync(Guid id, string returnUrl, Action<DocumentRequestSchedule> change)
    {
        var viewer = await requests.ViewerAsync(User);
        var schedule = await scheduler.Visible(viewer).SingleOrDefaultAsync(s => s.Id == id);
        if (schedule is null)
        {
            return NotFound();
        }

        change(schedule);
        await db.SaveChangesAsync();

        // Only a local returnUrl is followed; anything else goes back to this page.
        return Url.IsLocalUrl(returnUrl) ? LocalRedirect(returnUrl) : RedirectToPage();
    }
}
